/*
 * Shared scaffolding for the bus tests. Settings gives a configuration dictionary, Services turns
 * it into a service collection through AddSqsMassTransit, and Start builds a provider, starts its
 * bus and keeps it so DisposeAsync stops it after the test. Probe stores each consumed context in
 * an unbounded channel per message type; RecordingConsumer fills it and tests drain it with Next.
 * Parallel tests are turned off for the assembly, which keeps tests that share statics, such as
 * RetriedConsumer.Attempts and EndpointConvention, from running at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Channels;
using System.Threading.Tasks;
using MassTransit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zenraLix.MassTransit.Tests {
    /// <summary>
    /// Builds a service as one joins the library: logging, IHttpContextAccessor and
    /// AddSqsMassTransit from an in-memory configuration. Buses are stopped after each test; their
    /// providers are not disposed, since MassTransit keeps the last logger factory in a static.
    /// </summary>
    public abstract class BusTest : IAsyncLifetime {
        /// <summary>
        /// Holds every bus started through Start, in start order, so a test that calls Start twice
        /// gets both buses stopped.
        /// </summary>
        private readonly List<IBusControl> _buses = new();

        /// <summary>
        /// Each call returns a fresh dictionary, so a test may edit its copy freely. The scope
        /// "sc-" and suffix "-dev" are what the SQS test expects in queue names, as in
        /// sc-OrderSubmitted-dev.fifo.
        /// </summary>
        public static Dictionary<string, string> Settings(bool inMemory = true) {
            return new Dictionary<string, string> {
                ["MassTransitConfig:UseInMemory"] = inMemory.ToString(),
                ["MassTransitConfig:Aws:Region"] = "eu-west-1",
                ["MassTransitConfig:Aws:AccessKey"] = "configured-key",
                ["MassTransitConfig:Aws:SecretKey"] = "configured-secret",
                ["MassTransitConfig:Aws:Scope"] = "sc-",
                ["MassTransitConfig:Aws:Suffix"] = "-dev",
            };
        }

        /// <summary>
        /// Builds the collection without starting anything, so tests can check that
        /// AddSqsMassTransit throws on bad settings. Probe is a singleton, so the consumers and the
        /// test share one instance.
        /// </summary>
        public static IServiceCollection Services(Dictionary<string, string> settings,
            Action<IBusRegistrationConfigurator, MassTransitConfig> configureBus = null,
            Action<IBusRegistrationConfigurator, IBusRegistrationContext, IBusFactoryConfigurator> configureTransport = null) {
            var services = new ServiceCollection();
            services.AddFakeLogging();
            services.AddHttpContextAccessor();
            services.AddSingleton<Probe>();
            services.AddSqsMassTransit(new ConfigurationBuilder().AddInMemoryCollection(settings).Build(), configureBus, configureTransport);
            return services;
        }

        protected async Task<IServiceProvider> Start(Dictionary<string, string> settings,
            Action<IBusRegistrationConfigurator, MassTransitConfig> configureBus = null,
            Action<IBusRegistrationConfigurator, IBusRegistrationContext, IBusFactoryConfigurator> configureTransport = null) {
            // The bus is added to _buses before StartAsync, so a bus whose start throws is still
            // stopped at dispose.
            var provider = Services(settings, configureBus, configureTransport).BuildServiceProvider();
            var bus = provider.GetRequiredService<IBusControl>();
            _buses.Add(bus);
            await bus.StartAsync();
            return provider;
        }

        /// <summary>
        /// Nothing to prepare; each test creates its own buses through Start.
        /// </summary>
        public Task InitializeAsync() => Task.CompletedTask;

        public async Task DisposeAsync() {
            foreach (var bus in _buses) {
                await bus.StopAsync();
            }
        }
    }

    /// <summary>
    /// What the test consumers received, per message type.
    /// </summary>
    public class Probe {
        private readonly ConcurrentDictionary<Type, Channel<ConsumeContext>> _received = new();

        /// <summary>
        /// GetOrAdd creates the channel on first use by either side. A test can therefore wait in
        /// Next before the consumer writes, and both sides still meet on the same channel.
        /// </summary>
        private Channel<ConsumeContext> Of<T>() => _received.GetOrAdd(typeof(T), _ => Channel.CreateUnbounded<ConsumeContext>());

        /// <summary>
        /// TryWrite on an unbounded channel does not block; its result is ignored.
        /// </summary>
        public void Add<T>(ConsumeContext<T> context) where T : class => Of<T>().Writer.TryWrite(context);

        public async Task<ConsumeContext<T>> Next<T>() where T : class {
            // Waits up to ten seconds for the next context of T, then fails with a
            // TimeoutException. Contexts come out in the order they were added, and each one is
            // read only once. The cast holds because Add<T> only writes ConsumeContext<T> into the
            // channel for T.
            return (ConsumeContext<T>)await Of<T>().Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Counts only unread contexts, so a context already taken by Next no longer counts. Tests
        /// use this to assert that nothing arrived.
        /// </summary>
        public bool Any<T>() => Of<T>().Reader.Count > 0;
    }

    public class RecordingConsumer<T> : IConsumer<T> where T : class {
        private readonly Probe _probe;

        public RecordingConsumer(Probe probe) {
            _probe = probe;
        }

        /// <summary>
        /// Records the context and returns normally, so the message counts as consumed and is not
        /// retried.
        /// </summary>
        public Task Consume(ConsumeContext<T> context) {
            _probe.Add(context);
            return Task.CompletedTask;
        }
    }
}
