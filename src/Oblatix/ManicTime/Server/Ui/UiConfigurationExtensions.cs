/*
 * Adds a middleware that authenticates callers of requests routed to the Post action of the
 * UiRequests controller, using the default authorization policy, before the rest of the pipeline
 * runs. UseUi registers the middleware. Invoke reads the route data, GetUiRequestName extracts the
 * request name, and AuthenticateUiRequestAsync resolves the request type through RequestTypeCache
 * and checks its UiRequestAttribute. Route values exist only after routing has run, so UseUi must
 * come after routing; otherwise no name is found and this step is skipped.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class UiConfigurationExtensions
    {
        public static IApplicationBuilder UseUi(this IApplicationBuilder app)
        {
            return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
        }
    }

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
            if (requestName is not null)
            {
                await AuthenticateUiRequestAsync(context, requestName);
            }

            // The next delegate runs for every request, whether or not authentication was
            // attempted.
            await _next.Invoke(context);
        }

        private static string? GetUiRequestName(RouteData routeData)
        {
            // Controller and action are compared with ordinal, case-sensitive string equality, so
            // a value such as "uirequests" does not match.
            if (routeData.Values["controller"] is string controller && controller == "UiRequests" && routeData.Values["action"] is string action && action == "Post")
            {
                if (routeData.Values["requestName"] is string requestName)
                {
                    return requestName;
                }
            }

            return null;
        }

        private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
        {
            var requestType = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);
            // Passing false means only an attribute declared directly on the request type counts.
            // An unknown name yields a null type, and the null-conditional turns that into a null
            // attribute.
            var uiRequestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);
            // Request types without the attribute, or marked with Access None, continue down the
            // pipeline without this authentication step.
            if (uiRequestAttribute == null || uiRequestAttribute.Access == UiRequestAccess.None)
            {
                return;
            }

            var defaultPolicyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
                
            var defaultPolicy = await defaultPolicyProvider.GetDefaultPolicyAsync();
                
            var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
                
            // The authenticate result is not inspected. The call matters only for its effect on
            // the context's user, and this middleware neither authorizes nor challenges.
            await policyEvaluator.AuthenticateAsync(defaultPolicy, context);
        }
    }
}
