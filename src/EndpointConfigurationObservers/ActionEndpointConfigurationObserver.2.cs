using System;
using MassTransit;

namespace zenraLix.MassTransit.EndpointConfigurationObservers
{
    /// <summary>
    /// Runs one action against every receive endpoint as it is configured, so shared settings need
    /// not be repeated for each endpoint.
    /// </summary>
    public class ActionEndpointConfigurationObserver : IEndpointConfigurationObserver
    {
        private readonly Action<IReceiveEndpointConfigurator> _endpointConfigurator;

        public ActionEndpointConfigurationObserver(Action<IReceiveEndpointConfigurator> endpointConfigurator)
        {
            _endpointConfigurator = endpointConfigurator;
        }

        public void EndpointConfigured<T>(T configurator)
            where T : IReceiveEndpointConfigurator
        {
            _endpointConfigurator(configurator);
        }
    }
}
