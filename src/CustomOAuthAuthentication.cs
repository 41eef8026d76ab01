/*
 * Runs a passive OWIN OAuth 2 authorization-code sign-in with PKCE. The provider's endpoints and
 * client credentials arrive with each challenge as JSON under "OAuthSettings" in the
 * authentication properties, together with "CodeChallenge" and "CodeVerifier". On a 401 challenge
 * the handler redirects to the provider. Because the properties are protected into the "state"
 * parameter, the callback gets back the same settings and verifier that the challenge used. On the
 * callback path the handler exchanges the code, turns the user info into claims, lets the provider
 * hook adjust them, signs in and redirects.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Owin;
using Syncfusion.Server.Base.DataClasses;

namespace Syncfusion.Server.IdentityProvider
{
    /// <summary>Options of the OAuth 2 sign-in whose provider settings come with each challenge (Accounts/OAuthLogin).</summary>
    public class CustomOAuthAuthenticationOptions : AuthenticationOptions
    {
        /// <summary>
        /// The base constructor sets AuthenticationType to "OAuth2". Passive mode means the handler
        /// acts only when a challenge names that type.
        /// </summary>
        public CustomOAuthAuthenticationOptions() : base("OAuth2")
        {
            Caption = "OAuth2";
            AuthenticationMode = AuthenticationMode.Passive;
            // The handler answers requests on this path only. CallbackUri builds the redirect_uri
            // from the same value.
            CallbackPath = new PathString("/signin-oauth");
            Provider = new CustomOAuthAuthenticationProvider();
        }

        public string ProviderName { get; set; }

        public PathString CallbackPath { get; set; }

        public string SignInAsAuthenticationType { get; set; }

        public ICustomOAuthAuthenticationProvider Provider { get; set; }

        public ISecureDataFormat<AuthenticationProperties> StateDataFormat { get; set; }
    }

    public class CustomOAuthAuthenticationMiddleware : AuthenticationMiddleware<CustomOAuthAuthenticationOptions>
    {
        public CustomOAuthAuthenticationMiddleware(OwinMiddleware next, IAppBuilder app, CustomOAuthAuthenticationOptions options) : base(next, options)
        {
            // When no type is set, the app's default sign-in type is used, so the identity is
            // issued as that type.
            Options.SignInAsAuthenticationType = Options.SignInAsAuthenticationType ?? app.GetDefaultSignInAsAuthenticationType();
            // ProviderName is read here, when the middleware is built, so it must be set before
            // registration for it to take part in the default state format.
            Options.StateDataFormat = Options.StateDataFormat ?? new PropertiesDataFormat("OAuth2." + Options.ProviderName);
        }

        protected override AuthenticationHandler<CustomOAuthAuthenticationOptions> CreateHandler() => new CustomOAuthAuthenticationHandler();
    }

    /// <summary>
    /// Challenge: redirect to the provider's authorize endpoint with PKCE (S256). Callback: exchange the code with the
    /// code verifier, read the user info into claims (one a field), sign in as the app's external type and redirect.
    /// </summary>
    public class CustomOAuthAuthenticationHandler : AuthenticationHandler<CustomOAuthAuthenticationOptions>
    {
        protected override Task ApplyResponseChallengeAsync()
        {
            // The handler redirects only on a 401 response that carries a challenge for this type
            // and mode. Every other response passes through unchanged.
            var challenge = Response.StatusCode == 401 ? Helper.LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode) : null;
            if (challenge != null)
            {
                var properties = challenge.Properties;
                // The properties must hold "OAuthSettings" and "CodeChallenge", because the
                // dictionary indexer throws on a missing key.
                var settings = JsonConvert.DeserializeObject<OAuthAuthSettings>(properties.Dictionary["OAuthSettings"]);
                // The whole properties set is protected into "state", so the callback can restore
                // the settings and the "CodeVerifier" that pairs with this code_challenge.
                Response.Redirect(WebUtilities.AddQueryString(settings.AuthorizationEndpoint, new Dictionary<string, string>
                {
                    { "response_type", "code" },
                    { "client_id", settings.ClientId },
                    { "redirect_uri", CallbackUri() },
                    { "scope", settings.Scopes },
                    { "state", Options.StateDataFormat.Protect(properties) },
                    { "code_challenge", properties.Dictionary["CodeChallenge"] },
                    { "code_challenge_method", "S256" }
                }));
            }

            return Task.FromResult(0);
        }

        public override async Task<bool> InvokeAsync()
        {
            // Returning false lets the rest of the pipeline handle any request that is not the
            // callback.
            if (Request.Path != Options.CallbackPath)
            {
                return false;
            }

            // This gives null when the state does not unprotect or the code is missing, and then
            // the request ends with a 400.
            var ticket = await AuthenticateAsync();
            if (ticket == null)
            {
                Response.StatusCode = 400;
                Response.Write("The OAuth 2 sign-in could not be completed.");
                return true;
            }

            // The provider hook runs before SignIn, so it can still change the ticket that is
            // signed in.
            await Options.Provider.ReturnEndpoint(new CustomOAuthReturnEndpointContext(Context, ticket));
            Context.Authentication.SignIn(ticket.Properties, ticket.Identity);
            // Redirects to the RedirectUri that the challenge put into the properties.
            Response.Redirect(ticket.Properties.RedirectUri);
            return true;
        }

        protected override async Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            // Unprotect gives null for a missing or tampered state, and that ends authentication
            // before any call goes to the provider.
            var properties = Options.StateDataFormat.Unprotect(Request.Query["state"]);
            if (properties == null || string.IsNullOrEmpty(Request.Query["code"]))
            {
                return null;
            }

            var settings = JsonConvert.DeserializeObject<OAuthAuthSettings>(properties.Dictionary["OAuthSettings"]);
            using (var client = new WebClient())
            {
                // The code exchange sends the stored code_verifier, which the provider checks
                // against the code_challenge from the redirect. The redirect_uri must equal the
                // one sent at the challenge. WebClient throws on an error status, so a failed
                // exchange ends in an exception, not a null ticket.
                var tokenResponse = JObject.Parse(Encoding.UTF8.GetString(client.UploadValues(settings.TokenEndpoint, new NameValueCollection
                {
                    { "grant_type", "authorization_code" },
                    { "code", Request.Query["code"] },
                    { "redirect_uri", CallbackUri() },
                    { "client_id", settings.ClientId },
                    { "client_secret", settings.ClientSecret },
                    { "code_verifier", properties.Dictionary["CodeVerifier"] }
                })));
                // Without an access_token the value is null, and the user-info call goes out with
                // the bare prefix "Bearer ".
                var accessToken = (string)tokenResponse["access_token"];
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
                var user = JObject.Parse(client.DownloadString(settings.UserInfoEndpoint));
                var identity = new ClaimsIdentity(Options.SignInAsAuthenticationType);
                foreach (var field in user.Properties())
                {
                    // Only scalar fields become claims, issued under ProviderName. For example,
                    // {"id":42,"email":"a@b","roles":[...],"address":{...},"phone":null} gives the
                    // claims id="42" and email="a@b".
                    if (field.Value.Type != JTokenType.Object && field.Value.Type != JTokenType.Array && field.Value.Type != JTokenType.Null)
                    {
                        identity.AddClaim(new Claim(field.Name, field.Value.ToString(), ClaimValueTypes.String, Options.ProviderName));
                    }
                }

                await Options.Provider.Authenticated(new CustomOAuthAuthenticatedContext(Context, user, accessToken, identity));
                return new AuthenticationTicket(identity, properties);
            }
        }

        /// <summary>
        /// Built from the current request's scheme, host and path base, so the challenge and the
        /// callback produce the same value as long as both run on the same host.
        /// </summary>
        private string CallbackUri() => Request.Scheme + "://" + Request.Host + Request.PathBase + Options.CallbackPath;
    }

    /// <summary>
    /// Passed to the provider's Authenticated hook: the raw user-info JSON, the access token and
    /// the identity being built, which the hook may change.
    /// </summary>
    public class CustomOAuthAuthenticatedContext
    {
        public CustomOAuthAuthenticatedContext(IOwinContext context, JObject user, string accessToken, ClaimsIdentity identity)
        {
            OwinContext = context;
            User = user;
            AccessToken = accessToken;
            Identity = identity;
        }

        public IOwinContext OwinContext { get; }

        public JObject User { get; }

        public string AccessToken { get; }

        public ClaimsIdentity Identity { get; }
    }

    /// <summary>
    /// Passed to the provider's ReturnEndpoint hook just before sign-in.
    /// </summary>
    public class CustomOAuthReturnEndpointContext
    {
        public CustomOAuthReturnEndpointContext(IOwinContext context, AuthenticationTicket ticket)
        {
            OwinContext = context;
            Ticket = ticket;
        }

        public IOwinContext OwinContext { get; }

        public AuthenticationTicket Ticket { get; }
    }

    /// <summary>The provider the program creates: it keeps the subject of the user info as the "sub" claim.</summary>
    public class CustomOAuthAuthenticationProvider : ICustomOAuthAuthenticationProvider
    {
        public Task Authenticated(CustomOAuthAuthenticatedContext context)
        {
            // An existing "sub" claim is kept. Otherwise the user-info "id" is copied into it, so
            // {"id":42} also gives sub="42", next to the "id" claim.
            if (context.Identity.FindFirst("sub") == null && context.User["id"] != null)
            {
                context.Identity.AddClaim(new Claim("sub", context.User["id"].ToString()));
            }

            return Task.FromResult(0);
        }

        /// <summary>
        /// Does nothing; the ticket is signed in as built.
        /// </summary>
        public Task ReturnEndpoint(CustomOAuthReturnEndpointContext context) => Task.FromResult(0);
    }
}
