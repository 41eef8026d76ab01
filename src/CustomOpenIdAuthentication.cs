/*
 * Adds an OpenID Connect sign-in that can take its authority and client credentials from each
 * challenge. The extension method registers the middleware, and the middleware creates the custom
 * handler. The handler uses "Authority", "ClientId" and an optional "ClientSecret" from the
 * challenge's properties, and uses the base handler's settings when those keys are absent.
 */
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OpenIdConnect;
using Owin;

namespace Syncfusion.Server.IdentityProvider
{
    public static class CustomOpenIdAuthenticationExtensions
    {
        /// <summary>OpenID Connect sign-in whose Authority, ClientId and ClientSecret come from the challenge's properties (Accounts/OpenIdLogin), else from the options.</summary>
        public static IAppBuilder UseCustomOpenIdAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            return app.Use(typeof(CustomOpenIdAuthenticationMiddleware), app, options);
        }
    }

    public class CustomOpenIdAuthenticationMiddleware : OpenIdConnectAuthenticationMiddleware
    {
        public CustomOpenIdAuthenticationMiddleware(OwinMiddleware next, IAppBuilder app, OpenIdConnectAuthenticationOptions options) : base(next, app, options)
        {
        }

        protected override AuthenticationHandler<OpenIdConnectAuthenticationOptions> CreateHandler() => new CustomOpenIdAuthenticationHandler();
    }

    public class CustomOpenIdAuthenticationHandler : OpenIdConnectAuthenticationHandler
    {
        protected override (string Authority, string ClientId, string ClientSecret) ResolveSettings(AuthenticationProperties properties)
        {
            var dictionary = properties?.Dictionary;
            // Both "Authority" and "ClientId" must be present. If either is missing, all three
            // values come from the base, even when the other key is set.
            if (dictionary == null || !dictionary.ContainsKey("Authority") || !dictionary.ContainsKey("ClientId"))
            {
                return base.ResolveSettings(properties);
            }

            // A missing "ClientSecret" gives null, while the other two values still come from the
            // properties.
            return (dictionary["Authority"], dictionary["ClientId"], dictionary.TryGetValue("ClientSecret", out var secret) ? secret : null);
        }
    }
}
