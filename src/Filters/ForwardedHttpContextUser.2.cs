using System.Security.Claims;
using System.Threading.Tasks;
using MassTransit;
using Microsoft.AspNetCore.Http;

namespace zenraLix.MassTransit.Filters
{
    /// <summary>
    /// Adds the signed-in web user's id to published messages as the "UserId" header.
    /// </summary>
    public class ForwardedHttpContextUser<TMessage>
        : IFilter<PublishContext<TMessage>>
        where TMessage : class
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public ForwardedHttpContextUser(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public void Probe(ProbeContext context)
        {
            context.CreateScope("ForwardedHttpContextUser");
        }

        public async Task Send(PublishContext<TMessage> context, IPipe<PublishContext<TMessage>> next)
        {
            var httpContext = _httpContextAccessor.HttpContext;

            // No header is set outside an HTTP request, for anonymous users, or when the name
            // identifier isn't an integer. For example, "42" sets 42 and "abc" sets nothing.
            if (int.TryParse(httpContext?.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value, out int userId))
            {
                context.Headers.Set("UserId", userId);
            }

            await next.Send(context);
        }
    }
}
