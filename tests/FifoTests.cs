/*
 * Unit tests of the FIFO helpers, run without a bus. They cover the formatter that adds .fifo, the
 * endpoint name formatter with its scope, the suffix helpers, and the send filter that fills
 * Amazon SQS group and deduplication ids. The filter is driven directly with hand-built send
 * contexts and a counting pipe as next.
 */
using System;
using System.Threading.Tasks;
using MassTransit;
using MassTransit.AmazonSqsTransport;
using MassTransit.Context;
using zenraLix.MassTransit.AmazonSqsTransport;
using zenraLix.MassTransit.EntityNameFormatters;
using zenraLix.MassTransit.Filters;
using zenraLix.MassTransit.Formatters;
using Xunit;

namespace zenraLix.MassTransit.Tests {
    public class FifoTests {
        private class FixedName : IEntityNameFormatter {
            /// <summary>
            /// A fixed base name, so each result shows only what the suffix formatter adds.
            /// </summary>
            public string FormatEntityName<T>() => "Orders";
        }

        [Fact]
        public void FifoNames() {
            Assert.Equal("Orders.fifo", new SuffixEntityNameFormatter(new FixedName(), ".fifo").FormatEntityName<OrderSubmitted>());
            // The optional predicate decides per type: true adds .fifo, false leaves "Orders".
            Assert.Equal("Orders.fifo", new SuffixEntityNameFormatter(new FixedName(), ".fifo", _ => true).FormatEntityName<OrderSubmitted>());
            Assert.Equal("Orders", new SuffixEntityNameFormatter(new FixedName(), ".fifo", _ => false).FormatEntityName<OrderSubmitted>());

            // The "sc-" scope is prefixed and the Consumer ending dropped.
            Assert.Equal("sc-OrderSubmitted", new CustomAmazonSqsEndpointNameFormatter("sc-", " ").Consumer<OrderSubmittedConsumer>());

            // "FIFO" in capitals counts as the suffix. Applying EnsureFifoSuffix twice still gives
            // a single .fifo.
            Assert.True(AmazonSqsHelper.WithFifoSuffix("Orders.FIFO"));
            Assert.Equal("Orders.fifo", AmazonSqsHelper.EnsureFifoSuffix(AmazonSqsHelper.EnsureFifoSuffix("Orders")));
        }

        [Fact]
        public async Task FifoDefaultsFillOnlyEmptyIdsOnFifoDestinations() {
            var filter = new AmazonSqsDefaultFifoParametersFilter<OrderSubmitted>();
            var passed = 0;
            // Counts calls to next; 3 afterwards shows the filter passed every context on.
            var next = Pipe.Execute<SendContext<OrderSubmitted>>(_ => passed++);
            // An SQS context to a .fifo destination with a preset DeduplicationId.
            var fifo = new AmazonSqsMessageSendContext<OrderSubmitted>(new OrderSubmitted("book", 1)) {
                DestinationAddress = new Uri("loopback://localhost/orders.fifo"),
                DeduplicationId = "kept"
            };
            var plain = new AmazonSqsMessageSendContext<OrderSubmitted>(new OrderSubmitted("book", 1)) {
                DestinationAddress = new Uri("loopback://localhost/orders")
            };
            // A FIFO destination, but not an SQS send context.
            var other = new MessageSendContext<OrderSubmitted>(new OrderSubmitted("book", 1)) {
                DestinationAddress = new Uri("loopback://localhost/orders.fifo")
            };

            foreach (SendContext<OrderSubmitted> context in new SendContext<OrderSubmitted>[] { fifo, plain, other }) {
                await filter.Send(context, next);
            }

            Assert.Equal(3, passed);
            // The fifo context gains a GroupId and keeps "kept". The plain context, whose
            // destination has no .fifo, keeps both ids null.
            Assert.False(string.IsNullOrEmpty(fifo.GroupId));
            Assert.Equal("kept", fifo.DeduplicationId);
            Assert.Equal((null, null), (plain.GroupId, plain.DeduplicationId));
        }
    }
}
