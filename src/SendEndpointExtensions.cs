/*
 * Sends a message to the address mapped for its type through EndpointConvention, and lets a
 * per-send callback adjust the SendContext before it goes out.
 */
using System.Threading;
using System.Threading.Tasks;
using MassTransit;

namespace zenraLix.MassTransit {
    public static class SendEndpointExtensions {
        public static async Task<ISendEndpoint> GetSendEndpoint<T>(this ISendEndpointProvider provider, T message, CancellationToken cancellationToken = default)
            where T : class {
            // Without a convention mapped for T, this throws ArgumentException rather than
            // returning an endpoint. The message argument only drives type inference.
            if (!EndpointConvention.TryGetDestinationAddress<T>(out var destinationAddress))
                throw new System.ArgumentException("A convention for the message type " + TypeCache<T>.ShortName + " was not found");

            return await provider.GetSendEndpoint(destinationAddress).ConfigureAwait(false);
        }

        public static async Task Send<T>(this ISendEndpointProvider provider, T message, System.Action<SendContext<T>> callback, CancellationToken cancellationToken = default)
            where T : class {
            ISendEndpoint sendEndpoint = await GetSendEndpoint(provider, message, cancellationToken);

            await sendEndpoint.Send(message, callback, cancellationToken);
        }
    }
}
