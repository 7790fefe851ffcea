using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentValidation;
using MassTransit;

namespace zenraLix.MassTransit.Filters
{
    /// <summary>
    /// Runs every registered validator before the consumer. Any failure throws, and the consumer is
    /// never called.
    /// </summary>
    public class FluentValidationFilter<TMessage>
        : IFilter<ConsumeContext<TMessage>>
        where TMessage : class
    {
        private readonly IEnumerable<IValidator<TMessage>> _validators;

        public FluentValidationFilter(IEnumerable<IValidator<TMessage>> validators)
        {
            _validators = validators;
        }

        public void Probe(ProbeContext context)
        {
            context.CreateScope("FluentValidationFilter");
        }

        public async Task Send(ConsumeContext<TMessage> context, IPipe<ConsumeContext<TMessage>> next)
        {
            // With no validators, the message passes straight through.
            if (_validators.Any())
            {
                var validationContext = new ValidationContext<TMessage>(context.Message);

                // All validators share one validation context and run concurrently. Their failures
                // are reported together in a single ValidationException.
                var results = await Task.WhenAll(
                    _validators.Select(v => v.ValidateAsync(validationContext, context.CancellationToken))
                );

                var failures = results
                               .Where(r => r.Errors.Any())
                               .SelectMany(r => r.Errors)
                               .ToList();

                if (failures.Any())
                {
                    throw new ValidationException(failures);
                }
            }

            await next.Send(context);
        }
    }
}
