/*
 * Adapts one action into an endpoint configuration observer. Each time the bus configures a
 * receive endpoint, the stored action runs against that endpoint's configurator.
 */
using System;
using MassTransit;

namespace zenraLix.MassTransit.EndpointConfigurationObservers {
    public class ActionEndpointConfigurationObserver : IEndpointConfigurationObserver {
        private readonly Action<IReceiveEndpointConfigurator> _endpointConfigurator;

        public ActionEndpointConfigurationObserver(Action<IReceiveEndpointConfigurator> endpointConfigurator) {
            _endpointConfigurator = endpointConfigurator;
        }

        public void EndpointConfigured<T>(T configurator)
            where T : IReceiveEndpointConfigurator {
            _endpointConfigurator(configurator);
        }
    }
}
