/*
 * Names endpoints the way the base formatter does with the given prefix, then appends a fixed
 * suffix to each sanitized name unless the suffix is null or whitespace.
 */
using MassTransit;

namespace zenraLix.MassTransit.Formatters {
    public class CustomAmazonSqsEndpointNameFormatter : DefaultEndpointNameFormatter {
        private readonly string _suffix;

        public CustomAmazonSqsEndpointNameFormatter(string prefix, string suffix) : base(prefix, false) {
            _suffix = suffix;
        }

        public override string SanitizeName(string name) {
            var sanitized = base.SanitizeName(name);

            if (!string.IsNullOrWhiteSpace(_suffix)) {
                sanitized += _suffix;
            }

            return sanitized;
        }
    }
}
