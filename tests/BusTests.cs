/*
 * Integration tests that start real buses through AddSqsMassTransit and check what it sets up.
 * They cover in-memory delivery, SQS names and AWS settings taken from AWS_* keys, option checks
 * when a web host starts, retry and fault handling, and consume-time FluentValidation. They also
 * cover the consume context accessor, logging scopes, the userId header taken from the web user,
 * and pre-publish, endpoint and send-convention hooks. Most tests publish a message, wait on the
 * Probe for the context a RecordingConsumer stored, and assert on its message, addresses or
 * headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using FluentValidation;
using MassTransit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Testing;
using Microsoft.Extensions.Options;
using Xunit;

namespace zenraLix.MassTransit.Tests {
    /// <summary>
    /// Unmapped never gets an endpoint convention, so sending it fails; in the retry test it is the
    /// message that must never arrive.
    /// </summary>
    public record OrderSubmitted(string Name, int Quantity);
    public record OrderShipped(string Name);
    public record Unmapped(string Name);

    public class OrderSubmittedConsumer : RecordingConsumer<OrderSubmitted> {
        public OrderSubmittedConsumer(Probe probe) : base(probe) { }
    }

    public class OrderShippedConsumer : RecordingConsumer<OrderShipped> {
        public OrderShippedConsumer(Probe probe) : base(probe) { }
    }

    public class BusTests : BusTest {
        /// <summary>
        /// Matches the configureBus callback; the MassTransitConfig argument is unused.
        /// </summary>
        private static void AddConsumers(IBusRegistrationConfigurator x, MassTransitConfig _) {
            x.AddConsumer<OrderSubmittedConsumer>();
            x.AddConsumer<OrderShippedConsumer>();
        }

        /// <summary>
        /// Drops every key under MassTransitConfig:Aws: but keeps UseInMemory and any AWS_* keys.
        /// </summary>
        private static Dictionary<string, string> WithoutAws(Dictionary<string, string> settings) {
            return settings.Where(s => !s.Key.StartsWith("MassTransitConfig:Aws:")).ToDictionary();
        }

        [Fact]
        public async Task InMemoryBusDeliversPublishedMessages() {
            var provider = await Start(Settings(), AddConsumers);

            await provider.GetRequiredService<IBus>().Publish(new OrderSubmitted("book", 1));

            Assert.Equal("book", (await provider.GetRequiredService<Probe>().Next<OrderSubmitted>()).Message.Name);
            // With an empty configuration, just building the service collection is expected to
            // throw, before any provider exists.
            Assert.Throws<InvalidOperationException>(() => Services(new Dictionary<string, string>()));
        }

        [Fact]
        public async Task SqsBusFillsAwsSettingsFromEnvironmentAndUsesFifoNames() {
            var settings = Settings(inMemory: false);
            // Empties the configured region and keys, so the values must come from the AWS_* keys
            // below. These keys sit in the same in-memory configuration, not in the process
            // environment.
            settings["MassTransitConfig:Aws:Region"] = settings["MassTransitConfig:Aws:AccessKey"] = settings["MassTransitConfig:Aws:SecretKey"] = "";
            settings["AWS_ACCESS_KEY_ID"] = "env-key";
            settings["AWS_SECRET_ACCESS_KEY"] = "env-secret";
            settings["AWS_DEFAULT_REGION"] = "eu-west-2";
            AmazonSqsHostConfigurator host = null;
            // Casts the configurator to AmazonSqsBusFactoryConfigurator to capture the host
            // settings the bus was given.
            var provider = await Start(settings, AddConsumers, (x, context, cfg) => host = ((AmazonSqsBusFactoryConfigurator)cfg).HostConfigurator);

            Assert.Equal(("eu-west-2", "env-key", "env-secret"), (host.Region, host.AccessKeyId, host.SecretAccessKey));

            var bus = provider.GetRequiredService<IBus>();
            await bus.Publish(new OrderSubmitted("book", 1));
            var received = await provider.GetRequiredService<Probe>().Next<OrderSubmitted>();
            // Published messages are expected to go to the topic MT-OrderSubmitted-dev.fifo, while
            // the consumer queue carries the sc- scope, as in sc-OrderSubmitted-dev.fifo.
            Assert.EndsWith("/MT-OrderSubmitted-dev.fifo", received.DestinationAddress.AbsolutePath);
            Assert.EndsWith("/sc-OrderSubmitted-dev.fifo", received.ReceiveContext.InputAddress.AbsolutePath);
            // The fault topic carries the -- separators of CustomAmazonSqsMessageNameFormatter and
            // has neither -dev nor .fifo.
            Assert.Equal("MT-Fault--OrderSubmitted--", bus.Topology.Message<Fault<OrderSubmitted>>().EntityName);

            // AWS_REGION wins over AWS_DEFAULT_REGION.
            settings["AWS_REGION"] = "eu-west-1";
            // Only resolves IBusControl without starting the bus; the assertion below shows this
            // is enough for the transport callback to run again.
            Services(settings, null, (x, context, cfg) => host = ((AmazonSqsBusFactoryConfigurator)cfg).HostConfigurator)
                .BuildServiceProvider().GetRequiredService<IBusControl>();
            Assert.Equal("eu-west-1", host.Region);

            // Removing the Aws section with UseInMemory false is expected to throw, even though
            // the AWS_* keys are still present.
            Assert.Throws<InvalidOperationException>(() => Services(WithoutAws(settings)));
        }

        [Fact]
        public async Task WebAppChecksOptionsAtStart() {
            var settings = Settings();
            var app = WebApp(settings);
            await app.StartAsync();
            await app.StopAsync();

            app = WebApp(WithoutAws(settings));
            // Even with UseInMemory true the Aws section is checked, but only at start. Build
            // succeeds, and StartAsync throws OptionsValidationException.
            await Assert.ThrowsAsync<OptionsValidationException>(() => app.StartAsync());
            await app.StopAsync();
        }

        private static WebApplication WebApp(Dictionary<string, string> settings) {
            var builder = WebApplication.CreateBuilder();
            // Port 0 lets the system choose a free port, so the started host does not collide with
            // anything else.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Configuration.AddInMemoryCollection(settings);
            builder.Services.AddSqsMassTransit(builder.Configuration);
            return builder.Build();
        }

        public class RetriedConsumer : IConsumer<OrderSubmitted>, IConsumer<OrderShipped> {
            /// <summary>
            /// Static because each message gets a fresh consumer from the container. The counts are
            /// never reset, so they hold only for a single run of this test in the process.
            /// </summary>
            public static int Attempts, Invalid;
            public static readonly TaskCompletionSource ThirdAttempt = new();

            public async Task Consume(ConsumeContext<OrderSubmitted> context) {
                // Published before the failure. The test expects this Unmapped message never to
                // reach its consumer, because the consume that published it throws.
                await context.Publish(new Unmapped("never delivered"));
                // Interlocked, since attempts can run on different threads. The third attempt
                // completes the signal the test waits on; three attempts in total means two
                // retries.
                if (Interlocked.Increment(ref Attempts) == 3) {
                    ThirdAttempt.SetResult();
                }
                throw new InvalidOperationException("fails every time");
            }

            public Task Consume(ConsumeContext<OrderShipped> context) {
                Interlocked.Increment(ref Invalid);
                // A ValidationException is expected not to be retried, so Invalid ends at 1.
                throw new ValidationException("cannot be fixed by a retry");
            }
        }

        public class FaultConsumer : RecordingConsumer<Fault<OrderSubmitted>> {
            public FaultConsumer(Probe probe) : base(probe) { }
        }

        [Fact]
        public async Task BusDefaultsRetryDropFaultsAndOutbox() {
            var provider = await Start(Settings(), (x, _) => {
                x.AddConsumer<RetriedConsumer>();
                x.AddConsumer<RecordingConsumer<Unmapped>>();
                x.AddConsumer<FaultConsumer>();
            });
            var bus = provider.GetRequiredService<IBus>();
            await bus.Publish(new OrderSubmitted("book", 1));
            await bus.Publish(new OrderShipped("book"));

            await RetriedConsumer.ThirdAttempt.Task.WaitAsync(TimeSpan.FromSeconds(20));
            // After the third attempt, this pause leaves time for any extra retry, fault or
            // Unmapped delivery to show up before the asserts.
            await Task.Delay(500);

            var probe = provider.GetRequiredService<Probe>();
            Assert.Equal((3, 1), (RetriedConsumer.Attempts, RetriedConsumer.Invalid));
            // FaultConsumer is registered, yet no Fault<OrderSubmitted> is expected to reach it,
            // so faults of the failed message are expected to be dropped.
            Assert.False(probe.Any<Fault<OrderSubmitted>>() || probe.Any<Unmapped>());
        }

        public class NameRequired : AbstractValidator<OrderSubmitted> {
            public NameRequired() => RuleFor(o => o.Name).NotEmpty();
        }

        public class QuantityPositive : AbstractValidator<OrderSubmitted> {
            public QuantityPositive() => RuleFor(o => o.Quantity).GreaterThan(0);
        }

        public class FaultObserver : IConsumeObserver {
            /// <summary>
            /// Collects the exception of each failed consume, which the test reads instead of a
            /// fault message.
            /// </summary>
            public readonly Channel<Exception> Faults = Channel.CreateUnbounded<Exception>();

            public Task PreConsume<T>(ConsumeContext<T> context) where T : class => Task.CompletedTask;

            public Task PostConsume<T>(ConsumeContext<T> context) where T : class => Task.CompletedTask;

            public Task ConsumeFault<T>(ConsumeContext<T> context, Exception exception) where T : class => Faults.Writer.WriteAsync(exception).AsTask();
        }

        [Fact]
        public async Task ConsumeValidationStopsInvalidMessages() {
            var observer = new FaultObserver();
            var provider = await Start(Settings(), (x, config) => {
                AddConsumers(x, config);
                // Two validators for one message type. The test expects both to run and their
                // errors to come back in one ValidationException.
                x.AddSingleton<IValidator<OrderSubmitted>, NameRequired>();
                x.AddSingleton<IValidator<OrderSubmitted>, QuantityPositive>();
                x.AddConsumeObserver(_ => observer);
            });
            var bus = provider.GetRequiredService<IBus>();

            await bus.Publish(new OrderSubmitted("", 0));
            // ("", 0) breaks both rules.
            var both = Assert.IsType<ValidationException>(await observer.Faults.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
            // The property names are sorted because the order of the errors is not fixed by the
            // test.
            Assert.Equal(new[] { "Name", "Quantity" }, both.Errors.Select(e => e.PropertyName).Order());
            // The message is expected to hold one line per error, in the form "Name: message
            // (Code: code)", joined by Environment.NewLine.
            Assert.Equal(string.Join(Environment.NewLine, both.Errors.Select(e => $"{e.PropertyName}: {e.ErrorMessage} (Code: {e.ErrorCode})")), both.Message);

            // ("book", 0) breaks only QuantityPositive, so exactly one error is expected.
            await bus.Publish(new OrderSubmitted("book", 0));
            var one = Assert.IsType<ValidationException>(await observer.Faults.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal("Quantity", Assert.Single(one.Errors).PropertyName);

            // A type with no validator passes.
            await bus.Publish(new OrderShipped("book"));
            var probe = provider.GetRequiredService<Probe>();
            await probe.Next<OrderShipped>();
            // Neither invalid OrderSubmitted reached the consumer.
            Assert.False(probe.Any<OrderSubmitted>());

            var settings = Settings();
            // With DisableConsumeValidation true, a message that breaks NameRequired is expected
            // to reach the consumer; otherwise Next would time out. This second Start has its own
            // provider and Probe.
            settings["MassTransitConfig:DisableConsumeValidation"] = "true";
            provider = await Start(settings, (x, config) => {
                AddConsumers(x, config);
                x.AddSingleton<IValidator<OrderSubmitted>, NameRequired>();
            });
            await provider.GetRequiredService<IBus>().Publish(new OrderSubmitted("", 1));
            await provider.GetRequiredService<Probe>().Next<OrderSubmitted>();
        }

        public class AccessorConsumer : IConsumer<OrderSubmitted> {
            public static readonly TaskCompletionSource<(bool Current, ConsumeContext CopiedFlow, ConsumeContext Cleared)> Seen = new();
            private readonly IConsumeContextAccessor _accessor;

            public AccessorConsumer(IConsumeContextAccessor accessor) {
                _accessor = accessor;
            }

            public async Task Consume(ConsumeContext<OrderSubmitted> context) {
                // True only if the accessor holds the context of this very message.
                var current = _accessor.ConsumeContext?.MessageId == context.MessageId;
                var release = new TaskCompletionSource();
                // Task.Run carries the current async flow into the new task, and the task reads
                // the accessor only after release, which is after the clear below. The expected
                // null shows that clearing must also reach flows copied before the clear.
                var copiedFlow = Task.Run(async () => {
                    await release.Task;
                    return _accessor.ConsumeContext;
                });

                _accessor.ConsumeContext = null;
                release.SetResult();
                // The tuple holds: whether the context was current, what the copied flow saw after
                // the clear, and what this flow sees now.
                Seen.SetResult((current, await copiedFlow, _accessor.ConsumeContext));
            }
        }

        [Fact]
        public async Task ConsumeContextAccessorExposesTheCurrentContext() {
            var provider = await Start(Settings(), (x, _) => x.AddConsumer<AccessorConsumer>());

            await provider.GetRequiredService<IBus>().Publish(new OrderSubmitted("book", 1));

            // Expected: the context was current, and both reads after the clear give null.
            Assert.Equal((true, null, null), await AccessorConsumer.Seen.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task LoggingFilterLogsConsumePublishAndSend() {
            var provider = await Start(Settings(), AddConsumers);
            var bus = provider.GetRequiredService<IBus>();
            var probe = provider.GetRequiredService<Probe>();

            await bus.Publish(new OrderSubmitted("book", 1));
            await probe.Next<OrderSubmitted>();
            await (await bus.GetSendEndpoint(new Uri("queue:OrderShipped"))).Send(new OrderShipped("book"));
            await probe.Next<OrderShipped>();

            // Keeps only LoggingFilter entries and takes the text before the first colon. It also
            // asserts that each entry has exactly one scope, a dictionary of mt_ values.
            var entries = provider.GetFakeLogCollector().GetSnapshot()
                .Where(r => r.Category.Contains(nameof(Filters.LoggingFilter<object>)))
                .Select(r => (Message: r.Message.Split(':')[0], Scope: Assert.IsAssignableFrom<IDictionary<string, object>>(Assert.Single(r.Scopes))))
                .ToList();
            // Exactly four entries are expected: one send and one receive for each message, with
            // the published OrderSubmitted logged as "Send Message" like the sent OrderShipped.
            // The list is sorted because the order across the bus is not fixed.
            Assert.Equal(
                new[] { "Receive Message OrderShipped", "Receive Message OrderSubmitted", "Send Message OrderShipped", "Send Message OrderSubmitted" },
                entries.Select(e => e.Message + " " + e.Scope["mt_MessageName"]).Order());
            // Neither message is a request, so no entry is expected to carry mt_RequestId.
            Assert.All(entries, e => Assert.True(e.Scope.ContainsKey("mt_MessageId") && !e.Scope.ContainsKey("mt_RequestId")));
        }

        [Fact]
        public async Task PublishedMessagesCarryTheWebUserId() {
            var provider = await Start(Settings(), AddConsumers);
            var bus = provider.GetRequiredService<IBus>();
            var probe = provider.GetRequiredService<Probe>();
            var httpContextAccessor = provider.GetRequiredService<IHttpContextAccessor>();

            // Sets the ambient HttpContext as a web request would. Publish is expected to copy its
            // NameIdentifier claim, "user-42", into the userId header.
            httpContextAccessor.HttpContext = new DefaultHttpContext {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "user-42") }))
            };
            await bus.Publish(new OrderSubmitted("book", 1));
            Assert.Equal("user-42", (await probe.Next<OrderSubmitted>()).Headers.Get<string>("userId"));

            // With no HttpContext, the header is expected to be absent, so Get returns null.
            httpContextAccessor.HttpContext = null;
            await bus.Publish(new OrderSubmitted("book", 1));
            Assert.Null((await probe.Next<OrderSubmitted>()).Headers.Get<string>("userId"));
        }

        [Fact]
        public async Task PrePublishRunsOnEveryPublishOrOnlyOnItsType() {
            var provider = await Start(Settings(), AddConsumers, (x, context, cfg) => {
                // The untyped hook is expected to run on both messages and the typed one only on
                // OrderSubmitted, giving ("yes", "yes") and ("yes", null).
                cfg.UsePrePublish(p => p.Headers.Set("every", "yes"));
                cfg.UsePrePublish<OrderSubmitted>(p => p.Headers.Set("submitted", "yes"));
            });
            var bus = provider.GetRequiredService<IBus>();
            var probe = provider.GetRequiredService<Probe>();

            await bus.Publish(new OrderSubmitted("book", 1));
            await bus.Publish(new OrderShipped("book"));

            var submitted = (await probe.Next<OrderSubmitted>()).Headers;
            var shipped = (await probe.Next<OrderShipped>()).Headers;
            Assert.Equal(("yes", "yes"), (submitted.Get<string>("every"), submitted.Get<string>("submitted")));
            Assert.Equal(("yes", null), (shipped.Get<string>("every"), shipped.Get<string>("submitted")));
        }

        [Fact]
        public async Task ConfigureAllEndpointsRunsOnEachReceiveEndpoint() {
            var endpoints = new List<string>();
            // With the in-memory transport, endpoint paths are expected to be the bare message
            // names, without the sc- scope or suffixes seen with SQS.
            await Start(Settings(), AddConsumers, (x, context, cfg) => cfg.ConfigureAllEndpoints(e => endpoints.Add(e.InputAddress.AbsolutePath)));

            Assert.Contains("/OrderSubmitted", endpoints);
            Assert.Contains("/OrderShipped", endpoints);
        }

        [Fact]
        public async Task SendUsesTheEndpointConvention() {
            // The endpoint for OrderShippedConsumer is named "shipping", which the
            // EndpointConvention mapping below points at.
            var provider = await Start(Settings(), (x, _) => x.AddConsumer<OrderShippedConsumer>().Endpoint(e => e.Name = "shipping"));
            var bus = provider.GetRequiredService<IBus>();
            // EndpointConvention is static, so this mapping stays for the rest of the process.
            EndpointConvention.Map<OrderShipped>(new Uri("queue:shipping"));

            await bus.Send(new OrderShipped("book"), c => c.Headers.Set("callback", "applied"));

            Assert.Equal("applied", (await provider.GetRequiredService<Probe>().Next<OrderShipped>()).Headers.Get<string>("callback"));
            // Unmapped has no convention, so Send is expected to throw ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => bus.Send(new Unmapped("book"), c => { }));
        }
    }
}
