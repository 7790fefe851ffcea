using System.Threading.Tasks;
using MassTransit;
using Microsoft.Extensions.Logging;

namespace zenraLix.MassTransit.Filters {
    /// <summary>
    /// One class serves consume, publish and send; each Send only passes the context on.
    /// </summary>
    public class LoggingFilter<T> : IFilter<ConsumeContext<T>>, IFilter<PublishContext<T>>, IFilter<SendContext<T>> where T : class {

        public LoggingFilter(ILogger<LoggingFilter<T>> logger) {
        }

        public async Task Send(ConsumeContext<T> context, IPipe<ConsumeContext<T>> next) {
            await next.Send(context).ConfigureAwait(false);
        }

        public async Task Send(PublishContext<T> context, IPipe<PublishContext<T>> next) {
            await next.Send(context).ConfigureAwait(false);
        }

        public async Task Send(SendContext<T> context, IPipe<SendContext<T>> next) {
            await next.Send(context).ConfigureAwait(false);
        }

        public void Probe(ProbeContext context) {
            context.CreateFilterScope(nameof(LoggingFilter<T>));
        }
    }
}
