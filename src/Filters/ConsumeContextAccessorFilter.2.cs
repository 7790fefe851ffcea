using System;
using System.Threading.Tasks;
using MassTransit;
using Microsoft.Extensions.DependencyInjection;

namespace zenraLix.MassTransit.Filters
{
    /// <summary>
    /// Stores the current consume context in IConsumeContextAccessor so other services can read it
    /// while the message is handled.
    /// </summary>
    public class ConsumeContextAccessorFilter<TMessage>
        : IFilter<ConsumeContext<TMessage>>
        where TMessage : class
    {
        private readonly IServiceProvider _serviceProvider;

        public ConsumeContextAccessorFilter(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public void Probe(ProbeContext context)
        {
            context.CreateScope("ConsumeContextAccessorFilter");
        }

        public async Task Send(ConsumeContext<TMessage> context, IPipe<ConsumeContext<TMessage>> next)
        {
            var accessor = _serviceProvider.GetService<IConsumeContextAccessor>();

            // The accessor is optional. Without a registration, the message is passed on
            // unchanged.
            if (accessor != null)
            {
                accessor.ConsumeContext = context;
            }

            await next.Send(context);
        }
    }
}
