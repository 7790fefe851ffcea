// Stand-in for the MassTransit.AmazonSQS package (see AmazonSqsBusFactory.cs): the send context that
// carries the Amazon SQS FIFO group and deduplication ids.
using System.Threading;
using MassTransit.Context;

namespace MassTransit.AmazonSqsTransport
{
    public class AmazonSqsMessageSendContext<T> : MessageSendContext<T>
        where T : class
    {
        public AmazonSqsMessageSendContext(T message, CancellationToken cancellationToken = default)
            : base(message, cancellationToken)
        {
        }

        public string GroupId { get; set; }

        public string DeduplicationId { get; set; }
    }
}
