using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentValidation;
using MassTransit;
using Microsoft.Extensions.DependencyInjection;

namespace zenraLix.MassTransit.Filters {
    /// <summary>
    /// Validates only when an IValidator of T is registered; message types without one pass
    /// through.
    /// </summary>
    public class FluentValidationFilter<T> : IFilter<ConsumeContext<T>> where T : class {
        public Task Send(ConsumeContext<T> context, IPipe<ConsumeContext<T>> next) {
            // The validator is resolved from the message's scoped provider, so scoped validators
            // work.
            var validator = context.GetPayload<IServiceProvider>()?.GetService<IValidator<T>>();

            // ReSharper disable once InvertIf
            if (validator != null) {
                var validationResult = validator.Validate(context.Message);
                
                if (!validationResult.IsValid) {
                    // Thrown before the consumer runs, so an invalid message never reaches it.
                    throw new ValidationException(GetErrors(validationResult));
                }
            }

            return next.Send(context);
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
