// Stand-in for the MassTransit.AmazonSQS package, which no registry here serves and whose AWS can't be
// reached: UsingAmazonSqs runs the bus on MassTransit's in-memory transport, and Host only keeps the
// region and keys it is given.
using System;
using System.Collections.Generic;
using MassTransit.Configuration;
using MassTransit.InMemoryTransport.Configuration;
using MassTransit.Transports;

namespace MassTransit
{
    public interface IAmazonSqsHostConfigurator
    {
        void AccessKey(string accessKey);

        void SecretKey(string secretKey);
    }

    /// <summary>
    /// Receive endpoints here use the in-memory endpoint configurator type. In the package, this
    /// interface is built on Amazon SQS receive endpoint configurators, so SQS-specific endpoint
    /// settings are not offered by this stub.
    /// </summary>
    public interface IAmazonSqsBusFactoryConfigurator : IBusFactoryConfigurator<IInMemoryReceiveEndpointConfigurator>
    {
        void Host(string region, Action<IAmazonSqsHostConfigurator> configure);
    }

    public class AmazonSqsHostConfigurator : IAmazonSqsHostConfigurator
    {
        public string Region { get; internal set; }

        public string AccessKeyId { get; private set; }

        public string SecretAccessKey { get; private set; }

        public void AccessKey(string accessKey)
        {
            AccessKeyId = accessKey;
        }

        public void SecretKey(string secretKey)
        {
            SecretAccessKey = secretKey;
        }
    }

    public class AmazonSqsBusFactoryConfigurator : InMemoryBusFactoryConfigurator, IAmazonSqsBusFactoryConfigurator
    {
        public AmazonSqsBusFactoryConfigurator(IInMemoryBusConfiguration busConfiguration)
            : base(busConfiguration)
        {
        }

        public AmazonSqsHostConfigurator HostConfigurator { get; } = new AmazonSqsHostConfigurator();

        public void Host(string region, Action<IAmazonSqsHostConfigurator> configure)
        {
            HostConfigurator.Region = region;
            configure?.Invoke(HostConfigurator);
        }
    }

    public static class AmazonSqsBusFactoryConfiguratorExtensions
    {
        public static void UsingAmazonSqs(this IBusRegistrationConfigurator configurator,
            Action<IBusRegistrationContext, IAmazonSqsBusFactoryConfigurator> configure = null)
        {
            configurator.SetBusFactory(new AmazonSqsRegistrationBusFactory(
                new InMemoryBusConfiguration(new InMemoryTopologyConfiguration(InMemoryBus.CreateMessageTopology()), null),
                configure));
        }
    }

    class AmazonSqsRegistrationBusFactory : TransportRegistrationBusFactory<IInMemoryReceiveEndpointConfigurator>
    {
        readonly InMemoryBusConfiguration _busConfiguration;
        readonly Action<IBusRegistrationContext, IAmazonSqsBusFactoryConfigurator> _configure;

        public AmazonSqsRegistrationBusFactory(InMemoryBusConfiguration busConfiguration,
            Action<IBusRegistrationContext, IAmazonSqsBusFactoryConfigurator> configure)
            : base(busConfiguration.HostConfiguration)
        {
            _busConfiguration = busConfiguration;
            _configure = configure;
        }

        public override IBusInstance CreateBus(IBusRegistrationContext context, IEnumerable<IBusInstanceSpecification> specifications,
            string busName)
        {
            return CreateBus(new AmazonSqsBusFactoryConfigurator(_busConfiguration), context, _configure, specifications);
        }
    }
}
