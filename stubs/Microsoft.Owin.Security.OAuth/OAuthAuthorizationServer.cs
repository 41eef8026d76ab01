// Stand-in for the Microsoft.Owin.Security.OAuth package (not served here): only what this project calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions : AuthenticationOptions
    {
        public OAuthAuthorizationServerOptions() : base("Bearer")
        {
            AuthorizationCodeExpireTimeSpan = TimeSpan.FromMinutes(5);
            AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(20);
            Provider = new OAuthAuthorizationServerProvider();
        }

        public PathString AuthorizeEndpointPath { get; set; }

        public PathString TokenEndpointPath { get; set; }

        public bool ApplicationCanDisplayErrors { get; set; }

        public bool AllowInsecureHttp { get; set; }

        public TimeSpan AuthorizationCodeExpireTimeSpan { get; set; }

        public TimeSpan AccessTokenExpireTimeSpan { get; set; }

        public OAuthAuthorizationServerProvider Provider { get; set; }

        public ISecureDataFormat<AuthenticationTicket> AuthorizationCodeFormat { get; set; }

        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }

        public ISecureDataFormat<AuthenticationTicket> RefreshTokenFormat { get; set; }

        public AuthenticationTokenProvider AuthorizationCodeProvider { get; set; }

        public AuthenticationTokenProvider RefreshTokenProvider { get; set; }
    }

    /// <summary>
    /// Only the two client-validation callbacks exist here. Katana's provider also has
    /// endpoint-matching, authorize-request, grant and token-endpoint events, and no step of that
    /// kind runs in this stub.
    /// </summary>
    public class OAuthAuthorizationServerProvider
    {
        public OAuthAuthorizationServerProvider()
        {
            OnValidateClientRedirectUri = context => Task.FromResult(0);
            OnValidateClientAuthentication = context => Task.FromResult(0);
        }

        public Func<OAuthValidateClientRedirectUriContext, Task> OnValidateClientRedirectUri { get; set; }

        public Func<OAuthValidateClientAuthenticationContext, Task> OnValidateClientAuthentication { get; set; }
    }

    public abstract class OAuthValidatingContext
    {
        protected OAuthValidatingContext(IOwinContext context)
        {
            OwinContext = context;
        }

        public IOwinContext OwinContext { get; }

        public bool IsValidated { get; private set; }

        public bool HasError { get; private set; }

        public string Error { get; private set; }

        public string ErrorDescription { get; private set; }

        public virtual bool Validated()
        {
            IsValidated = true;
            HasError = false;
            return true;
        }

        public void Rejected()
        {
            IsValidated = false;
            HasError = false;
        }

        public void SetError(string error) => SetError(error, null);

        public void SetError(string error, string errorDescription)
        {
            Error = error;
            ErrorDescription = errorDescription;
            Rejected();
            HasError = true;
        }
    }

    public class OAuthValidateClientRedirectUriContext : OAuthValidatingContext
    {
        public OAuthValidateClientRedirectUriContext(IOwinContext context, string clientId, string redirectUri) : base(context)
        {
            ClientId = clientId;
            RedirectUri = redirectUri;
        }

        public string ClientId { get; }

        public string RedirectUri { get; }

        public override bool Validated() => !string.IsNullOrEmpty(RedirectUri) && base.Validated();
    }

    public class OAuthValidateClientAuthenticationContext : OAuthValidatingContext
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, NameValueCollection parameters) : base(context)
        {
            Parameters = parameters;
        }

        public NameValueCollection Parameters { get; }

        // Set by TryGetBasicCredentials / TryGetFormCredentials when they find credentials.
        public string ClientId { get; private set; }

        public bool TryGetBasicCredentials(out string clientId, out string clientSecret)
        {
            string header = OwinContext.Request.Headers["Authorization"];
            string text = header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) ? DecodeBase64(header.Substring(6).Trim()) : string.Empty;
            int colon = text.IndexOf(':');
            clientId = colon > 0 ? text.Substring(0, colon) : null;
            clientSecret = colon > 0 ? text.Substring(colon + 1) : null;
            ClientId = clientId ?? ClientId;
            return clientId != null;
        }

        public bool TryGetFormCredentials(out string clientId, out string clientSecret)
        {
            clientId = Parameters["client_id"];
            clientSecret = string.IsNullOrEmpty(clientId) ? null : Parameters["client_secret"];
            clientId = string.IsNullOrEmpty(clientId) ? null : clientId;
            ClientId = clientId ?? ClientId;
            return clientId != null;
        }

        private static string DecodeBase64(string text)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(text));
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }
    }

    public class OAuthAuthorizationServerMiddleware : AuthenticationMiddleware<OAuthAuthorizationServerOptions>
    {
        public OAuthAuthorizationServerMiddleware(OwinMiddleware next, OAuthAuthorizationServerOptions options) : base(next, options)
        {
            Options.AuthorizationCodeFormat = Options.AuthorizationCodeFormat ?? new TicketDataFormat("OAuth.AuthorizationCode");
            Options.AccessTokenFormat = Options.AccessTokenFormat ?? new TicketDataFormat("OAuth.AccessToken");
            Options.RefreshTokenFormat = Options.RefreshTokenFormat ?? new TicketDataFormat("OAuth.RefreshToken");
            Options.AuthorizationCodeProvider = Options.AuthorizationCodeProvider ?? new AuthenticationTokenProvider();
            Options.RefreshTokenProvider = Options.RefreshTokenProvider ?? new AuthenticationTokenProvider();
        }

        protected override AuthenticationHandler<OAuthAuthorizationServerOptions> CreateHandler() => new OAuthAuthorizationServerHandler();
    }

    // Authorize endpoint: validates the client and its redirect URI, then lets the application sign the user in;
    // a sign-in of this type (Bearer) during that request becomes a redirect with a code. Token endpoint: codes and
    // refresh tokens for access tokens.
    internal class OAuthAuthorizationServerHandler : AuthenticationHandler<OAuthAuthorizationServerOptions>
    {
        private OAuthValidateClientRedirectUriContext _client;
        private string _state;

        protected override Task<AuthenticationTicket> AuthenticateCoreAsync() => Task.FromResult<AuthenticationTicket>(null);

        public override async Task<bool> InvokeAsync()
        {
            if (!Options.AllowInsecureHttp && !Request.IsSecure)
            {
                return false;
            }
            if (Options.AuthorizeEndpointPath.HasValue && Options.AuthorizeEndpointPath == Request.Path)
            {
                return await InvokeAuthorizeEndpointAsync();
            }
            if (Options.TokenEndpointPath.HasValue && Options.TokenEndpointPath == Request.Path)
            {
                await InvokeTokenEndpointAsync();
                return true;
            }
            return false;
        }

        private async Task<bool> InvokeAuthorizeEndpointAsync()
        {
            NameValueCollection query = Request.Query;
            var client = new OAuthValidateClientRedirectUriContext(Context, query["client_id"], query["redirect_uri"]);
            if (client.RedirectUri != null && (!Uri.TryCreate(client.RedirectUri, UriKind.Absolute, out Uri uri) || !string.IsNullOrEmpty(uri.Fragment)))
            {
                client.SetError("invalid_request");
            }
            else
            {
                await Options.Provider.OnValidateClientRedirectUri(client);
            }
            if (!client.IsValidated)
            {
                return SendErrorPage(client.Error ?? "invalid_client", client.ErrorDescription);
            }
            string responseType = query["response_type"];
            // Only response_type=code is served: token, the implicit grant that Katana also
            // supports, is redirected back with unsupported_response_type.
            if (responseType != "code")
            {
                string error = string.IsNullOrEmpty(responseType) ? "invalid_request" : "unsupported_response_type";
                Response.Redirect(WebUtilities.AddQueryString(client.RedirectUri, new Dictionary<string, string> { { "error", error }, { "state", query["state"] } }));
                return true;
            }
            _client = client;
            _state = query["state"];
            return false;
        }

        private bool SendErrorPage(string error, string errorDescription)
        {
            Response.StatusCode = 400;
            if (Options.ApplicationCanDisplayErrors)
            {
                Context.Set("oauth.Error", error);
                Context.Set("oauth.ErrorDescription", errorDescription);
                return false;
            }
            Response.ContentType = "text/plain; charset=utf-8";
            Response.Write("error: " + error + "\r\nerror_description: " + errorDescription);
            return true;
        }

        protected override Task ApplyResponseGrantAsync()
        {
            AuthenticationResponseGrant signIn = _client == null || Response.StatusCode != 200 ? null : Helper.LookupSignIn(Options.AuthenticationType);
            if (signIn == null)
            {
                return Task.FromResult(0);
            }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            var properties = new AuthenticationProperties(new Dictionary<string, string>(signIn.Properties.Dictionary)) { IssuedUtc = now, ExpiresUtc = now.Add(Options.AuthorizationCodeExpireTimeSpan) };
            properties.Dictionary["client_id"] = _client.ClientId;
            properties.Dictionary["redirect_uri"] = _client.RedirectUri;
            var create = new AuthenticationTokenCreateContext(Context, Options.AuthorizationCodeFormat, new AuthenticationTicket(signIn.Identity, properties));
            Options.AuthorizationCodeProvider.Create(create);
            string key = string.IsNullOrEmpty(create.Token) ? "error" : "code";
            Response.Redirect(WebUtilities.AddQueryString(_client.RedirectUri, new Dictionary<string, string> { { key, string.IsNullOrEmpty(create.Token) ? "unsupported_response_type" : create.Token }, { "state", _state } }));
            return Task.FromResult(0);
        }

        private async Task InvokeTokenEndpointAsync()
        {
            NameValueCollection form = await Request.ReadFormAsync();
            var client = new OAuthValidateClientAuthenticationContext(Context, form);
            await Options.Provider.OnValidateClientAuthentication(client);
            if (!client.IsValidated)
            {
                WriteError(client.Error ?? "invalid_client", client.ErrorDescription);
                return;
            }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            string grantType = form["grant_type"];
            AuthenticationTokenReceiveContext receive;
            // Only the authorization_code and refresh_token grants are handled. Password,
            // client_credentials and custom grants, which Katana passes to provider events, get
            // unsupported_grant_type here.
            if (grantType == "authorization_code")
            {
                receive = new AuthenticationTokenReceiveContext(Context, Options.AuthorizationCodeFormat, form["code"]);
                Options.AuthorizationCodeProvider.Receive(receive);
            }
            else if (grantType == "refresh_token")
            {
                receive = new AuthenticationTokenReceiveContext(Context, Options.RefreshTokenFormat, form["refresh_token"]);
                Options.RefreshTokenProvider.Receive(receive);
            }
            else
            {
                WriteError("unsupported_grant_type", null);
                return;
            }
            AuthenticationTicket ticket = receive.Ticket;
            IDictionary<string, string> values = ticket?.Properties.Dictionary;
            if (ticket == null || ticket.Properties.ExpiresUtc < now || !values.TryGetValue("client_id", out string clientId) || clientId != client.ClientId
                || (grantType == "authorization_code" && (!values.TryGetValue("redirect_uri", out string redirectUri) || redirectUri != form["redirect_uri"])))
            {
                WriteError("invalid_grant", null);
                return;
            }
            values.Remove("redirect_uri");
            ticket.Properties.IssuedUtc = now;
            ticket.Properties.ExpiresUtc = now.Add(Options.AccessTokenExpireTimeSpan);
            var json = new JObject
            {
                ["access_token"] = Options.AccessTokenFormat.Protect(ticket),
                ["token_type"] = "bearer",
                ["expires_in"] = (long)Options.AccessTokenExpireTimeSpan.TotalSeconds
            };
            var refresh = new AuthenticationTokenCreateContext(Context, Options.RefreshTokenFormat, ticket);
            Options.RefreshTokenProvider.Create(refresh);
            if (!string.IsNullOrEmpty(refresh.Token))
            {
                json["refresh_token"] = refresh.Token;
            }
            WriteJson(200, json);
        }

        private void WriteError(string error, string errorDescription)
        {
            var json = new JObject { ["error"] = error };
            if (errorDescription != null)
            {
                json["error_description"] = errorDescription;
            }
            WriteJson(400, json);
        }

        private void WriteJson(int statusCode, JObject json)
        {
            Response.StatusCode = statusCode;
            Response.ContentType = "application/json;charset=UTF-8";
            Response.AppendHeader("Cache-Control", "no-cache");
            Response.AppendHeader("Pragma", "no-cache");
            Response.Write(json.ToString(Formatting.None));
        }
    }
}

namespace Owin
{
    public static class OAuthAuthorizationServerExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            return app.Use(typeof(OAuthAuthorizationServerMiddleware), options);
        }
    }
}
