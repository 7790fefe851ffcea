/*
 * Logs each consumed, published and sent message with its MassTransit identifiers and addresses
 * attached as a logging scope. Consume has its own path, while publish and send share one. Both
 * paths build the same fields, drop the null ones, prefix each key, open a scope, log the message
 * body, and then await the rest of the pipeline inside that scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MassTransit;
using Microsoft.Extensions.Logging;

namespace zenraLix.MassTransit.Filters
{
    public class LoggingFilter<TMessage>
        : IFilter<ConsumeContext<TMessage>>,
            IFilter<PublishContext<TMessage>>,
            IFilter<SendContext<TMessage>>
        where TMessage : class
    {
        private readonly ILogger _logger;

        public LoggingFilter(ILogger<LoggingFilter<TMessage>> logger)
        {
            _logger = logger;
        }

        public void Probe(ProbeContext context)
        {
            context.CreateFilterScope("LoggingFilter");
        }

        public async Task Send(ConsumeContext<TMessage> context, IPipe<ConsumeContext<TMessage>> next)
        {
            var logScopeVariables = PrepareParametersForLogContext(new Dictionary<string, object>
            {
                ["MessageId"] = context.MessageId,
                ["RequestId"] = context.RequestId,
                ["CorrelationId"] = context.CorrelationId,
                ["ConversationId"] = context.ConversationId,
                ["InitiatorId"] = context.InitiatorId,
                ["SourceAddress"] = context.SourceAddress,
                ["DestinationAddress"] = context.DestinationAddress,
                ["ResponseAddress"] = context.ResponseAddress,
                ["FaultAddress"] = context.FaultAddress,
                ["SentTime"] = context.SentTime,
                ["MessageName"] = typeof(TMessage).Name
            });

            // The scope stays open until next.Send completes, so entries logged by the consumer
            // and by later filters carry these fields too.
            using (_logger.BeginScope(logScopeVariables))
            {
                // For loggers that support message templates, the @ prefix asks for the message
                // object's properties to be captured rather than its ToString result.
                _logger.LogInformation("Receive Message: {@Message}", context.Message);
                await next.Send(context);
            }
        }

        /// <summary>
        /// PublishContext&lt;TMessage&gt; satisfies the SendContext&lt;TMessage&gt; constraint, so
        /// publishes and sends share one implementation and both log as "Send Message".
        /// </summary>
        public Task Send(PublishContext<TMessage> context, IPipe<PublishContext<TMessage>> next)
        {
            return ProcessSendContextAsync(context, next);
        }

        public Task Send(SendContext<TMessage> context, IPipe<SendContext<TMessage>> next)
        {
            return ProcessSendContextAsync(context, next);
        }

        private async Task ProcessSendContextAsync<T>(T context, IPipe<T> next) 
            where T : class, SendContext<TMessage>
        {
            // The same field set as the consume path, read from the send context, so consumed and
            // sent entries can be correlated by the same keys.
            var logScopeVariables = PrepareParametersForLogContext(new Dictionary<string, object>
            {
                ["MessageId"] = context.MessageId,
                ["RequestId"] = context.RequestId,
                ["CorrelationId"] = context.CorrelationId,
                ["ConversationId"] = context.ConversationId,
                ["InitiatorId"] = context.InitiatorId,
                ["SourceAddress"] = context.SourceAddress,
                ["DestinationAddress"] = context.DestinationAddress,
                ["ResponseAddress"] = context.ResponseAddress,
                ["FaultAddress"] = context.FaultAddress,
                ["SentTime"] = context.SentTime,
                ["MessageName"] = typeof(TMessage).Name
            });

            using (_logger.BeginScope(logScopeVariables))
            {
                _logger.LogInformation("Send Message: {@Message}", context.Message);
                await next.Send(context);
            }
        }

        /// <summary>
        /// Nullable ids that have no value, such as RequestId on a message that is not a request,
        /// box to null and are dropped here. Each remaining key gets an "mt_" prefix, so MessageId
        /// becomes mt_MessageId.
        /// </summary>
        private static Dictionary<string, object> PrepareParametersForLogContext(Dictionary<string, object> parameters)
        {
            return parameters
                   .Where(x => x.Value != null)
                   .ToDictionary(
                       x => "mt_" + x.Key,
                       x => x.Value
                   );
        }
    }
}
