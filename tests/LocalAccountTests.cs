/*
 * Drives the identity provider's local-account pages over HTTP through a shared site fixture. Each
 * test seeds users and tenants straight into the site database, then posts forms or sends GETs. It
 * then checks redirect targets, Set-Cookie headers, page text and the mails the fixture catches.
 * Every test uses its own email addresses, so tests that share the "site" collection's single site
 * and database do not see each other's rows. The private helpers at the end wrap form posts,
 * redirect reading, SQL execution and link extraction from mail. Eventually polls for database
 * state that the code expects to appear only some time after a response.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Xunit;

namespace IdentityProvider.Tests
{
    /// <summary>Local sign-in, sign-in for a client site, sign-out, forgot password, reset password, account activation.</summary>
    [Collection("site")]
    public class LocalAccountTests
    {
        /// <summary>
        /// Password given to every seeded user; a test signs in with it unless it has changed the
        /// password itself.
        /// </summary>
        private const string Password = "Secret#123";
        /// <summary>
        /// Client id that the tests expect the site to accept as its internal client, with no
        /// per-tenant access check.
        /// </summary>
        private const string InternalClientId = "9b2e4c61-5a3f-4d8e-a1b7-6c0f2d9e8a45";
        private readonly SiteFixture site;

        public LocalAccountTests(SiteFixture site)
        {
            this.site = site;
            // SchemaFile is assigned through the class name, so it is static and holds for every
            // provider built later in the process, such as the tenant database opened in the
            // activation test.
            SqliteDataProvider.SchemaFile = Path.Combine(Paths.Root, "src", "App_Data", "schema.sql");
        }

        [Fact]
        public async Task SignInSetsCookiesAndRecordsTheLogin()
        {
            var user = site.AddUser("signin-cookies@t.test", Password);
            // Posts with remember set to false and a local returnUrl; a successful sign-in answers
            // with a redirect to exactly that path.
            var response = await Post(site.Client(), "/login", "email", user.Email, "password", Password, "remember", "false", "returnUrl", "/user/profile");
            Assert.Equal("/user/profile", Location(response));
            var cookies = Cookies(response);
            Assert.Contains(".ASPXAUTH=", cookies);
            Assert.Contains("i18n.userlangtag=en-US", cookies);
            Assert.Contains("i18n.userpreferencetag=false", cookies);
            // The login row and LastLogin are polled rather than read once; the join requires
            // exactly one login row for this user, and that user's LastLogin must be set.
            Assert.True(Eventually(() => site.Query("SELECT * FROM IdP_UserLogin l JOIN IdP_User u ON u.Id = l.UserId WHERE u.Id = @p0 AND u.LastLogin IS NOT NULL", user.UserId).Rows.Count == 1));
            // A returnUrl on a host the site does not know is not followed; the sign-in falls back
            // to /sites.
            Assert.Equal("/sites", Location(await Post(site.Client(), "/login", "email", user.Email, "password", Password, "returnUrl", "http://evil.example.test/")));
        }

        [Fact]
        public async Task RefusedSignInsShowTheirMessage()
        {
            site.AddUser("signin-refused-inactive@t.test", Password, isActive: false);
            // Marks the second user deleted in the database while it stays active, so only the
            // deleted flag sets its message apart from the inactive case.
            Exec("UPDATE IdP_User SET IsDeleted = 1 WHERE Id = @p0", site.AddUser("signin-refused-deleted@t.test", Password).UserId);
            site.AddUser("signin-refused-wrong@t.test", Password);
            // The first tuple part completes the address "signin-refused-<part>@t.test": "nobody"
            // has no seeded user, and "wrong" is posted with password "x". Each expected message
            // must appear inside the error span.
            foreach (var (email, password, message) in new[] { ("wrong", "x", "Invalid password."), ("nobody", Password, "Invalid email address."), ("inactive", Password, "Invalid user."), ("deleted", Password, "Deleted user.") })
            {
                Assert.Contains("<span class=\"error\">" + message + "</span>", await Text(site.Client(), "/login", "email", "signin-refused-" + email + "@t.test", "password", password));
            }

            // A post with an email but no password field gets the sign-in page back instead of a
            // redirect.
            Assert.Contains("<h1>Sign in</h1>", await Text(site.Client(), "/login", "email", "signin-refused-wrong@t.test"));
        }

        [Fact]
        public async Task ClientSiteSignInShowsItsLogoAndSetsTheCookiesIdentity()
        {
            var user = site.AddUser("client-signin@t.test", Password);
            // Passes the user in both user positions of AddTenant; the outsider test below passes
            // neither and is denied.
            var clientId = site.AddTenant("http://client-signin.example.test", "s", user.UserId, user.UserId);
            var client = site.Client();
            var url = "/authorization/login?client_id=" + clientId + "&redirect_uri=" + Uri.EscapeDataString("http://client-signin.example.test/cb");
            // The logo source is built from the tenant's address and contains a double slash,
            // which is asserted exactly as the page renders it.
            Assert.Contains("<img src=\"http://client-signin.example.test/site//get-client-logo\"", await client.GetStringAsync(url));
            // The client id goes both in the query string and in the form; an empty returnUrl
            // lands on the profile page.
            var response = await ClientSignIn(client, url, user.Email, clientId.ToString(), "");
            Assert.Equal("/user/profile", Location(response));
            Assert.Contains(".AspNet.Cookies=", Cookies(response));
            // The same client, now holding the cookie, asks for the client login page again and is
            // sent straight to the profile page, not to the returnUrl it asked for.
            Assert.Equal("/user/profile", Location(await client.GetAsync("/authorization/login?returnUrl=%2Fx")));
            // A fresh client with a foreign returnUrl still ends on the profile page.
            Assert.Equal("/user/profile", Location(await ClientSignIn(site.Client(), url, user.Email, clientId.ToString(), "http://evil.example.test/")));
        }

        [Fact]
        public async Task UserWithoutAccessToTheClientIsDeniedButNotForTheInternalClient()
        {
            var email = site.AddUser("client-outsider@t.test", Password).Email;
            var clientId = site.AddTenant("http://client-no-access.example.test", "s").ToString();
            var denied = await (await ClientSignIn(site.Client(), "/authorization/login?client_id=" + clientId, email, clientId, "/x")).Content.ReadAsStringAsync();
            Assert.Contains("<h1>Access denied</h1>", denied);
            Assert.Contains("does not have access to http://client-no-access.example.test", denied);
            // The same outsider signing in through the internal client id reaches the requested
            // "/x", so the denial above applies only to tenant clients.
            Assert.Equal("/x", Location(await ClientSignIn(site.Client(), "/authorization/login?client_id=" + InternalClientId, email, InternalClientId, "/x")));
        }

        [Fact]
        public async Task SignOutClearsTheCookiesAndReturnsToLogin()
        {
            site.AddUser("signout@t.test", Password);
            var client = site.Client();
            await site.SignIn(client, "signout@t.test", Password);
            var response = await client.GetAsync("/accounts/logout");
            Assert.Equal("/login", Location(response));
            // Each cookie name followed by "=;" shows the cookie being set to an empty value,
            // which is how this response clears it.
            Assert.All(new[] { ".ASPXAUTH=;", ".AspNet.Cookies=;", "user_session=;" }, name => Assert.Contains(name, Cookies(response)));
            // Right after sign-out, the sign-in page answers 200 directly for this client.
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/login")).StatusCode);
        }

        [Fact]
        public async Task SignOutRedirectsAsTheCallerAsks()
        {
            // Registers other.example.test as the user's tenant, so that its address counts as a
            // return target; evil.example.test is never registered.
            site.AddTenant("http://other.example.test", "s", site.AddUser("signout-redirect@t.test", Password).UserId);
            var client = site.Client();
            await site.SignIn(client, "signout-redirect@t.test", Password);
            // With no returnUrl, /accounts/logout redirects to the referrer, and the referrer's
            // query string "?x=1" is dropped.
            Assert.Equal("http://other.example.test/page", await Referred(client, "/accounts/logout", "http://other.example.test/page?x=1"));

            // Signs in again because the previous sign-out cleared this client's session.
            await site.SignIn(client, "signout-redirect@t.test", Password);
            var bye = await client.GetAsync("/authorization/logout?returnUrl=" + Uri.EscapeDataString("http://other.example.test/bye"));
            Assert.Equal("http://other.example.test/bye", Location(bye));
            // A returnUrl on an unregistered host, and no returnUrl at all, both produce a Bad
            // Request page.
            Assert.Contains("<h1>Bad Request</h1>", await client.GetStringAsync("/authorization/logout?returnUrl=" + Uri.EscapeDataString("http://evil.example.test/bye")));
            Assert.Contains("<h1>Bad Request</h1>", await client.GetStringAsync("/authorization/logout"));
            var oauth = await client.GetAsync("/oauth/logout?redirect_uri=" + Uri.EscapeDataString("http://other.example.test/bye"));
            // /oauth/logout hands its redirect_uri on to /authorization/logout as an escaped
            // returnUrl.
            Assert.Equal("/authorization/logout?returnUrl=http%3A%2F%2Fother.example.test%2Fbye", Location(oauth));

            // From the access-denied page of a sign-in for authorize: back to authorize, the state's case restored.
            var from = site.BaseUrl + "/authorization/login?returnurl=%2foauth%2fv1%2fauthorize%26client_id%3dabc%26state%3dxyz";
            // The referrer carries the authorize address in returnurl with lower-case escapes and
            // state "xyz". The expected redirect is that address made absolute on the site's base
            // URL, with state replaced by the query's "XyZ".
            Assert.Equal(site.BaseUrl + "/oauth/v1/authorize?client_id=abc&state=XyZ", await Referred(client, "/accounts/logout?returnOAuth=1&state=XyZ", from));
        }

        [Fact]
        public async Task ForgotPasswordStoresAndMailsAResetCode()
        {
            var user = site.AddUser("forgot-local@t.test", Password);
            var client = site.Client();
            // A GET shows the form; a POST with a known local email shows the confirmation page.
            Assert.Contains("<h1>Forgot password</h1>", await client.GetStringAsync("/accounts/recover"));
            Assert.Contains("<h1>Check your email</h1>", await Text(client, "/accounts/recover", "email", user.Email));
            // The reset code is read from the user row after the post. The test then waits for a
            // mail holding that code, whose link carries the user id and the code with the
            // ampersand escaped as "&amp;".
            var code = (string)Scalar("SELECT ResetPasswordCode FROM IdP_User WHERE Id = @p0", user.UserId);
            Assert.Contains("/accounts/forgot-password/change-password?userid=" + user.UserId + "&amp;recoverycode=" + code, site.Mail.WaitFor(user.Email, code));
        }

        [Fact]
        public async Task ForgotPasswordAnswersOtherAccountsAndResends()
        {
            var client = site.Client();
            var azure = site.AddUser("forgot-azure@t.test", Password);
            var windows = site.AddUser("forgot-windows@t.test", Password);
            // Moves the two users to directory types 2 and 3, which the asserts below answer with
            // directory-specific messages.
            Exec("UPDATE IdP_User SET DirectoryTypeId = 2 WHERE Id = @p0", azure.UserId);
            Exec("UPDATE IdP_User SET DirectoryTypeId = 3 WHERE Id = @p0", windows.UserId);
            Assert.Contains("Unable to find your account", await Text(client, "/accounts/recover", "email", "forgot-nobody@t.test"));
            Assert.Contains("Azure AD account password", await Text(client, "/accounts/recover", "email", azure.Email));
            Assert.Contains("Windows AD account password", await Text(client, "/accounts/recover", "email", windows.Email));
            // An empty email renders no error span.
            Assert.DoesNotContain("class=\"error\"", await Text(client, "/accounts/recover", "email", ""));

            // The resend redirects to the code-confirmation page, with the false flag echoed back
            // as "False".
            var resent = await client.GetAsync("/accounts/resend-forgot-password-mail?userId=" + windows.UserId + "&isAccountActivation=false");
            Assert.Equal("/accounts/forgot-password/code-confirmation?isAccountActivation=False&userId=" + windows.UserId, Location(resent));
            // Reads the code again after the resend, because the awaited mail must contain the
            // code now stored.
            Assert.NotNull(site.Mail.WaitFor(windows.Email, (string)Scalar("SELECT ResetPasswordCode FROM IdP_User WHERE Id = @p0", windows.UserId)));
        }

        [Fact]
        public async Task MailedResetLinkSetsTheNewPassword()
        {
            var user = site.AddUser("reset-link@t.test", Password);
            var client = site.Client();
            // Starts recovery, which mails a link containing "change-password".
            await Post(client, "/accounts/recover", "email", user.Email);
            // The mailed link answers with a redirect; following its Location gives the form whose
            // hidden recoveryCode field is scraped next.
            var form = await client.GetStringAsync((await client.GetAsync(MailedLink(user.Email, "change-password"))).Headers.Location);
            var code = Regex.Match(form, "name=\"recoveryCode\" value=\"([^\"]+)\"").Groups[1].Value;
            // Posts an empty token and a foreign returnUrl; the update still redirects to /login.
            var updated = await Post(client, "/accounts/updatepassword", "userId", user.UserId.ToString(), "recoveryCode", code, "token", "", "returnUrl", "http://evil.example.test/", "password", "Changed#456");
            Assert.Equal("/login", Location(updated));
            Assert.True(await SignsIn(user.Email, "Changed#456"));
            // The old password is now refused, and the page shows the wrong-password message.
            Assert.Contains("Invalid password.", await (await site.SignIn(site.Client(), user.Email, Password)).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ExpiredInvalidAndWrongResetCodesAreRefused()
        {
            var user = site.AddUser("reset-refused@t.test", Password);
            var client = site.Client();
            // Stores the known code "old" with an expiry one hour in the past.
            Exec("UPDATE IdP_User SET ResetPasswordCode = 'old', ActivationExpirationDate = @p0 WHERE Id = @p1", DateTime.UtcNow.AddHours(-1), user.UserId);
            // The matching code past its expiry reports "expired", while a code that does not
            // match reports "invalid".
            Assert.Contains("Your link has expired.", await client.GetStringAsync("/accounts/reset-password?userid=" + user.UserId + "&recoverycode=old"));
            Assert.Contains("Your link is invalid.", await client.GetStringAsync("/accounts/reset-password?userid=" + user.UserId + "&recoverycode=other"));
            var wrong = await Post(client, "/accounts/updatepassword", "userId", user.UserId.ToString(), "recoveryCode", "other", "password", "x");
            // A failed update sends the user back to the reset page with the posted id and code
            // and isAccountActivate=False.
            Assert.Equal("/accounts/reset-password?userId=" + user.UserId + "&recoveryCode=other&isAccountActivate=False", Location(wrong));
        }

        [Fact]
        public async Task ActivationLinkLeadsToCreatePasswordWhichActivatesTheUserAndTenantCopies()
        {
            var user = Pending("activation@t.test");
            // Passes null for the first user position and the user for the second, and the test
            // then reads the tenant's own database.
            var clientId = site.AddTenant("http://activation.example.test", "s", null, user.UserId);
            // Opens the tenant's database through the connection string stored on its
            // IdP_TenantInfo row.
            var tenantDb = new SqliteDataProvider((string)Scalar("SELECT ConnectionString FROM IdP_TenantInfo WHERE Id = @p0", clientId));
            // Seeds an inactive, unactivated copy of the user, with the same id and email, in the
            // tenant database.
            tenantDb.ExecuteNonQuery(new SqlQuery("INSERT INTO IdP_User (Id, Email, IsActive, IsActivated) VALUES (@p0, @p1, 0, 0)", user.UserId, user.Email));
            var client = site.Client();
            // With "form-submit" set, recovery for an unactivated user shows the activation page
            // and mails an activation link.
            Assert.Contains("<h1>Activate your account</h1>", await Text(client, "/accounts/recover", "email", user.Email, "form-submit", "true"));

            // Follows the mailed link's redirect to the create-password form and scrapes its
            // hidden token.
            var form = await client.GetStringAsync((await client.GetAsync(MailedLink(user.Email, "accounts/activate"))).Headers.Location);
            var token = Regex.Match(form, "name=\"token\" value=\"([^\"]+)\"").Groups[1].Value;
            // Uses an empty recovery code together with the token; that combination completes the
            // activation instead of a reset.
            var done = await Post(client, "/accounts/updatepassword", "userId", user.UserId.ToString(), "recoveryCode", "", "token", token, "returnUrl", "", "password", "Created#789");
            Assert.Equal("/login", Location(done));
            Assert.True(await SignsIn(user.Email, "Created#789"));
            // Reads the first row of the tenant database, which is the copy inserted above, until
            // its IsActive becomes true.
            Assert.True(Eventually(() => Convert.ToBoolean(tenantDb.ExecuteReaderQuery(new SqlQuery("SELECT IsActive FROM IdP_User")).DataTable.Rows[0][0])));
        }

        [Fact]
        public async Task ActivationOfAPendingTenantActivatesItsOwnerAndSignsIn()
        {
            var user = Pending("pending-tenant-owner@t.test");
            var clientId = site.AddTenant("http://pending-tenant.example.test", "s", user.UserId);
            // TenantStatus 0 with an expiry one day ahead makes the tenant pending.
            Exec("UPDATE IdP_TenantInfo SET TenantStatus = 0, ActivationExpirationDate = @p0 WHERE Id = @p1", DateTime.UtcNow.AddDays(1), clientId);
            // CallBackUri is where the activated owner is sent later; the posted ActivationCode
            // "code" matches the one that Pending stored.
            var sent = await Text(site.Client(), "/accounts/resenduseractivationcode", "Subdomain", "pending-tenant", "TenantEmail", user.Email, "ActivationCode", "code", "TenantId", clientId.ToString(), "CallBackUri", "http://pending-tenant.example.test/welcome");
            Assert.Contains("A new activation email has been sent to " + user.Email, sent);
            var code = (string)Scalar("SELECT ActivationCode FROM IdP_User WHERE Id = @p0", user.UserId);
            // Copies the user's new activation code onto the tenant row, so that both hold the
            // same code before the mailed link is followed.
            Exec("UPDATE IdP_TenantInfo SET ActivationCode = @p0 WHERE Id = @p1", code, clientId);

            var response = await site.Client().GetAsync(MailedLink(user.Email, "accounts/activate"));
            Assert.Equal("http://pending-tenant.example.test/welcome", Location(response));
            // The auth cookie must carry a non-empty value up to its first ";".
            Assert.Matches("\\.ASPXAUTH=[^;]+;", Cookies(response));
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT TenantStatus FROM IdP_TenantInfo WHERE Id = @p0", clientId)));
            Assert.True(Convert.ToBoolean(Scalar("SELECT IsActive FROM IdP_User WHERE Id = @p0", user.UserId)));

            // A return address that is not a client site's: the owner goes to the profile page instead.
            Exec("UPDATE IdP_TenantInfo SET TenantStatus = 0 WHERE Id = @p0", clientId);
            // The tenant is reset to pending first; the link is then rebuilt with the escaped
            // callback swapped for an unregistered host.
            var foreign = MailedLink(user.Email, "accounts/activate").Replace(Uri.EscapeDataString("http://pending-tenant.example.test/welcome"), Uri.EscapeDataString("http://evil.example.test/"));
            Assert.Equal("/user/profile", Location(await site.Client().GetAsync(foreign)));
        }

        [Fact]
        public async Task ExpiredUsedAndInvalidActivationLinksShowTheirPages()
        {
            var user = Pending("activation-pages@t.test");
            var client = site.Client();
            // Triggers the activation mail whose link the checks below reuse.
            await Post(client, "/accounts/recover", "email", user.Email, "form-submit", "true");
            var link = MailedLink(user.Email, "accounts/activate");
            Assert.Contains("Your activation link is invalid.", await client.GetStringAsync("/accounts/activate?token=forged"));
            // Moves the expiry into the past after the mail is sent, so the genuine link now
            // counts as expired.
            Exec("UPDATE IdP_User SET ActivationExpirationDate = @p0 WHERE Id = @p1", DateTime.UtcNow.AddHours(-1), user.UserId);
            Assert.Contains("Your activation link has expired.", await client.GetStringAsync(link));
            // The token is taken from the link as it stands, escapes included, and sent to
            // create-password, which words the same expiry as a verification link.
            var token = Regex.Match(link, "token=([^&]+)").Groups[1].Value;
            Assert.Contains("Your verification link has expired.", await client.GetStringAsync("/accounts/create-password?userid=" + user.UserId + "&token=" + token));
            Exec("UPDATE IdP_User SET IsActive = 1 WHERE Id = @p0", user.UserId);
            // The expiry is still past, yet an active user gets the already-activated page, so
            // that check wins over the expiry.
            Assert.Contains("Your account has already been activated.", await client.GetStringAsync(link));
        }

        [Fact]
        public async Task EmailValidationLeadsInactiveUsersToActivationAndSavePasswordActivates()
        {
            var user = Pending("validate-pending@t.test");
            site.AddUser("validate-active@t.test", Password);
            var client = site.Client();
            // An inactive local user gets JSON holding the verification action; the posted
            // callBackUri is not echoed back.
            Assert.Equal("{\"isActive\":false,\"directoryType\":1,\"action\":\"/accounts/email-verification\"}", await Text(client, "/accounts/validateemail", "email", user.Email, "callBackUri", "http://validate-email.example.test/"));
            // The verification page, asked for with no email in the query, names the address this
            // client posted just before.
            Assert.Contains("Your account " + user.Email + " is not activated yet.", await client.GetStringAsync("/accounts/email-verification"));
            Assert.Equal("{\"isActive\":true,\"directoryType\":1}", await Text(client, "/accounts/validateemail", "email", "validate-active@t.test"));
            Assert.Equal("{\"isActive\":false}", await Text(client, "/accounts/validateemail", "email", "validate-nobody@t.test"));

            // Without a token, savepasswordactivate answers "Failure" for both an empty and a real
            // password.
            Assert.Equal("Failure", await Text(client, "/accounts/savepasswordactivate", "UserId", user.UserId.ToString(), "Password", ""));
            Assert.Equal("Failure", await Text(client, "/accounts/savepasswordactivate", "UserId", user.UserId.ToString(), "Password", "Saved#111"));
            await Post(client, "/accounts/recover", "email", user.Email, "form-submit", "true");
            var token = Regex.Match(MailedLink(user.Email, "accounts/activate"), "token=([^&]+)").Groups[1].Value;
            // With the mailed token, the same request answers "True" and activates the user.
            Assert.Equal("True", await Text(client, "/accounts/savepasswordactivate", "UserId", user.UserId.ToString(), "Password", "Saved#111", "token", token));
            Assert.True(await SignsIn(user.Email, "Saved#111"));
        }

        // An inactive user not yet activated, with activation code "code".
        private User Pending(string email)
        {
            var user = site.AddUser(email, Password, isActive: false);
            // The expiry one day ahead keeps the code valid; tests that need an expired link move
            // it to the past themselves.
            Exec("UPDATE IdP_User SET IsActivated = 0, ActivationCode = 'code', ActivationExpirationDate = @p0 WHERE Id = @p1", DateTime.UtcNow.AddDays(1), user.UserId);
            return user;
        }

        /// <summary>
        /// pairs alternates field names and values, and SiteFixture.Form turns them into the form
        /// body.
        /// </summary>
        private static Task<HttpResponseMessage> Post(HttpClient client, string url, params string[] pairs) => client.PostAsync(url, SiteFixture.Form(pairs));

        /// <summary>
        /// Always posts the shared Password with remember set to false.
        /// </summary>
        private static Task<HttpResponseMessage> ClientSignIn(HttpClient client, string url, string email, string clientId, string returnUrl) =>
            Post(client, url, "email", email, "password", Password, "remember", "false", "returnUrl", returnUrl, "clientId", clientId);

        private static async Task<string> Text(HttpClient client, string url, params string[] pairs) => await (await Post(client, url, pairs)).Content.ReadAsStringAsync();

        // The redirect address of a GET sent with that referrer.
        private static async Task<string> Referred(HttpClient client, string url, string referrer)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Referrer needs an absolute address; new Uri throws on a relative string.
            request.Headers.Referrer = new Uri(referrer);
            return Location(await client.SendAsync(request));
        }

        /// <summary>
        /// A response without a Location header throws here, so a missing redirect fails the test
        /// at that point.
        /// </summary>
        private static string Location(HttpResponseMessage response) => response.Headers.Location.ToString();

        /// <summary>
        /// A successful sign-in answers 302 Found, while a refused one renders the page again.
        /// </summary>
        private async Task<bool> SignsIn(string email, string password) => (await site.SignIn(site.Client(), email, password)).StatusCode == HttpStatusCode.Found;

        /// <summary>
        /// Fails the test unless the provider reports a true Status.
        /// </summary>
        private void Exec(string sql, params object[] values) => Assert.True(site.Db.ExecuteNonQuery(new SqlQuery(sql, values)).Status);

        /// <summary>
        /// Returns the first column of the first row, and throws when the query returns no rows.
        /// </summary>
        private object Scalar(string sql, params object[] values) => site.Query(sql, values).Rows[0][0];

        /// <summary>
        /// Joins every Set-Cookie header with newlines, or returns an empty string when there is
        /// none, so Contains checks see all the cookies at once.
        /// </summary>
        private static string Cookies(HttpResponseMessage response) => string.Join("\n", response.Headers.TryGetValues("Set-Cookie", out var values) ? values : new string[0]);

        // The first link with that text in the mail to that address.
        private string MailedLink(string to, string contains) => WebUtility.HtmlDecode(Regex.Match(site.Mail.WaitFor(to, contains), "href=\"([^\"]*" + contains + "[^\"]*)\"").Groups[1].Value);

        /// <summary>
        /// Checks up to 50 times, 100 ms apart, which is about five seconds, then returns one final
        /// check. A condition that is true at once returns after two calls.
        /// </summary>
        private static bool Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            return condition();
        }
    }
}
