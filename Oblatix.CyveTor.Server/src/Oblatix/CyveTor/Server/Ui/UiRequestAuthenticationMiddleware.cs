/*
 * Middleware that, for requests routed to the Post action of the UiRequests controller, looks up
 * the named request type and, when its UiRequestAttribute demands any access, authenticates the
 * caller with the default authorization policy. It never ends the request itself: whatever
 * authentication yields, the next delegate is always invoked, and the access checks happen later
 * in the controller.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Ui
{
    public class UiRequestAuthenticationMiddleware
    {
        private readonly RequestDelegate _next;

        public UiRequestAuthenticationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            var requestName = GetUiRequestName(context.GetRouteData());
            if (requestName != null)
            {
                await AuthenticateUiRequestAsync(context, requestName);
            }

            await _next.Invoke(context);
        }

        /// <summary>
        /// Returns the route's requestName value only when both the controller and the action
        /// match; otherwise it returns null, which makes Invoke skip authentication.
        /// </summary>
        private static string GetUiRequestName(RouteData routeData)
        {
            if (routeData.Values["controller"] as string == "UiRequests" && routeData.Values["action"] as string == "Post")
            {
                var requestName = routeData.Values["requestName"] as string;
                if (requestName != null)
                {
                    return requestName;
                }
            }

            return null;
        }

        private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
        {
            var requestTypeCache = context.RequestServices.GetRequiredService<RequestTypeCache>();
            var requestType = requestTypeCache.GetType(requestName);
            var requestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>();
            if (requestAttribute == null || requestAttribute.Access == UiRequestAccess.None)
                return;

            var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
            var defaultPolicy = await policyProvider.GetDefaultPolicyAsync();
            var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
            // The result is discarded; the call is made only for what authentication does to the
            // context.
            _ = await policyEvaluator.AuthenticateAsync(defaultPolicy, context);
        }
    }
}
