/*
 * Adds the custom OAuth middleware to an OWIN pipeline. The first overload rejects a null builder
 * or null options, then registers CustomOAuthAuthenticationMiddleware with the builder and options
 * as its constructor arguments. The second overload builds options from a provider name alone and
 * delegates to the first. Both return the same builder, so calls can be chained.
 */
using System;
using Owin;
namespace Syncfusion.Server.IdentityProvider
{
    public static class CustomOAuthAuthenticationExtensions
    {
        public static IAppBuilder UseCustomOAuthAuthentication(this IAppBuilder app, CustomOAuthAuthenticationOptions options)
        {
            if (app == null)
            {
                throw new ArgumentNullException("app");
            }

            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            app.Use<CustomOAuthAuthenticationMiddleware>(app, options);

            return app;
        }

        public static IAppBuilder UseCustomOAuthAuthentication(this IAppBuilder app, string providerName)
        {
            return app.UseCustomOAuthAuthentication(new CustomOAuthAuthenticationOptions() { ProviderName = providerName });
        }
    }
}
