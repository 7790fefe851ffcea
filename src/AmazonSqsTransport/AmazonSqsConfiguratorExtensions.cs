/*
 * Wires Amazon SQS FIFO support into a MassTransit bus. One method adds the default FIFO
 * parameters filter to both the publish and send pipelines. The other replaces the topology's
 * entity name formatter with a chain that formats the message name, adds the scope prefix, then
 * appends the suffix and FIFO ending.
 */
using System;
using System.Linq;
using zenraLix.MassTransit.EntityNameFormatters;
using zenraLix.MassTransit.Filters;
using zenraLix.MassTransit.Formatters;
using MassTransit;

namespace zenraLix.MassTransit.AmazonSqsTransport
{
    public static class AmazonSqsConfiguratorExtensions
    {
        public static void UseDefaultFifoParameters<T>(
            this T configurator,
            IRegistrationContext provider
        )
            where T : IPublishPipelineConfigurator, ISendPipelineConfigurator
        {
            configurator.UsePublishFilter(typeof(AmazonSqsDefaultFifoParametersFilter<>), provider);
            configurator.UseSendFilter(typeof(AmazonSqsDefaultFifoParametersFilter<>), provider);
        }

        public static void UseFifoTopics(this IBusFactoryConfigurator configurator, string scope, string suffix)
        {
            var formatter = new SuffixEntityNameFormatter(
                new PrefixEntityNameFormatter(
                    new MessageNameFormatterEntityNameFormatter(
                        new CustomAmazonSqsMessageNameFormatter()
                    ),
                    scope
                ),
                suffix + AmazonSqsHelper.FifoSuffix,
                type => type.GetInterfaces().All(x => x != typeof(Fault))
            );

            configurator.MessageTopology.SetEntityNameFormatter(formatter);
        }
    }
}
