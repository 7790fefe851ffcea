using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentValidation;
using MassTransit;

namespace zenraLix.MassTransit.Filters {
    /// <summary>
    /// Runs every registered IValidator of T before the consumer; any failure throws and the
    /// consumer is never called. Message types without a validator pass through.
    /// </summary>
    public class FluentValidationFilter<T> : IFilter<ConsumeContext<T>> where T : class {
        private readonly IEnumerable<IValidator<T>> _validators;

        public FluentValidationFilter(IEnumerable<IValidator<T>> validators) {
            _validators = validators;
        }

        public async Task Send(ConsumeContext<T> context, IPipe<ConsumeContext<T>> next) {
            // The filter is resolved from the message's scope, so scoped validators work.

            // ReSharper disable once InvertIf
            if (_validators.Any()) {
                // Each validator validates the message on its own, and all run concurrently. Their
                // failures are reported together in a single ValidationException.
                var results = await Task.WhenAll(
                    _validators.Select(v => v.ValidateAsync(context.Message, context.CancellationToken))
                );

                var failures = results
                               .Where(r => r.Errors.Any())
                               .SelectMany(r => r.Errors)
                               .ToList();

                if (failures.Any()) {
                    // Thrown before the consumer runs, so an invalid message never reaches it.
                    throw new ValidationException(GetErrors(new FluentValidation.Results.ValidationResult(failures)), failures);
                }
            }

            await next.Send(context);
        }

        public void Probe(ProbeContext context) {
            context.CreateFilterScope(nameof(FluentValidationFilter<T>));
        }

        private static string GetErrors(FluentValidation.Results.ValidationResult result) {
            var errors = new List<string>();

            foreach (var validationFailure in result.Errors) {
                // Each error reads like "Name: must not be empty (Code: NotEmptyValidator)", one
                // per line.
                string error = $"{validationFailure.PropertyName}: {validationFailure.ErrorMessage}";

                if (validationFailure.ErrorCode != null) {
                    error += $" (Code: {validationFailure.ErrorCode})";
                }

                errors.Add(error);
            }

            return string.Join(Environment.NewLine, errors);
        }
    }
}
