/*
 * Adds the UI request authentication middleware; it reads route values, so it must run after
 * routing.
 */
using Microsoft.AspNetCore.Builder;

namespace Oblatix.CyveTor.Server.Ui
{
    public static class UiConfigurationExtensions
    {
        public static IApplicationBuilder UseUi(this IApplicationBuilder app)
        {
            return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
        }
    }
}
