/*
 * Fills in missing SQS FIFO message parameters before messages continue down MassTransit publish
 * and send pipelines. Both Send overloads delegate to one generic routine. It acts only when the
 * context is an Amazon SQS send context whose destination path ends in the FIFO suffix, and then
 * hands the context to the next pipe.
 */
using System.Threading.Tasks;
using zenraLix.MassTransit.AmazonSqsTransport;
using MassTransit;
using MassTransit.AmazonSqsTransport;
using MassTransit.Context;

namespace zenraLix.MassTransit.Filters
{
    public class AmazonSqsDefaultFifoParametersFilter<TMessage>
        : IFilter<PublishContext<TMessage>>,
            IFilter<SendContext<TMessage>>
        where TMessage : class
    {
        public void Probe(ProbeContext context)
        {
            context.CreateScope("AmazonSqsDefaultFifoParametersFilter");
        }

        public Task Send(PublishContext<TMessage> context, IPipe<PublishContext<TMessage>> next)
        {
            return ProcessAsync(context, next);
        }

        public Task Send(SendContext<TMessage> context, IPipe<SendContext<TMessage>> next)
        {
            return ProcessAsync(context, next);
        }

        private static async Task ProcessAsync<TContext>(TContext context, IPipe<TContext> next)
            where TContext : class, PipeContext
        {
            if (context is AmazonSqsMessageSendContext<TMessage> sendContext
                    && AmazonSqsHelper.WithFifoSuffix(
                        sendContext
                            .DestinationAddress
                            .AbsolutePath
                    )
               )
            {
                // Each missing id gets its own new NewId value, and ids the caller already set are
                // left untouched.
                if (sendContext.GroupId == null)
                {
                    sendContext.GroupId = NewId.Next().ToString();
                }

                if (sendContext.DeduplicationId == null)
                {
                    sendContext.DeduplicationId = NewId.Next().ToString();
                }
            }

            // This also runs for non-FIFO and non-SQS contexts, so the filter never stops the
            // pipeline.
            await next.Send(context);
        }
    }
}
