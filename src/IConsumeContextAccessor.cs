using MassTransit;

namespace zenraLix.MassTransit {
    /// <summary>
    /// The consume context of the message being handled in the current async flow; null outside a
    /// consumer.
    /// </summary>
    public interface IConsumeContextAccessor {
        ConsumeContext ConsumeContext { get; set; }
    }
}
