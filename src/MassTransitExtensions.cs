/*
 * Extension methods that attach this library's filters to MassTransit pipes. Open generic filter
 * types are registered with the registration context, so a closed filter is built for each message
 * type. There are also helpers for inline pre-publish actions and for running one action on every
 * receive endpoint.
 */
using System;
using zenraLix.MassTransit.EndpointConfigurationObservers;
using zenraLix.MassTransit.Filters;
using MassTransit;

namespace zenraLix.MassTransit {
    public static class MassTransitExtensions {
        public static void UsePrePublish(this IPublishPipelineConfigurator configurator, Action<PublishContext> middleware) {
            // The action runs synchronously before the message moves on down the publish pipe, and
            // an exception thrown by it stops the publish.
            configurator.ConfigurePublish(p => p.UseInlineFilter(async (ctx, next) => {
                middleware(ctx);
                await next.Send(ctx);
            }));
        }

        public static void UsePrePublish<T>(this IPublishPipelineConfigurator configurator, Action<PublishContext<T>> middleware) where T : class {
            configurator.UsePrePublish(ctx => {
                // The inline filter sees every published message. The action runs only when the
                // context is a PublishContext<T>, and other messages pass through untouched.
                if (ctx is PublishContext<T> publishContext) {
                    middleware(publishContext);
                }
            });
        }

        public static void UseLogging<T>(this T configurator, IRegistrationContext provider)
            where T : IConsumePipeConfigurator, IPublishPipelineConfigurator, ISendPipelineConfigurator {

            // One LoggingFilter type serves all three pipes because it implements the consume,
            // publish and send filter interfaces.
            configurator.UseConsumeFilter(typeof(LoggingFilter<>), provider);
            configurator.UsePublishFilter(typeof(LoggingFilter<>), provider);
            configurator.UseSendFilter(typeof(LoggingFilter<>), provider);
        }

        public static void UseFluentValidation(this IConsumePipeConfigurator configurator, IRegistrationContext provider) {
            configurator.UseConsumeFilter(typeof(FluentValidationFilter<>), provider);
        }

        public static void UseConsumeContextAccessor(this IConsumePipeConfigurator configurator, IRegistrationContext provider) {
            configurator.UseConsumeFilter(typeof(ConsumeContextAccessorFilter<>), provider);
        }

        public static void UseForwardedHttpContextUser(this IPublishPipelineConfigurator configurator, IRegistrationContext provider) {
            // Requires IHttpContextAccessor to be resolvable when the filter is created, since the
            // filter's constructor takes it.
            configurator.UsePublishFilter(typeof(ForwardedHttpContextUser<>), provider);
        }

        /// <summary>
        /// Connects an endpoint configuration observer that applies the given action to every receive endpoint
        /// </summary>
        public static void ConfigureAllEndpoints(this IEndpointConfigurationObserverConnector configurator, Action<IReceiveEndpointConfigurator> endpointConfigurator) {
            configurator.ConnectEndpointConfigurationObserver(new ActionEndpointConfigurationObserver(endpointConfigurator));
        }
    }
}
