// Stand-in for the Microsoft.Owin.Security.OpenIdConnect package with Microsoft.Owin.Security.Notifications,
// Microsoft.IdentityModel.Protocol.Extensions (OpenIdConnectMessage) and System.IdentityModel.Tokens.Jwt 4
// (TokenValidationParameters), none served here: only what this project calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.Owin;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security.Notifications;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationOptions : AuthenticationOptions
    {
        public OpenIdConnectAuthenticationOptions() : base("OpenIdConnect")
        {
            Caption = "OpenIdConnect";
            ResponseType = "code id_token";
            Scope = "openid profile";
            TokenValidationParameters = new System.IdentityModel.Tokens.TokenValidationParameters();
            Notifications = new OpenIdConnectAuthenticationNotifications();
        }

        public string Authority { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        // Also gives CallbackPath when that is not set; without either, any form post carrying this middleware's state is its callback.
        public string RedirectUri { get; set; }

        public PathString CallbackPath { get; set; }

        public string ResponseType { get; set; }

        public string Scope { get; set; }

        // Default: the app's DefaultSignInAsAuthenticationType property.
        public string SignInAsAuthenticationType { get; set; }

        public System.IdentityModel.Tokens.TokenValidationParameters TokenValidationParameters { get; set; }

        public OpenIdConnectAuthenticationNotifications Notifications { get; set; }

        public ISecureDataFormat<AuthenticationProperties> StateDataFormat { get; set; }
    }

    public class OpenIdConnectAuthenticationNotifications
    {
        public OpenIdConnectAuthenticationNotifications()
        {
            RedirectToIdentityProvider = notification => Task.FromResult(0);
        }

        public Func<RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> RedirectToIdentityProvider { get; set; }
    }
}

namespace Microsoft.Owin.Security.Notifications
{
    public class RedirectToIdentityProviderNotification<TMessage, TOptions>
    {
        public RedirectToIdentityProviderNotification(IOwinContext context)
        {
            OwinContext = context;
        }

        public IOwinContext OwinContext { get; }

        public IOwinRequest Request => OwinContext.Request;

        public TMessage ProtocolMessage { get; set; }
    }
}

namespace Microsoft.IdentityModel.Protocols
{
    public class OpenIdConnectMessage
    {
        public IDictionary<string, string> Parameters { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        // The provider endpoint the request URL is built on.
        public string IssuerAddress { get; set; }

        public string ClientId { get => Get("client_id"); set => Parameters["client_id"] = value; }

        public string RedirectUri { get => Get("redirect_uri"); set => Parameters["redirect_uri"] = value; }

        public string ResponseType { get => Get("response_type"); set => Parameters["response_type"] = value; }

        public string ResponseMode { get => Get("response_mode"); set => Parameters["response_mode"] = value; }

        public string Scope { get => Get("scope"); set => Parameters["scope"] = value; }

        public string Nonce { get => Get("nonce"); set => Parameters["nonce"] = value; }

        public string State { get => Get("state"); set => Parameters["state"] = value; }

        public string LoginHint { get => Get("login_hint"); set => Parameters["login_hint"] = value; }

        public string PostLogoutRedirectUri { get => Get("post_logout_redirect_uri"); set => Parameters["post_logout_redirect_uri"] = value; }

        public string CreateAuthenticationRequestUrl() => WebUtilities.AddQueryString(IssuerAddress, Parameters);

        public string CreateLogoutRequestUrl() => WebUtilities.AddQueryString(IssuerAddress, Parameters);

        private string Get(string name) => Parameters.TryGetValue(name, out string value) ? value : null;
    }
}

namespace Microsoft.IdentityModel.Protocol.Extensions
{
    // The namespace only has to exist for a using directive.
    internal static class NamespaceMarker
    {
    }
}

namespace System.IdentityModel.Tokens
{
    public class TokenValidationParameters
    {
        /// <summary>
        /// Only ValidateIssuer exists here, and it defaults to true as in the library. The real
        /// class carries many more validation settings, and none of them can be set in this stub.
        /// </summary>
        public bool ValidateIssuer { get; set; } = true;
    }
}
