/*
 * Runs sign-in through external OpenID Connect and OAuth 2 providers end to end against the
 * running site, with the StandIn server playing both the provider and the tenants' site API. The
 * shared fixture keeps state across tests, so the constructor registers the two provider clients
 * and the global settings only once. It then touches Web.config to restart the application and
 * polls until the OpenID challenge redirects. Each test creates its own StandIn users and tenants
 * under fresh Guids, posts a challenge as the login page would, and follows redirects with Browse.
 * Finally it checks the database rows and the requests the StandIn server logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Syncfusion.Server.Base.DataClasses;
using Xunit;

namespace IdentityProvider.Tests
{
    /// <summary>OpenID Connect and OAuth 2 sign-in (global and per tenant), the stand-in playing the provider and the tenant API.</summary>
    [Collection("site")]
    public class ExternalProviderTests
    {
        private readonly SiteFixture site;

        public ExternalProviderTests(SiteFixture site)
        {
            this.site = site;
            // xUnit builds a new instance of this class for every test while the "site" fixture is
            // shared, so an already registered "oidc-client" means setup has been done.
            if (site.StandIn["clients"].Any(c => (string)c["id"] == "oidc-client"))
            {
                return;
            }

            site.AddToStandIn("clients", new { id = "oidc-client", secret = "oidc-secret", redirect_uris = new[] { site.BaseUrl + "/signin-oidc" } });
            site.AddToStandIn("clients", new { id = "oauth-client", secret = "oauth-secret", redirect_uris = new[] { site.BaseUrl + "/signin-oauth" } });
            // A null TenantInfoId makes these the global settings, and the empty path points each
            // endpoint at the StandIn root rather than a tenant path such as "/t1".
            AddSettings(null, AuthProvider.OpenIdConnect, Oidc(string.Empty));
            AddSettings(null, AuthProvider.OAuth, OAuth(string.Empty));

            // Startup registers the OpenID Connect sign-in only when global settings exist: restart the application.
            File.SetLastWriteTimeUtc(Path.Combine(site.SiteDir, "Web.config"), DateTime.UtcNow);
            // Up to 120 tries 500 ms apart, about a minute, until the challenge answers 302 Found,
            // the sign that the restarted application has registered OpenID sign-in. Result
            // blocks, since a constructor cannot await.
            for (var i = 0; i < 120 && Challenge(site.Client(), "openidlogin", Oidc(string.Empty), null).Result.StatusCode != HttpStatusCode.Found; i++)
            {
                Thread.Sleep(500);
            }
        }

        [Fact]
        public async Task OpenIdConnectSignInCreatesTheUserAndAddsItToTheTenant()
        {
            var clientId = Tenant();
            var id = Person();
            var client = site.Client();
            // Posting the tenant id with the "/t1" authority makes this a tenant sign-in. The
            // chain of redirects has to end at "/sites".
            await Browse(client, await Challenge(client, "openidlogin", Oidc("/t1"), clientId), id, "/sites");
            // The StandIn user's given_name "Ext" and family_name "Person" should become the
            // DisplayName.
            var user = site.Query("SELECT Id, DisplayName FROM IdP_User WHERE ExternalProviderId = @p0", id).Rows[0];
            Assert.Equal("Ext Person", user["DisplayName"]);
            Assert.Equal(1, site.Query("SELECT * FROM IdP_TenantUser WHERE UserId = @p0 AND TenantInfoId = @p1", user["Id"], clientId.ToString()).Rows.Count);
            // The StandIn server also serves as the tenant's site API, so the new user must have
            // been posted to its /api/users/add with the external id in the body.
            Assert.Contains(site.StandInReceived(), r => (string)r["url"] == "/api/users/add" && ((string)r["body"]).Contains(id));
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/user/profile")).StatusCode);
        }

        [Fact]
        public async Task OAuthSignInAskedByTheTenantCreatesTheUserAndGivesTheTenantACode()
        {
            var clientId = Tenant();
            // Tenant-level OAuth settings under "/t1", used because the authorize request below
            // names this tenant as client.
            AddSettings(clientId, AuthProvider.OAuth, OAuth("/t1"));
            var id = Person();
            var client = site.Client();
            // The tenant acts as an OAuth client of this site. The "externallogin=oauth" in its
            // redirect_uri selects the external OAuth sign-in, and the chain ends when the site
            // redirects back to /cb.
            var authorize = "/oauth/v1/authorize?client_id=" + clientId + "&redirect_uri=" + Uri.EscapeDataString(site.StandInUrl + "/cb?externallogin=oauth") + "&response_type=code&state=xyz";
            var answer = await Browse(client, await client.GetAsync(authorize), id, site.StandInUrl + "/cb");
            Assert.Contains("&code=", answer.Headers.Location.ToString());
            var userId = site.Query("SELECT Id FROM IdP_User WHERE ExternalProviderId = @p0 AND Email = @p1", id, id + "@ext.test").Rows[0][0];
            Assert.Equal(1, site.Query("SELECT * FROM IdP_TenantUser WHERE UserId = @p0 AND TenantInfoId = @p1", userId, clientId.ToString()).Rows.Count);
            // The authorize request reached the tenant's "/t1" endpoint with a PKCE S256
            // challenge, and Browse appended the user.
            Assert.Contains(site.StandInReceived(), r => ((string)r["url"]).StartsWith("/t1/authorize?") && ((string)r["url"]).Contains("code_challenge_method=S256&user=" + id));
        }

        [Theory]
        [InlineData("openidlogin")]
        [InlineData("oauthlogin")]
        public async Task KnownUserIsUpdatedAndAnotherUsersEmailRefused(string action)
        {
            var settings = action == "openidlogin" ? Oidc(string.Empty) : OAuth(string.Empty);
            // A plain GET, with no posted settings, only gets the Access denied page.
            Assert.Contains("Access denied", await site.Client().GetStringAsync("/accounts/" + action));

            var id = Person();
            var known = site.AddUser("old-" + id + "@ext.test", "Pass-word1");
            site.Query("UPDATE IdP_User SET ExternalProviderId = @p0 WHERE Id = @p1", id, known.UserId);
            var client = site.Client();
            await Browse(client, await Challenge(client, action, settings, null), id, "/sites");
            var row = site.Query("SELECT Email, DisplayName FROM IdP_User WHERE Id = @p0", known.UserId).Rows[0];
            Assert.Equal(new object[] { id + "@ext.test", "Ext Person" }, row.ItemArray);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/user/profile")).StatusCode);

            // An external user whose email belongs to a different local account: no row may be
            // created for it, and the login page must show the error.
            var taken = Person(site.AddUser(Guid.NewGuid() + "@local.test", "Pass-word1").Email);
            client = site.Client();
            await Browse(client, await Challenge(client, action, settings, null), taken, "/");
            Assert.Empty(site.Query("SELECT * FROM IdP_User WHERE ExternalProviderId = @p0", taken).Rows);
            Assert.Contains("A user with this email address already exists.", await client.GetStringAsync("/login"));
        }

        /// <summary>
        /// Settings JSON as stored in IdP_AuthSettings and posted by the login page; the email
        /// claim identifies the user.
        /// </summary>
        private string Oidc(string path) => new JObject { ["Authority"] = site.StandInUrl + path, ["ClientId"] = "oidc-client", ["ClientSecret"] = "oidc-secret", ["Identifier"] = ClaimTypes.Email }.ToString();

        /// <summary>
        /// The three endpoints sit under path, and the UserInfo* entries name the claims that fill
        /// email and names.
        /// </summary>
        private string OAuth(string path) => new JObject
        {
            ["AuthorizationEndpoint"] = site.StandInUrl + path + "/authorize", ["TokenEndpoint"] = site.StandInUrl + path + "/token", ["UserInfoEndpoint"] = site.StandInUrl + path + "/userinfo",
            ["ClientId"] = "oauth-client", ["ClientSecret"] = "oauth-secret", ["Scopes"] = "openid email", ["UserInfoEmail"] = "email", ["UserInfoFirstname"] = "given_name", ["UserInfoLastname"] = "family_name"
        }.ToString();

        private void AddSettings(Guid? clientId, AuthProvider provider, string settings)
        {
            // Parameters @p0 to @p4 follow the argument order; a null clientId stores a global
            // row.
            site.Query("INSERT INTO IdP_AuthSettings (Id, TenantInfoId, AuthProvider, IsEnabled, Settings, ModifiedDate) VALUES (@p0, @p1, @p2, 1, @p3, @p4)", Guid.NewGuid(), clientId, provider, settings, DateTime.UtcNow);
        }

        // A tenant whose site API is the stand-in.
        private Guid Tenant()
        {
            var clientId = site.AddTenant(site.StandInUrl, "tenant-secret");
            // Registers the tenant as a client at the StandIn server under the same id and secret,
            // with no redirect URIs.
            site.AddToStandIn("clients", new { id = clientId, secret = "tenant-secret", redirect_uris = new string[0] });
            return clientId;
        }

        // A user of the stand-in provider; returns its id.
        private string Person(string email = null)
        {
            var id = Guid.NewGuid().ToString();
            site.AddToStandIn("users", new { id, email = email ?? id + "@ext.test", given_name = "Ext", family_name = "Person" });
            return id;
        }

        // The login page's sign-in button: posts the provider settings (and the tenant) to Accounts/OpenIdLogin or OAuthLogin.
        private Task<HttpResponseMessage> Challenge(HttpClient client, string action, string settings, Guid? clientId)
        {
            // "Global" or "Tenant" tells the action where the settings came from, and only a
            // tenant sign-in sends tenantId.
            var form = new Dictionary<string, string> { { "authSettings", settings }, { "authReturnUrl", "/" }, { "authProviderLocation", clientId == null ? "Global" : "Tenant" } };
            if (clientId != null)
            {
                form["tenantId"] = clientId.ToString();
            }

            return client.PostAsync("/accounts/" + action, new FormUrlEncodedContent(form));
        }

        // Follows redirects like a browser, signing in at the stand-in as user (its form post sent on), until one goes to `until`.
        private async Task<HttpResponseMessage> Browse(HttpClient client, HttpResponseMessage response, string user, string until)
        {
            // At most 15 hops before giving up.
            for (var i = 0; i < 15; i++)
            {
                var url = response.Headers.Location?.ToString();
                Assert.NotNull(url);
                // Matches the target exactly or with a query string, e.g. "/cb?code=...&state=xyz"
                // for until "/cb".
                if (url == until || url.StartsWith(until + "?"))
                {
                    return response;
                }

                var atStandIn = url.StartsWith(site.StandInUrl);
                // At the StandIn server, the appended user parameter chooses who signs in there;
                // this assumes the URL already has a query.
                response = await client.GetAsync(atStandIn ? url + "&user=" + user : url);
                // Without RegexOptions.Singleline the form has to sit on one line. Only a form
                // from the StandIn server is posted on, as a browser would post a form_post
                // answer.
                var form = Regex.Match(await response.Content.ReadAsStringAsync(), "<form method=\"post\" action=\"([^\"]*)\">(.*)</form>");
                if (atStandIn && form.Success)
                {
                    // Values are HTML-decoded before being posted, so tokens containing &amp; or
                    // similar entities reach the site as sent.
                    var fields = Regex.Matches(form.Groups[2].Value, "name=\"([^\"]*)\" value=\"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
                    response = await client.PostAsync(WebUtility.HtmlDecode(form.Groups[1].Value), new FormUrlEncodedContent(fields));
                }
            }

            // The chain ran out of hops or never reached the target.
            throw new InvalidOperationException("No redirect to " + until);
        }
    }
}
