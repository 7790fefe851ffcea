/*
 * Wraps another entity name formatter and appends a fixed suffix to its result whenever the
 * optional type filter allows it.
 */
using System;
using MassTransit;

namespace zenraLix.MassTransit.EntityNameFormatters
{
    public class SuffixEntityNameFormatter : IEntityNameFormatter
    {
        private readonly IEntityNameFormatter _entityNameFormatter;
        private readonly string _suffix;
        private readonly Func<Type, bool> _filter;

        public SuffixEntityNameFormatter(IEntityNameFormatter entityNameFormatter, string suffix, Func<Type, bool> filter = null)
        {
            _entityNameFormatter = entityNameFormatter;
            _suffix = suffix;
            _filter = filter;
        }

        public string FormatEntityName<T>()
        {
            var value = _entityNameFormatter.FormatEntityName<T>();

            // A null filter makes this comparison true, so without a filter every name gets the
            // suffix; only an explicit false leaves the name as it is.
            if (_filter?.Invoke(typeof(T)) != false)
            {
                return value + _suffix;
            }

            return value;
        }
    }
}
