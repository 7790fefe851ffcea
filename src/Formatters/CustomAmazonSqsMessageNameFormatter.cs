using MassTransit.Transports;

namespace zenraLix.MassTransit.Formatters {
    /// <summary>
    /// Message names for topic names: the default formatter without the namespace, using only
    /// characters Amazon SNS allows, so Fault&lt;OrderSubmitted&gt; gives "Fault--OrderSubmitted--".
    /// </summary>
    public class CustomAmazonSqsMessageNameFormatter : DefaultMessageNameFormatter {
        public CustomAmazonSqsMessageNameFormatter() : base("--", "--", "-", "-", false) {
        }
    }
}
