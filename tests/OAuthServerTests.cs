/*
 * Exercises the site's OAuth 2 authorization-code flow end to end. A test signs in through the
 * redirect that authorize issues, takes the code from the callback redirect and exchanges it at
 * /oauth/token with Basic or form credentials. It reads the access token's claims through JwtKeys
 * and then refreshes. Other tests check which redirect addresses each client may use and which
 * error codes the token endpoint returns. Helpers build authorize URLs, form pairs and Basic
 * headers, and Error checks for a 400 before returning the JSON error field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Helpers;
using Xunit;

namespace IdentityProvider.Tests
{
    /// <summary>The OAuth 2 authorization server: authorize, code, token, refresh, and its refusals.</summary>
    [Collection("site")]
    public class OAuthServerTests
    {
        private const string Password = "Secret#123";
        private const string InternalClientId = "9b2e4c61-5a3f-4d8e-a1b7-6c0f2d9e8a45";
        /// <summary>
        /// Secret that the token endpoint must accept for the internal client; any other secret for
        /// that client gives invalid_client.
        /// </summary>
        private const string InternalClientSecret = "local-internal-app-secret";
        private readonly SiteFixture site;

        public OAuthServerTests(SiteFixture site)
        {
            this.site = site;
        }

        [Fact]
        public async Task ClientSiteGetsCodeTokensAndRefreshedToken()
        {
            var user = site.AddUser("oauth-flow@example.test", Password);
            var clientId = site.AddTenant("http://tenant1.example.test", "s3cret", user.UserId, user.UserId);
            var client = site.Client();
            // The issued code is stored as a row in IdP_OAuthToken, keyed by its value.
            var code = Code(await SignedInAuthorize(client, user.Email, clientId, "http://tenant1.example.test/callback"), "http://tenant1.example.test/callback");
            Assert.Equal(1, site.Query("SELECT * FROM IdP_OAuthToken WHERE Token = @p0", code).Rows.Count);

            var exchange = Form("grant_type", "authorization_code", "code", code, "redirect_uri", "http://tenant1.example.test/callback");
            var response = await Token(Basic(clientId, "s3cret"), exchange);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("bearer", (string)json["token_type"]);
            // 7 × 24 × 3600 = 604800 seconds, which is one week.
            Assert.Equal(7 * 24 * 3600, (int)json["expires_in"]);
            // Groups claims by type, so Single fails if a claim is missing or appears twice.
            var claims = JwtKeys.Read((string)json["access_token"]).Claims.ToLookup(c => c.Type, c => c.Value);
            Assert.Equal(user.UserId.ToString(), claims["sub"].Single());
            Assert.Equal(user.Email, claims["email"].Single());
            Assert.Equal("Test User", claims["name"].Single());

            // Polls for up to about five seconds until the exchanged code's row is gone.
            for (var i = 0; i < 50 && site.Query("SELECT * FROM IdP_OAuthToken WHERE Token = @p0", code).Rows.Count > 0; i++)
            {
                Thread.Sleep(100);
            }

            Assert.Equal(0, site.Query("SELECT * FROM IdP_OAuthToken WHERE Token = @p0", code).Rows.Count);
            // Sending the same exchange again is refused with invalid_grant.
            Assert.Equal("invalid_grant", await Error(await Token(Basic(clientId, "s3cret"), exchange)));

            // The refresh sends its client credentials in the form, with no Authorization header.
            var refreshed = await Token(null, Form("grant_type", "refresh_token", "refresh_token", (string)json["refresh_token"], "client_id", clientId.ToString(), "client_secret", "s3cret"));
            Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
            var again = JObject.Parse(await refreshed.Content.ReadAsStringAsync());
            Assert.Equal(user.UserId.ToString(), JwtKeys.Read((string)again["access_token"]).Claims.Single(c => c.Type == "sub").Value);
        }

        [Fact]
        public async Task AuthorizeAcceptsOnlyTheClientsOwnAddresses()
        {
            var user = site.AddUser("oauth-redirect@example.test", Password);
            var clientId = site.AddTenant("http://tenant2.example.test", "s3cret", user.UserId, user.UserId);
            var client = site.Client();
            Code(await SignedInAuthorize(client, user.Email, clientId, "http://tenant2.example.test/callback"), "http://tenant2.example.test/callback");

            // Giving the tenant a CustomDomain makes that domain an accepted redirect address for
            // the client.
            site.Db.ExecuteNonQuery(new SqlQuery("UPDATE IdP_Tenant SET CustomDomain = 'https://sso.custom.test' WHERE DNS = 'http://tenant2.example.test'"));
            Code(await client.GetAsync(Authorize(clientId.ToString(), "https://sso.custom.test/cb")), "https://sso.custom.test/cb");

            // Internal client: the internal app domains only.
            Code(await client.GetAsync(Authorize(InternalClientId, "http://127.0.0.1:5081/cb")), "http://127.0.0.1:5081/cb");
            // Refused: an unregistered host, a host that merely begins with the tenant's name, an
            // unknown client id, and the internal client at a tenant address.
            foreach (var url in new[]
            {
                Authorize(clientId.ToString(), "http://evil.example.test/callback"),
                Authorize(clientId.ToString(), "http://tenant2.example.test.evil.test/callback"),
                Authorize(Guid.NewGuid().ToString(), "http://tenant2.example.test/callback"),
                Authorize(InternalClientId, "http://tenant2.example.test/callback")
            })
            {
                var refused = await client.GetAsync(url);
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                Assert.Contains("Application details not found.", await refused.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task SelfHostedInternalClientGetsCodesOnlyAtTheInternalAppDomains()
        {
            var user = site.AddUser("oauth-selfhosted@example.test", Password);
            var clientId = site.AddTenant("http://tenant6.example.test", "s3cret", user.UserId, user.UserId);
            var config = Path.Combine(site.SiteDir, "Web.config");
            var original = File.ReadAllText(config);
            // Turns IsSelfHosted on in the site's Web.config; the 3-second waits give the site
            // time to pick up the change.
            File.WriteAllText(config, original.Replace("<add key=\"IsSelfHosted\" value=\"false\" />", "<add key=\"IsSelfHosted\" value=\"true\" />"));
            try
            {
                await Task.Delay(3000);
                var client = site.Client();
                Code(await SignedInAuthorize(client, user.Email, clientId, "http://tenant6.example.test/cb"), "http://tenant6.example.test/cb");
                Code(await client.GetAsync(Authorize(InternalClientId, "http://127.0.0.1:5081/cb")), "http://127.0.0.1:5081/cb");
                Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync(Authorize(InternalClientId, "http://tenant6.example.test/cb"))).StatusCode);
            }
            finally
            {
                // Restores the original config and waits again, so later tests run with it.
                File.WriteAllText(config, original);
                await Task.Delay(3000);
            }
        }

        [Fact]
        public async Task TokenEndpointRefusesBadClientsAndForeignCodes()
        {
            var user = site.AddUser("oauth-client@example.test", Password);
            var clientId = site.AddTenant("http://tenant3.example.test", "s3cret", user.UserId, user.UserId);
            var otherId = site.AddTenant("http://tenant4.example.test", "other", user.UserId, user.UserId);
            var client = site.Client();
            var code = Code(await SignedInAuthorize(client, user.Email, clientId, "http://tenant3.example.test/cb"), "http://tenant3.example.test/cb");
            var exchange = Form("grant_type", "authorization_code", "code", code, "redirect_uri", "http://tenant3.example.test/cb");

            // Wrong secret in the header, wrong secret in the form, no credentials at all, and an
            // unknown client all give invalid_client; the password grant is unsupported.
            Assert.Equal("invalid_client", await Error(await Token(Basic(clientId, "wrong"), exchange)));
            Assert.Equal("invalid_client", await Error(await Token(null, Form("grant_type", "authorization_code", "code", code, "client_id", clientId.ToString(), "client_secret", "wrong"))));
            Assert.Equal("invalid_client", await Error(await Token(null, exchange)));
            Assert.Equal("invalid_client", await Error(await Token(Basic(Guid.NewGuid(), "s3cret"), exchange)));
            Assert.Equal("unsupported_grant_type", await Error(await Token(Basic(clientId, "s3cret"), Form("grant_type", "password"))));

            // The internal client passes with its own secret only; a code of another client is no grant.
            Assert.Equal("invalid_client", await Error(await Token(Basic(Guid.Parse(InternalClientId), "any"), Form("grant_type", "authorization_code", "code", "none", "redirect_uri", "x"))));
            Assert.Equal("invalid_grant", await Error(await Token(Basic(Guid.Parse(InternalClientId), InternalClientSecret), Form("grant_type", "authorization_code", "code", "none", "redirect_uri", "x"))));
            // A valid client presenting another client's code gets invalid_grant.
            Assert.Equal("invalid_grant", await Error(await Token(Basic(otherId, "other"), exchange)));
        }

        [Fact]
        public async Task InactiveSignedInUserGetsAccessDenied()
        {
            var user = site.AddUser("oauth-inactive@example.test", Password);
            var clientId = site.AddTenant("http://tenant5.example.test", "s3cret", user.UserId, user.UserId);
            var client = site.Client();
            Code(await SignedInAuthorize(client, user.Email, clientId, "http://tenant5.example.test/cb"), "http://tenant5.example.test/cb");
            // The user is deactivated after already receiving a code, while the client's session
            // stays signed in.
            site.Db.ExecuteNonQuery(new SqlQuery("UPDATE IdP_User SET IsActive = 0 WHERE Id = @p0", user.UserId));

            var denied = await client.GetAsync(Authorize(clientId.ToString(), "http://tenant5.example.test/cb"));
            // The refusal is a 200 page, not a redirect or a 400.
            Assert.Equal(HttpStatusCode.OK, denied.StatusCode);
            var page = await denied.Content.ReadAsStringAsync();
            Assert.Contains("Access denied", page);
            Assert.Contains("Application details not found.", page);
        }

        /// <summary>
        /// Always asks for response_type=code with state "xyz", which Code relies on.
        /// </summary>
        private static string Authorize(string clientId, string redirectUri) => "/oauth/v1/authorize?client_id=" + clientId + "&redirect_uri=" + Uri.EscapeDataString(redirectUri) + "&response_type=code&state=xyz";

        // Unsigned: authorize sends to the sign-in page; signs in there, comes back to authorize and returns its answer.
        private async Task<HttpResponseMessage> SignedInAuthorize(HttpClient client, string email, Guid clientId, string redirectUri)
        {
            var url = Authorize(clientId.ToString(), redirectUri);
            var login = (await client.GetAsync(url)).Headers.Location.ToString();
            // Only the start of the sign-in redirect is checked, with its upper-case escapes.
            Assert.StartsWith("/authorization/login?ReturnUrl=%2Foauth%2Fv1%2Fauthorize%26client_id%3D" + clientId, login);
            Assert.Contains("name=\"password\"", await client.GetStringAsync(login));
            // returnUrl is the absolute authorize address, so the sign-in redirects back to it.
            var signedIn = await client.PostAsync(login, new FormUrlEncodedContent(Form("email", email, "password", Password, "remember", "false", "returnUrl", site.BaseUrl + url, "clientId", clientId.ToString())));
            Assert.Equal(HttpStatusCode.Found, signedIn.StatusCode);
            return await client.GetAsync(signedIn.Headers.Location);
        }

        private static string Code(HttpResponseMessage response, string redirectUri)
        {
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            var location = response.Headers.Location.ToString();
            Assert.StartsWith(redirectUri + "?code=", location);
            Assert.EndsWith("&state=xyz", location);
            return location.Substring(redirectUri.Length + 6, location.Length - redirectUri.Length - 16);
        }

        /// <summary>
        /// Pairs consecutive entries into names and values, and drops a trailing odd entry.
        /// </summary>
        private static KeyValuePair<string, string>[] Form(params string[] pairs) => Enumerable.Range(0, pairs.Length / 2).Select(i => new KeyValuePair<string, string>(pairs[2 * i], pairs[2 * i + 1])).ToArray();

        /// <summary>
        /// The Guid prints in its hyphenated form, joined to the secret by ":" and then
        /// Base64-encoded.
        /// </summary>
        private static AuthenticationHeaderValue Basic(Guid clientId, string secret) => new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + secret)));

        private Task<HttpResponseMessage> Token(AuthenticationHeaderValue basic, KeyValuePair<string, string>[] form)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/oauth/token") { Content = new FormUrlEncodedContent(form) };
            // A null header sends no Authorization, so the credentials must then come from the
            // form.
            request.Headers.Authorization = basic;
            return site.Client().SendAsync(request);
        }

        private static async Task<string> Error(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["error"];
        }
    }
}
