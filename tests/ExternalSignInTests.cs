/*
 * Exercises the site's external sign-in and directory features over HTTP, with SiteFixture's
 * StandIn JSON document answering in place of the outside servers. Each test seeds StandIn
 * collections (clients, users, directory) and database rows through the shared fixture. It then
 * drives the site with HttpClient instances, reading redirects from Location headers and following
 * them by hand. ViaStandIn walks a sign-in challenge through the StandIn's form and back to the
 * site's callback. Synchronize posts the synchronization request built from local ids and
 * directory object ids. Tests edit the JObjects that DirectoryUser returns and then call
 * SaveStandIn before the site reads them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IdentityProvider.Tests
{
    /// <summary>Startup's settings refresh call, Azure AD sign-in, Azure AD directory import and synchronization; the stand-in plays the outside servers.</summary>
    [Collection("site")]
    public class ExternalSignInTests
    {
        /// <summary>
        /// Client id registered with the StandIn and stored by Admin in IdP_AzureADDetail, so the
        /// site's Azure AD requests name a client the StandIn knows.
        /// </summary>
        private const string AzureClientId = "3f1c7b52-8d4e-4a9b-b6c1-2e5d9a7f0c13";
        private readonly SiteFixture site;

        public ExternalSignInTests(SiteFixture site)
        {
            this.site = site;
            // xUnit makes a new instance for each test while the "site" fixture is shared, so this
            // check keeps the client from being added once per test.
            if (!site.StandIn["clients"].Any(c => (string)c["id"] == AzureClientId))
            {
                // The secret matches the ClientKey that Admin stores; the only redirect URI is the
                // site's base address.
                site.AddToStandIn("clients", new { id = AzureClientId, secret = "local-azure-client-key", redirect_uris = new[] { site.BaseUrl } });
            }
        }

        [Fact]
        public async Task StartupAsksTheTenantManagementSiteToRefreshSettings()
        {
            // Counts the refresh POSTs the StandIn has recorded; comparing with the count taken
            // before the request keeps refreshes from earlier tests out of the check.
            int Refreshes() => site.StandInReceived().Count(r => (string)r["method"] == "POST" && (string)r["url"] == "/api/refresh-system-settings");
            var before = Refreshes();
            var response = await site.Client().GetAsync("/startup");
            Assert.Equal(site.BaseUrl + "/manage/homepage", response.Headers.Location.ToString());
            // Exactly one refresh is sent for each startup request.
            Assert.Equal(before + 1, Refreshes());
        }

        [Fact]
        public async Task AzureAdSignInSignsInTheUserFoundByObjectId()
        {
            var email = AzureUser();
            var client = site.Client();
            var login = await client.GetStringAsync("/login");
            // The external login post needs the login page's anti-forgery token, taken from the
            // hidden input's value attribute.
            var token = Regex.Match(login, "__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)").Groups[1].Value;
            var challenge = await client.PostAsync("/accounts/externallogin", new FormUrlEncodedContent(new Dictionary<string, string> { { "__RequestVerificationToken", token }, { "provider", "Azure ADFS" }, { "returnUrl", "/user/profile" }, { "email", email } }));
            // The challenge redirect to the StandIn carries the typed email, URL-escaped, as
            // login_hint.
            Assert.Contains("login_hint=" + Uri.EscapeDataString(email), challenge.Headers.Location.ToString());
            // After the StandIn's form and the callback, the site redirects to the posted
            // returnUrl; the profile then loads because this client holds the sign-in cookies.
            Assert.Equal("/user/profile", (await ViaStandIn(client, challenge.Headers.Location.ToString())).Headers.Location.ToString());
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/user/profile")).StatusCode);

            // Through the client sites' sign-in, a return address that is not a client site's leads to the profile page.
            var other = site.Client();
            // Empty clientId and an off-site returnUrl.
            challenge = await other.GetAsync("/authorization/externallogin?returnUrl=" + Uri.EscapeDataString("http://evil.example.test/x") + "&clientId=");
            // The user parameter appended to the authorize URL picks which StandIn user signs in;
            // its value is the account's ExternalProviderId, the Guid that AzureUser stored.
            Assert.Equal("/user/profile", (await ViaStandIn(other, challenge.Headers.Location + "&user=" + site.Query("SELECT ExternalProviderId FROM IdP_User WHERE Email = @p0", email).Rows[0][0])).Headers.Location.ToString());
        }

        [Fact]
        public async Task AzureAdUserWithoutLocalAccountGoesBackToLogin()
        {
            var id = Guid.NewGuid().ToString();
            // The id matches no IdP_User.ExternalProviderId, so the callback finds no local
            // account.
            site.AddToStandIn("users", new { id, email = id + "@azure.test", given_name = "No", family_name = "Account" });
            var client = site.Client();
            var challenge = await client.GetAsync("/authorization/externallogin?returnUrl=%2Flogin&clientId=");
            var callback = await ViaStandIn(client, challenge.Headers.Location + "&user=" + id);
            // The callback redirects to the requested /login, and the next login page this client
            // reads shows the not-registered message.
            Assert.Equal("/login", callback.Headers.Location.ToString());
            Assert.Contains("Your Azure AD account is not registered here", await client.GetStringAsync("/login"));
        }

        [Fact]
        public async Task DirectoryUsersAreImportedAndSynchronized()
        {
            var admin = await Admin();
            var entry = DirectoryUser();
            // Import reads the StandIn's directory; the new account is found by objectId and its
            // DirectoryTypeId comes back from the database as a long.
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/accounts/importaduser")).StatusCode);
            Assert.Equal(2L, site.Query("SELECT DirectoryTypeId FROM IdP_User WHERE ExternalProviderId = @p0", (string)entry["objectId"]).Rows[0][0]);
            // The entry is a live element of StandIn, so editing it and saving lets the site's
            // next directory read see the new name.
            entry["displayName"] = "Changed Name";
            site.SaveStandIn();
            var result = await Synchronize(admin, entry);
            // One entry with a changed display name gives one modified user.
            Assert.Contains("1 user(s) details are modified.", (string)result["Message"]);
            Assert.Equal("Changed Name", site.Query("SELECT DisplayName FROM IdP_User WHERE ExternalProviderId = @p0", (string)entry["objectId"]).Rows[0][0]);
        }

        [Fact]
        public async Task SynchronizationDeletesMissingUsersAndFlagsBadEmails()
        {
            var admin = await Admin();
            // Four entries are imported together; after that, entries[0] is removed from the
            // directory and each of the others is changed in a different way.
            var entries = new[] { DirectoryUser(), DirectoryUser(), DirectoryUser(), DirectoryUser() };
            await admin.GetAsync("/accounts/importaduser");
            ((JArray)site.StandIn["directory"]).Remove(entries[0]);
            // entries[3] loses both its principal name and mail, entries[1] gets a name with a
            // space, and entries[2] takes the email of a fresh local account.
            entries[3]["userPrincipalName"] = "";
            entries[3]["mail"] = null;
            entries[1]["userPrincipalName"] = "has space@azure.test";
            entries[2]["userPrincipalName"] = site.AddUser(Guid.NewGuid() + "@local.test", "Pass-word1").Email;
            site.SaveStandIn();
            // Synchronize finds each account by objectId in the database, so entries[0] can still
            // be sent though it is gone from the directory.
            var result = await Synchronize(admin, entries[3], entries[0], entries[1], entries[2]);
            Assert.Contains("1 user(s) are deleted.", (string)result["Message"]);
            // The deleted account stays in IdP_User with IsDeleted set.
            Assert.Equal(true, site.Query("SELECT IsDeleted FROM IdP_User WHERE ExternalProviderId = @p0", (string)entries[0]["objectId"]).Rows[0][0]);
            // Flagged users are marked by IsDuplicated even when the problem is an invalid
            // address; the dictionary maps directory object id to message.
            var flagged = result["UsersList"].Where(u => (bool)u["IsDuplicated"]).ToDictionary(u => (string)u["ActiveDirectoryUserId"], u => (string)u["DisplayMessage"]);
            Assert.StartsWith("Email address is invalid.", flagged[(string)entries[1]["objectId"]]);
            Assert.StartsWith("Email address already exists.", flagged[(string)entries[2]["objectId"]]);
            // The update changes every row, so any stored client key no longer matches the secret
            // the StandIn was given.
            site.Query("UPDATE IdP_AzureADDetail SET ClientKey = 'wrong'");
            // With the wrong key, synchronization answers only with the unreachable-destination
            // message.
            Assert.Equal("The destination URL is not reachable.", (string)(await Synchronize(admin, entries[1]))["Message"]);
        }

        // A signed-in admin; the directory's stored Azure AD details name the stand-in's client.
        private async Task<HttpClient> Admin()
        {
            // INSERT OR REPLACE on Id '1' keeps a single row however many tests call Admin.
            site.Query("INSERT OR REPLACE INTO IdP_AzureADDetail (Id, TenantName, ClientId, ClientKey) VALUES ('1', 'tenant.example', @p0, 'local-azure-client-key')", AzureClientId);
            var admin = site.Client();
            // Each call signs in a new admin whose email starts with a fresh Guid, so accounts
            // never collide.
            await site.SignIn(admin, site.AddUser(Guid.NewGuid() + "@admin.test", "Pass-word1", isAdmin: true).Email, "Pass-word1");
            return admin;
        }

        private JObject DirectoryUser()
        {
            var email = Guid.NewGuid() + "@azure.test";
            // objectId and email are fresh Guids, so entries never clash with those made by other
            // tests.
            site.AddToStandIn("directory", new { objectId = Guid.NewGuid(), userPrincipalName = email, givenName = "Dir", surname = "User", displayName = "Dir User", mail = email });
            // AddToStandIn appends, so Last is the entry just added; returning the live JObject
            // lets callers edit it and then call SaveStandIn.
            return (JObject)site.StandIn["directory"].Last;
        }

        // The model's refreshed list comes back empty when any Azure AD user lacks an object id (other tests make such users).
        private async Task<JObject> Synchronize(HttpClient admin, params JObject[] entries)
        {
            // Fills each missing ExternalProviderId with the account's own Id, which is enough to
            // keep the refreshed list from coming back empty.
            site.Query("UPDATE IdP_User SET ExternalProviderId = Id WHERE DirectoryTypeId = 2 AND ExternalProviderId IS NULL");
            // Each entry becomes a local UserId paired with its ActiveDirectoryUserId; Rows[0]
            // throws if the entry was never imported.
            var users = entries.Select(e => new JObject { ["UserId"] = site.Query("SELECT Id FROM IdP_User WHERE ExternalProviderId = @p0", (string)e["objectId"]).Rows[0][0].ToString(), ["ActiveDirectoryUserId"] = e["objectId"] });
            var response = await admin.PostAsync("/administration/user-management/users/azure-active-directory/synchronize", new StringContent(new JObject { ["usersList"] = new JArray(users) }.ToString(), Encoding.UTF8, "application/json"));
            // Tests read Message and UsersList from this parsed reply.
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        // An Azure AD user of the stand-in with a local account whose external provider id is its object id.
        private string AzureUser()
        {
            // One Guid serves as email prefix, ExternalProviderId and StandIn user id, which links
            // the three records.
            var id = Guid.NewGuid();
            // The password is never used, because sign-in goes through the StandIn.
            var user = site.AddUser(id + "@azure.test", "unused-Pass1");
            site.Query("UPDATE IdP_User SET DirectoryTypeId = 2, ExternalProviderId = @p0 WHERE Id = @p1", id.ToString(), user.UserId);
            site.AddToStandIn("users", new { id, email = user.Email, given_name = "Az", family_name = "User" });
            return user.Email;
        }

        // Follows a challenge through the stand-in's sign-in: posts its form to the site, then calls the callback it names.
        private static async Task<HttpResponseMessage> ViaStandIn(HttpClient client, string authorizeUrl)
        {
            // A separate HttpClient, without the site's cookies and following redirects by
            // default, fetches the StandIn's form.
            var form = await new HttpClient().GetStringAsync(authorizeUrl);
            // Every name/value attribute pair in the form becomes an HTML-decoded post field; a
            // repeated name would make ToDictionary throw.
            var fields = Regex.Matches(form, "name=\"([^\"]*)\" value=\"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            // The form is posted with the caller's client, so the cookies set during the challenge
            // go with it.
            var posted = await client.PostAsync(WebUtility.HtmlDecode(Regex.Match(form, "action=\"([^\"]*)\"").Groups[1].Value), new FormUrlEncodedContent(fields));
            // The post answers with a redirect to the callback; the callback's response comes back
            // so callers can read its Location.
            return await client.GetAsync(posted.Headers.Location);
        }
    }
}
