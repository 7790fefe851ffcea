/*
 * Registers a MassTransit bus from the "MassTransitConfig" section, either in memory or on Amazon
 * SQS, and applies shared bus defaults. The caller's configureBus runs first, and
 * configureTransport runs after the defaults but before endpoints are configured. Options are
 * bound with data-annotation checks that a startup filter forces at application start.
 */
using System;
using FluentValidation;
using zenraLix.MassTransit.AmazonSqsTransport;
using zenraLix.MassTransit.Formatters;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using MassTransit;

namespace zenraLix.MassTransit {
    public static class ServiceCollectionExtensions {
        public static void AddSqsMassTransit(this IServiceCollection services, IConfiguration configuration, Action<IBusRegistrationConfigurator, MassTransitConfig> configureBus = null, Action<IBusRegistrationConfigurator, IBusRegistrationContext, IBusFactoryConfigurator> configureTransport = null) {
            services.AddValidatedOptions<MassTransitConfig>(configuration, nameof(MassTransitConfig));
            // The section is also read eagerly here so that the transport choice and AWS values
            // are known while registering, apart from the injected options.
            var massTransitConfig = configuration.GetSection(nameof(MassTransitConfig)).Get<MassTransitConfig>();

            if (massTransitConfig == null) {
                throw new InvalidOperationException("'MassTransitConfig' config section is missing");
            }

            services.AddConsumeContextAccessor();

            services.AddMassTransit(x => {
                configureBus?.Invoke(x, massTransitConfig);

                if (massTransitConfig.UseInMemory) {
                    x.UsingInMemory((context, cfg) => {
                        context.ConfigureBusDefaults(cfg, massTransitConfig);

                        configureTransport?.Invoke(x, context, cfg);

                        cfg.ConfigureEndpoints(context);
                    });

                    // Returning here skips the Aws null check and all SQS setup.
                    return;
                }

                var awsConfig = massTransitConfig.Aws;
                if (awsConfig == null) {
                    throw new InvalidOperationException("'MassTransitConfig:Aws' config section is missing");
                }

                x.UsingAmazonSqs((context, cfg) => {
                    // This runs when the bus is built, not at registration, and it changes the
                    // bound config object, so blank credentials or a blank region fall back to the
                    // standard AWS keys in configuration.
                    UpdateAwsConfigFromEnvironment(configuration, awsConfig);

                    cfg.Host(awsConfig.Region, h => {
                        h.AccessKey(awsConfig.AccessKey ?? string.Empty);
                        h.SecretKey(awsConfig.SecretKey ?? string.Empty);
                    });

                    cfg.UseFifoTopics("MT-", awsConfig.Suffix);
                    cfg.UseDefaultFifoParameters(context);

                    context.ConfigureBusDefaults(cfg, massTransitConfig);

                    configureTransport?.Invoke(x, context, cfg);

                    // This observer runs on every receive endpoint alongside the one from the
                    // defaults. Each setting is applied only when configured.
                    cfg.ConfigureAllEndpoints(endpointConfigurator => {
                        if (massTransitConfig.PrefetchCount.HasValue) {
                            endpointConfigurator.PrefetchCount = massTransitConfig.PrefetchCount.Value;
                        }

                        if (massTransitConfig.ConcurrentMessageLimit.HasValue) {
                            endpointConfigurator.ConcurrentMessageLimit = massTransitConfig.ConcurrentMessageLimit.Value;
                        }
                    });

                    // Queue names take Scope as the prefix and end with Suffix followed by
                    // AmazonSqsHelper.FifoSuffix.
                    cfg.ConfigureEndpoints(context, new CustomAmazonSqsEndpointNameFormatter(awsConfig.Scope, awsConfig.Suffix + AmazonSqsHelper.FifoSuffix));
                });
            });
        }

        private static void UpdateAwsConfigFromEnvironment(IConfiguration configuration, MassTransitConfig.AwsConfig awsConfig) {
            if (String.IsNullOrEmpty(awsConfig.AccessKey)) {
                awsConfig.AccessKey = configuration["AWS_ACCESS_KEY_ID"];
            }

            if (String.IsNullOrEmpty(awsConfig.SecretKey)) {
                awsConfig.SecretKey = configuration["AWS_SECRET_ACCESS_KEY"];
            }

            if (String.IsNullOrEmpty(awsConfig.Region)) {
                awsConfig.Region = configuration["AWS_REGION"];
            }

            // AWS_DEFAULT_REGION is read only if AWS_REGION left Region null or empty.
            if (String.IsNullOrEmpty(awsConfig.Region)) {
                awsConfig.Region = configuration["AWS_DEFAULT_REGION"];
            }
        }

        public static void ConfigureBusDefaults(this IBusRegistrationContext context, IBusFactoryConfigurator cfg, MassTransitConfig massTransitCfg) {

            // ValidationException is not retried. Other exceptions get two retries, 1 second and
            // then 5 seconds apart.
            cfg.UseMessageRetry(r => {
                r.Ignore<ValidationException>();
                r.Intervals(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));
            });

            cfg.UseConsumeContextAccessor(context);
            cfg.UseForwardedHttpContextUser(context);

            cfg.UseLogging(context);

            if (!massTransitCfg.DisableConsumeValidation) {
                cfg.UseFluentValidation(context);
            }

            // Faults are not published, and messages no consumer handles are discarded rather than
            // kept.
            cfg.ConfigureAllEndpoints(e => {
                e.PublishFaults = false;

                e.DiscardSkippedMessages();
            });

            // Creates a service scope per message, so scoped validators and filters resolve per
            // message. The outbox holds messages sent during consumption until the consumer
            // completes.
            cfg.UseMessageScope(context);
            cfg.UseInMemoryOutbox();
        }

        public static IServiceCollection AddConsumeContextAccessor(this IServiceCollection services) {
            // TryAdd keeps any earlier registration. A single instance serves every flow because
            // the value lives in a static AsyncLocal.
            services.TryAddSingleton<IConsumeContextAccessor, ConsumeContextAccessor>();
            return services;
        }

        public static OptionsBuilder<TOptions> ValidateOnStartup<TOptions>(this OptionsBuilder<TOptions> optionsBuilder)
            where TOptions : class, new() {
            if (optionsBuilder == null) throw new ArgumentNullException(nameof(optionsBuilder));

            optionsBuilder.ValidateDataAnnotations();
            // The startup filter reads the options when the app pipeline is built, so invalid
            // settings fail at start instead of at first use.
            optionsBuilder.Services.AddTransient<IStartupFilter, StartupOptionsValidation<TOptions>>();

            return optionsBuilder;
        }

        public static IServiceCollection AddValidatedOptions<TOptions>(this IServiceCollection services, IConfiguration cfg, string sectionName) where TOptions : class, new() {
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));

            // BindNonPublicProperties lets properties with non-public setters be filled from
            // configuration too.
            services.AddOptions<TOptions>()
                .Bind(
                    cfg.GetSection(sectionName),
                    options => { options.BindNonPublicProperties = true; }
                )
                .ValidateOnStartup();

            return services;
        }

        private sealed class StartupOptionsValidation<T> : IStartupFilter
            where T : class, new() {

            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) {
                return builder => {
                    // Reading Value runs the annotation validation and throws on invalid settings
                    // before the rest of the pipeline is configured.
                    _ = builder.ApplicationServices.GetRequiredService<IOptions<T>>()?.Value;

                    next(builder);
                };
            }

        }
    }
}
