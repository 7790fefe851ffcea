/*
 * A minimal web app that takes an order over HTTP and hands it to the bus. POST /orders binds the
 * body to SubmitOrder, publishes it and answers 202 Accepted at once, without waiting for any
 * consumer. SubmitOrderConsumer later logs the order name with the message id read from
 * IConsumeContextAccessor. The validator is a singleton IValidator<SubmitOrder>, which is how the
 * tests register validators that run when a message is consumed.
 */
using Example;
using FluentValidation;
using MassTransit;
using zenraLix.MassTransit;

var builder = WebApplication.CreateBuilder(args);
// The tests register this accessor alongside AddSqsMassTransit; they expect the web user's id to
// travel with published messages as a userId header.
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<IValidator<SubmitOrder>, SubmitOrderValidator>();
// The second lambda argument is the MassTransitConfig the tests pass, which this registration
// ignores.
builder.Services.AddSqsMassTransit(builder.Configuration, (x, _) => x.AddConsumer<SubmitOrderConsumer>());

var app = builder.Build();
app.MapPost("/orders", async (SubmitOrder order, IPublishEndpoint publishEndpoint) => {
    await publishEndpoint.Publish(order);
    return Results.Accepted();
});
app.Run();

namespace Example {
    public record SubmitOrder(string Name);

    public class SubmitOrderValidator : AbstractValidator<SubmitOrder> {
        public SubmitOrderValidator() {
            RuleFor(o => o.Name).NotEmpty();
        }
    }

    public class SubmitOrderConsumer : IConsumer<SubmitOrder> {
        private readonly IConsumeContextAccessor _consumeContextAccessor;
        private readonly ILogger<SubmitOrderConsumer> _logger;

        public SubmitOrderConsumer(IConsumeContextAccessor consumeContextAccessor, ILogger<SubmitOrderConsumer> logger) {
            _consumeContextAccessor = consumeContextAccessor;
            _logger = logger;
        }

        public Task Consume(ConsumeContext<SubmitOrder> context) {
            // The accessor here is expected to hold this same context; the ?. keeps the log line
            // from throwing if it is empty.
            _logger.LogInformation("Order {Name} consumed, message {MessageId}", context.Message.Name, _consumeContextAccessor.ConsumeContext?.MessageId);
            return Task.CompletedTask;
        }
    }
}
