using System.Threading.Tasks;
using MassTransit;

namespace zenraLix.MassTransit.Filters {
    /// <summary>
    /// Stores the incoming context in the accessor before the rest of the pipe runs.
    /// </summary>
    public class ConsumeContextAccessorFilter<T> : IFilter<ConsumeContext<T>> where T : class {
        private readonly IConsumeContextAccessor _consumeContextAccessor;

        public ConsumeContextAccessorFilter(IConsumeContextAccessor consumeContextAccessor) {
            _consumeContextAccessor = consumeContextAccessor;
        }

        public async Task Send(ConsumeContext<T> context, IPipe<ConsumeContext<T>> next) {
            // The accessor is backed by AsyncLocal, so the value stays visible in code awaited
            // from next.Send.
            _consumeContextAccessor.ConsumeContext = context;

            await next.Send(context);
        }

        public void Probe(ProbeContext context) {
            context.CreateFilterScope(nameof(ConsumeContextAccessorFilter<T>));
        }
    }
}
