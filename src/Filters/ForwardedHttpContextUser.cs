/*
 * A publish filter that copies the name-identifier claim of the current HTTP request's user into a
 * "userId" header on each published message, then passes the message on.
 */
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using MassTransit;
using Microsoft.AspNetCore.Http;

namespace zenraLix.MassTransit.Filters {
    public class ForwardedHttpContextUser<T> : IFilter<PublishContext<T>> where T : class {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public ForwardedHttpContextUser(IHttpContextAccessor httpContextAccessor) {
            _httpContextAccessor = httpContextAccessor;
        }

        public Task Send(PublishContext<T> context, IPipe<PublishContext<T>> next) {

            // Every step is null-conditional. Outside an HTTP request, or without such a claim,
            // userId stays null and no header is set. The first matching claim wins.
            var userId = _httpContextAccessor?.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier)?.Value;

            if (userId != null) {
                context.Headers.Set("userId", userId);
            }

            return next.Send(context);
        }

        public void Probe(ProbeContext context) {
            context.CreateFilterScope(nameof(ForwardedHttpContextUser<T>));
        }
    }
}
