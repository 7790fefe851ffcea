using System;
using System.Threading.Tasks;
using MassTransit;
using Microsoft.Extensions.DependencyInjection;

namespace zenraLix.MassTransit.Filters {
    /// <summary>
    /// Stores the incoming context in the accessor before the rest of the pipe runs.
    /// </summary>
    public class ConsumeContextAccessorFilter<T> : IFilter<ConsumeContext<T>> where T : class {
        private readonly IServiceProvider _serviceProvider;

        public ConsumeContextAccessorFilter(IServiceProvider serviceProvider) {
            _serviceProvider = serviceProvider;
        }

        public async Task Send(ConsumeContext<T> context, IPipe<ConsumeContext<T>> next) {
            var accessor = _serviceProvider.GetService<IConsumeContextAccessor>();

            // The accessor is optional. Without a registration, the message is passed on
            // unchanged. It is backed by AsyncLocal, so the value stays visible in code awaited
            // from next.Send.
            if (accessor != null) {
                accessor.ConsumeContext = context;
            }

            await next.Send(context);
        }

        public void Probe(ProbeContext context) {
            context.CreateFilterScope(nameof(ConsumeContextAccessorFilter<T>));
        }
    }
}
