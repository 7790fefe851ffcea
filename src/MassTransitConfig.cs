/*
 * Settings bound from the "MassTransitConfig" section and checked with data annotations at
 * application start.
 */
using System.ComponentModel.DataAnnotations;

namespace zenraLix.MassTransit {
    public record MassTransitConfig {
        public bool UseInMemory { get; init; }

        public bool DisableConsumeValidation { get; init; }

        public bool DisablePublishValidation { get; init; }

        /// <summary>
        /// Because Aws is required, a missing Aws section fails startup validation even when
        /// UseInMemory is true.
        /// </summary>
        [Required]
        public AwsConfig Aws { get; set; }

        /// <summary>
        /// When left null, the endpoint keeps its own value; only the SQS setup applies these two
        /// settings.
        /// </summary>
        public int? PrefetchCount { get; set; }

        public int? ConcurrentMessageLimit { get; set; }

        public record AwsConfig {
            [Required]
            public string Region { get; set; }

            [Required]
            public string AccessKey { get; set; }

            [Required]
            public string SecretKey { get; set; }

            [Required]
            public string Scope { get; set; }

            [Required]
            public string Suffix { get; set; }
        }
    }
}
