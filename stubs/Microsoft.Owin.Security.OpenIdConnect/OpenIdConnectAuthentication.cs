// Stand-in for the Microsoft.Owin.Security.OpenIdConnect package (not served here): only what this project calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;
using Newtonsoft.Json.Linq;
using Owin;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationMiddleware : AuthenticationMiddleware<OpenIdConnectAuthenticationOptions>
    {
        public OpenIdConnectAuthenticationMiddleware(OwinMiddleware next, IAppBuilder app, OpenIdConnectAuthenticationOptions options) : base(next, options)
        {
            Options.SignInAsAuthenticationType = Options.SignInAsAuthenticationType ?? app.GetDefaultSignInAsAuthenticationType();
            Options.StateDataFormat = Options.StateDataFormat ?? new PropertiesDataFormat("OpenIdConnect." + Options.AuthenticationType);
            if (!Options.CallbackPath.HasValue && !string.IsNullOrEmpty(Options.RedirectUri))
            {
                Options.CallbackPath = new PathString(new Uri(Options.RedirectUri).AbsolutePath);
            }
        }

        protected override AuthenticationHandler<OpenIdConnectAuthenticationOptions> CreateHandler() => new OpenIdConnectAuthenticationHandler();
    }

    // Challenge: redirect to the provider's authorization endpoint (response_mode=form_post, the properties in state).
    // Callback: validate the posted id_token, sign its claims in as SignInAsAuthenticationType, redirect to the properties' RedirectUri.
    // Sign-out: redirect to the provider's end_session_endpoint when it has one.
    public class OpenIdConnectAuthenticationHandler : AuthenticationHandler<OpenIdConnectAuthenticationOptions>
    {
        private const string StatePrefix = "OpenIdConnect.AuthenticationProperties=", NonceKey = "OpenIdConnect.Nonce";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly ConcurrentDictionary<string, ProviderMetadata> MetadataCache = new ConcurrentDictionary<string, ProviderMetadata>(StringComparer.OrdinalIgnoreCase);
        private string _error;

        // The provider settings for one challenge, callback or sign-out: a subclass may take them from the
        // properties (the challenge's properties are given back with the callback's state).
        protected virtual (string Authority, string ClientId, string ClientSecret) ResolveSettings(AuthenticationProperties properties)
        {
            return (Options.Authority, Options.ClientId, Options.ClientSecret);
        }

        protected override async Task ApplyResponseChallengeAsync()
        {
            AuthenticationResponseChallenge challenge = Response.StatusCode == 401 ? Helper.LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode) : null;
            if (challenge == null)
            {
                return;
            }
            AuthenticationProperties properties = challenge.Properties;
            properties.RedirectUri = properties.RedirectUri ?? Request.Uri.AbsoluteUri;
            var settings = ResolveSettings(properties);
            ProviderMetadata metadata = await GetMetadataAsync(settings.Authority);
            var message = new OpenIdConnectMessage
            {
                IssuerAddress = metadata.AuthorizationEndpoint,
                ClientId = settings.ClientId,
                RedirectUri = Options.RedirectUri,
                ResponseType = Options.ResponseType,
                ResponseMode = "form_post",
                Scope = Options.Scope,
                Nonce = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N")
            };
            await Options.Notifications.RedirectToIdentityProvider(new RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(Context) { ProtocolMessage = message });
            // The nonce travels inside the protected state and is checked against the id_token's
            // nonce on the callback. Katana instead keeps it in a separate nonce cookie.
            properties.Dictionary[NonceKey] = message.Nonce;
            message.State = StatePrefix + Options.StateDataFormat.Protect(properties);
            Response.Redirect(message.CreateAuthenticationRequestUrl());
        }

        public override async Task<bool> InvokeAsync()
        {
            AuthenticationTicket ticket = await AuthenticateAsync();
            if (ticket != null)
            {
                Context.Authentication.SignIn(ticket.Properties, ticket.Identity);
                Response.Redirect(ticket.Properties.RedirectUri ?? Request.PathBase.Value + "/");
                return true;
            }
            if (_error == null)
            {
                return false;
            }
            // A failed callback is answered here with a 400 and the error text. Katana instead
            // raises its AuthenticationFailed notification and rethrows the exception unless that
            // notification handles it.
            Response.StatusCode = 400;
            Response.ContentType = "text/plain; charset=utf-8";
            Response.Write("OpenID Connect sign-in failed: " + _error);
            return true;
        }

        // A ticket only for a form post to the callback path that carries this middleware's state.
        protected override async Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            if ((Options.CallbackPath.HasValue && Options.CallbackPath != Request.PathBase + Request.Path) || Request.Method != "POST"
                || !(Request.ContentType ?? string.Empty).StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            NameValueCollection form = await Request.ReadFormAsync();
            string state = form["state"];
            AuthenticationProperties properties = state != null && state.StartsWith(StatePrefix, StringComparison.Ordinal) ? Options.StateDataFormat.Unprotect(state.Substring(StatePrefix.Length)) : null;
            if (properties == null)
            {
                return null;
            }
            try
            {
                if (!string.IsNullOrEmpty(form["error"]))
                {
                    throw new InvalidOperationException(form["error"] + " " + form["error_description"]);
                }
                if (string.IsNullOrEmpty(form["id_token"]))
                {
                    throw new InvalidOperationException("The response has no id_token.");
                }
                var settings = ResolveSettings(properties);
                ProviderMetadata metadata = await GetMetadataAsync(settings.Authority);
                var keys = new List<SecurityKey>(metadata.SigningKeys);
                if (!string.IsNullOrEmpty(settings.ClientSecret))
                {
                    keys.Add(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(settings.ClientSecret)));
                }
                // Only ValidateIssuer is read from the options' TokenValidationParameters. Katana
                // starts from a copy of the whole object, so its other settings would apply there.
                var parameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    ValidAudience = settings.ClientId,
                    ValidIssuer = metadata.Issuer,
                    ValidateIssuer = Options.TokenValidationParameters?.ValidateIssuer ?? true,
                    IssuerSigningKeys = keys
                };
                ClaimsPrincipal principal = new JwtSecurityTokenHandler().ValidateToken(form["id_token"], parameters, out SecurityToken token);
                properties.Dictionary.TryGetValue(NonceKey, out string nonce);
                if (((JwtSecurityToken)token).Payload.Nonce != nonce)
                {
                    throw new InvalidOperationException("The id_token's nonce does not match the request.");
                }
                properties.Dictionary.Remove(NonceKey);
                return new AuthenticationTicket(new ClaimsIdentity(principal.Claims, Options.SignInAsAuthenticationType), properties);
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                return null;
            }
        }

        protected override async Task ApplyResponseGrantAsync()
        {
            AuthenticationResponseRevoke signOut = Helper.LookupSignOut(Options.AuthenticationType, Options.AuthenticationMode);
            if (signOut == null)
            {
                return;
            }
            ProviderMetadata metadata = await GetMetadataAsync(ResolveSettings(signOut.Properties).Authority);
            if (!string.IsNullOrEmpty(metadata.EndSessionEndpoint))
            {
                Response.Redirect(new OpenIdConnectMessage { IssuerAddress = metadata.EndSessionEndpoint, PostLogoutRedirectUri = signOut.Properties.RedirectUri }.CreateLogoutRequestUrl());
            }
        }

        // Authority + "/.well-known/openid-configuration" and its jwks_uri, read once per authority.
        private static async Task<ProviderMetadata> GetMetadataAsync(string authority)
        {
            authority = authority.TrimEnd('/');
            // Metadata and keys stay cached per authority for the life of the process, whereas
            // Katana's configuration manager refreshes them from time to time. A failed fetch
            // throws and stores nothing, so the next call tries again.
            if (MetadataCache.TryGetValue(authority, out ProviderMetadata cached))
            {
                return cached;
            }
            JObject document = JObject.Parse(await Http.GetStringAsync(authority + "/.well-known/openid-configuration").ConfigureAwait(false));
            var metadata = new ProviderMetadata
            {
                Issuer = (string)document["issuer"],
                AuthorizationEndpoint = (string)document["authorization_endpoint"],
                EndSessionEndpoint = (string)document["end_session_endpoint"],
                SigningKeys = new List<SecurityKey>()
            };
            string jwksUri = (string)document["jwks_uri"];
            if (!string.IsNullOrEmpty(jwksUri))
            {
                metadata.SigningKeys = new JsonWebKeySet(await Http.GetStringAsync(jwksUri).ConfigureAwait(false)).GetSigningKeys();
            }
            return MetadataCache[authority] = metadata;
        }

        private class ProviderMetadata
        {
            public string Issuer { get; set; }

            public string AuthorizationEndpoint { get; set; }

            public string EndSessionEndpoint { get; set; }

            public IList<SecurityKey> SigningKeys { get; set; }
        }
    }
}

namespace Owin
{
    public static class OpenIdConnectAuthenticationExtensions
    {
        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            return app.Use(typeof(OpenIdConnectAuthenticationMiddleware), app, options);
        }
    }
}
