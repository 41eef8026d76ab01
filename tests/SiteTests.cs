/*
 * Checks site-wide behaviour on the shared running site: the redirect to setup without
 * Configuration.xml, the connection error page when the database cannot be opened, the login page
 * and its redirects, the error pages and the anti-forgery check. Tests that break the site's files
 * move them aside and restore them in finally blocks, since later tests use the same site. Restart
 * touches Web.config so that the site starts again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IdentityProvider.Tests
{
    /// <summary>Start and setup redirect, unreachable database, login page, error pages.</summary>
    [Collection("site")]
    public class SiteTests
    {
        private readonly SiteFixture site;

        public SiteTests(SiteFixture site)
        {
            this.site = site;
        }

        [Fact]
        public async Task WithoutConfigurationEveryRequestGoesToSetup()
        {
            var moved = site.ConfigFile + ".moved";
            // With Configuration.xml moved aside, a request for /login is redirected to
            // /manage/startup; the file is restored even if the assertions fail.
            File.Move(site.ConfigFile, moved);
            try
            {
                var response = await site.Client().GetAsync("/login");
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.Equal("/manage/startup", response.Headers.Location.ToString());
            }
            finally
            {
                File.Move(moved, site.ConfigFile);
            }

            // With the configuration back, /startup redirects to the homepage by absolute URL.
            var startup = await site.Client().GetAsync("/startup");
            Assert.Equal(site.BaseUrl + "/manage/homepage", startup.Headers.Location.ToString());
        }

        [Fact]
        public async Task UnusableDatabaseShowsConnectionError()
        {
            var db = Path.Combine(site.SiteDir, "App_Data", "IdP.db");

            // A setting with an old date: the running site keeps its loaded settings, a newly started one reads it.
            site.Query("INSERT OR REPLACE INTO IdP_SystemSettings (Key, Value, ModifiedDate) VALUES ('LoginLogo', '/restarted.svg', @p0)", new DateTime(2000, 1, 1));
            // A directory put where the database file was makes it impossible to open, both for
            // the running site and after a restart.
            File.Move(db, db + ".moved");
            Directory.CreateDirectory(db);
            try
            {
                Assert.Contains("Unable to connect to the database", await site.Client().GetStringAsync("/login"));
                await Restart();
                Assert.Contains("Unable to connect to the database", await site.Client().GetStringAsync("/login"));
            }
            finally
            {
                Directory.Delete(db);
                File.Move(db + ".moved", db);
            }

            // After the file is restored, the login form is back and the page shows
            // /restarted.svg, the setting the restarted site read.
            var page = await site.Client().GetStringAsync("/login");
            Assert.Contains("name=\"password\"", page);
            Assert.Contains("/restarted.svg", page);

            // Startup reads the sign-in settings from the database: start again with it usable.
            site.Query("DELETE FROM IdP_SystemSettings WHERE Key = 'LoginLogo'");
            await Restart();
        }

        [Fact]
        public async Task LoginPageShowsTheFormAndSignedInUsersAreSentOn()
        {
            var client = site.Client();
            // An anonymous client sees the email field and the Azure ADFS sign-in option.
            var page = await client.GetStringAsync("/login");
            Assert.Contains("name=\"email\"", page);
            Assert.Contains("Azure ADFS", page);
            site.AddUser("login-page@example.test", "Secret#123");
            // The sign-in reply is ignored; the client keeps the cookie it set.
            await client.PostAsync("/login", SiteFixture.Form("email", "login-page@example.test", "password", "Secret#123"));
            // A signed-in user is sent on to a local ReturnUrl, but an absolute URL on another
            // host leads to /manage/homepage.
            var again = await client.GetAsync("/login?ReturnUrl=%2fuser%2fprofile");
            Assert.Equal(HttpStatusCode.Redirect, again.StatusCode);
            Assert.Equal("/user/profile", again.Headers.Location.ToString());
            Assert.Equal("/manage/homepage", (await client.GetAsync("/login?ReturnUrl=http%3a%2f%2fevil.example.test%2f")).Headers.Location.ToString());
        }

        /// <summary>
        /// Each InlineData row is one case: a URL and a text its page must contain.
        /// </summary>
        [Theory]
        [InlineData("/error/httperror404", "Page not found")]
        [InlineData("/error/httperror500", "Internal server error")]
        [InlineData("/error/validateantiforgerytoken", "Access denied")]
        [InlineData("/error/licenseexpired", "license has expired")]
        [InlineData("/error/connectionerror", "Unable to connect")]
        [InlineData("/error/browserunsupported", "Browser not supported")]
        public async Task ErrorPagesRender(string url, string text)
        {
            Assert.Contains(text, await site.Client().GetStringAsync(url));
        }

        [Fact]
        public async Task PostWithoutAntiForgeryTokenIsDenied()
        {
            // The post carries no anti-forgery token; only the body is checked for "Access
            // denied", not the status.
            var response = await site.Client().PostAsync("/accounts/externallogin", SiteFixture.Form("provider", "Azure ADFS"));
            Assert.Contains("Access denied", await response.Content.ReadAsStringAsync());
        }

        // A changed Web.config restarts the application; the next request starts it.
        private async Task Restart()
        {
            // A new last-write time counts as a change; the fixed 3 s wait precedes the next
            // request with no readiness check.
            File.SetLastWriteTimeUtc(Path.Combine(site.SiteDir, "Web.config"), DateTime.UtcNow);
            await Task.Delay(3000);
        }
    }
}
