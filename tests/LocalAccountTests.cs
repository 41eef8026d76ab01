using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Xunit;

namespace IdentityProvider.Tests
{
    /// <summary>J4 local sign-in, J5 sign-in for a client site, J7 sign-out, J8 forgot password, J9 reset password, J10 account activation.</summary>
    [Collection("site")]
    public class LocalAccountTests
    {
        private const string Password = "Secret#123";
        private const string InternalClientId = "9b2e4c61-5a3f-4d8e-a1b7-6c0f2d9e8a45";
        private readonly SiteFixture site;

        public LocalAccountTests(SiteFixture site)
        {
            this.site = site;
            SqliteDataProvider.SchemaFile = Path.Combine(Paths.Root, "src", "App_Data", "schema.sql");
        }

        [Fact]
        public async Task SignInSetsCookiesAndRecordsTheLogin()
        {
            var user = site.AddUser("j4@example.test", Password);
            var response = await Post(site.Client(), "/login", "email", user.Email, "password", Password, "remember", "false", "returnUrl", "/user/profile");
            Assert.Equal("/user/profile", response.Headers.Location.ToString());
            var cookies = Cookies(response);
            Assert.Contains(".ASPXAUTH=", cookies);
            Assert.Contains("i18n.userlangtag=en-US", cookies);
            Assert.Contains("i18n.userpreferencetag=false", cookies);
            Assert.True(Eventually(() => site.Query("SELECT * FROM IdP_UserLogin WHERE UserId = @p0", user.UserId).Rows.Count == 1));
            Assert.True(Eventually(() => Scalar("SELECT LastLogin FROM IdP_User WHERE Id = @p0", user.UserId) != DBNull.Value));
        }

        [Fact]
        public async Task RefusedSignInsShowTheirMessage()
        {
            site.AddUser("j4-inactive@example.test", Password, isActive: false);
            Exec("UPDATE IdP_User SET IsDeleted = 1 WHERE Id = @p0", site.AddUser("j4-deleted@example.test", Password).UserId);
            site.AddUser("j4-wrong@example.test", Password);
            foreach (var (email, password, message) in new[]
            {
                ("wrong", "wrong", "Invalid password."), ("nobody", Password, "Invalid email address."), ("inactive", Password, "Invalid user."), ("deleted", Password, "Deleted user.")
            })
            {
                Assert.Contains("<span class=\"error\">" + message + "</span>", await Text(site.Client(), "/login", "email", "j4-" + email + "@example.test", "password", password));
            }

            var missing = await Text(site.Client(), "/login", "email", "j4-wrong@example.test");
            Assert.Contains("name=\"password\"", missing);
            Assert.DoesNotContain("class=\"error\"", missing);
        }

        [Fact]
        public async Task ClientSiteSignInShowsItsLogoAndSetsTheCookiesIdentity()
        {
            var user = site.AddUser("j5@example.test", Password);
            var clientId = site.AddTenant("http://j5.example.test", "s", user.UserId, user.UserId);
            var client = site.Client();
            var url = "/authorization/login?client_id=" + clientId + "&redirect_uri=" + Uri.EscapeDataString("http://j5.example.test/cb");
            Assert.Contains("<img src=\"http://j5.example.test/site//get-client-logo\"", await client.GetStringAsync(url));
            var response = await Post(client, url, "email", user.Email, "password", Password, "remember", "false", "returnUrl", "", "clientId", clientId.ToString());
            Assert.Equal("/user/profile", response.Headers.Location.ToString());
            Assert.Contains(".AspNet.Cookies=", Cookies(response));
            Assert.Contains(".ASPXAUTH=", Cookies(response));
        }

        [Fact]
        public async Task UserWithoutAccessToTheClientIsDeniedButNotForTheInternalClient()
        {
            var email = site.AddUser("j5-outsider@example.test", Password).Email;
            var clientId = site.AddTenant("http://j5b.example.test", "s").ToString();
            var denied = await Text(site.Client(), "/authorization/login?client_id=" + clientId, "email", email, "password", Password, "remember", "false", "returnUrl", "/x", "clientId", clientId);
            Assert.Contains("<h1>Access denied</h1>", denied);
            Assert.Contains("does not have access to http://j5b.example.test", denied);
            var inside = await Post(site.Client(), "/authorization/login?client_id=" + InternalClientId, "email", email, "password", Password, "remember", "false", "returnUrl", "/x", "clientId", InternalClientId);
            Assert.Equal("/x", inside.Headers.Location.ToString());
        }

        [Fact]
        public async Task SignOutClearsTheCookiesAndReturnsToLogin()
        {
            site.AddUser("j7@example.test", Password);
            var client = site.Client();
            await site.SignIn(client, "j7@example.test", Password);
            var response = await client.GetAsync("/accounts/logout");
            Assert.Equal("/login", response.Headers.Location.ToString());
            Assert.All(new[] { ".ASPXAUTH=;", ".AspNet.Cookies=;", "user_session=;" }, name => Assert.Contains(name, Cookies(response)));
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/login")).StatusCode);
        }

        [Fact]
        public async Task SignOutRedirectsAsTheCallerAsks()
        {
            site.AddUser("j7-more@example.test", Password);
            var client = site.Client();
            await site.SignIn(client, "j7-more@example.test", Password);
            Assert.Equal("http://other.example.test/page", await Referred(client, "/accounts/logout", "http://other.example.test/page?x=1"));

            await site.SignIn(client, "j7-more@example.test", Password);
            var bye = await client.GetAsync("/authorization/logout?returnUrl=" + Uri.EscapeDataString("http://other.example.test/bye"));
            Assert.Equal("http://other.example.test/bye", bye.Headers.Location.ToString());
            Assert.Contains(".AspNet.Cookies=;", Cookies(bye));
            Assert.Contains("<h1>Bad Request</h1>", await client.GetStringAsync("/authorization/logout"));
            var oauth = await client.GetAsync("/oauth/logout?redirect_uri=" + Uri.EscapeDataString("http://other.example.test/bye"));
            Assert.Equal("/authorization/logout?returnurl=http%3a%2f%2fother.example.test%2fbye", oauth.Headers.Location.ToString());

            // From the access-denied page of a sign-in for authorize: back to authorize, the state's case restored.
            var from = site.BaseUrl + "/authorization/login?returnurl=%2foauth%2fv1%2fauthorize%26client_id%3dabc%26state%3dxyz";
            Assert.Equal(site.BaseUrl + "/oauth/v1/authorize?client_id=abc&state=XyZ", await Referred(client, "/accounts/logout?returnOAuth=1&state=XyZ", from));
        }

        [Fact]
        public async Task ForgotPasswordStoresAndMailsAResetCode()
        {
            var user = site.AddUser("j8@example.test", Password);
            var client = site.Client();
            Assert.Contains("<h1>Forgot password</h1>", await client.GetStringAsync("/accounts/recover"));
            Assert.Contains("<h1>Check your email</h1>", await Text(client, "/accounts/recover", "email", user.Email));
            var code = (string)Scalar("SELECT ResetPasswordCode FROM IdP_User WHERE Id = @p0", user.UserId);
            Assert.Contains("/accounts/forgot-password/change-password?userid=" + user.UserId + "&amp;recoverycode=" + code, Mail(user.Email, code));
        }

        [Fact]
        public async Task ForgotPasswordAnswersOtherAccountsAndResends()
        {
            var client = site.Client();
            var azure = site.AddUser("j8-azure@example.test", Password);
            var windows = site.AddUser("j8-windows@example.test", Password);
            Exec("UPDATE IdP_User SET DirectoryTypeId = @p0 WHERE Id = @p1", DirectoryType.AzureAD, azure.UserId);
            Exec("UPDATE IdP_User SET DirectoryTypeId = @p0 WHERE Id = @p1", DirectoryType.WindowsAD, windows.UserId);
            Assert.Contains("Unable to find your account", await Text(client, "/accounts/recover", "email", "j8-nobody@example.test"));
            Assert.Contains("Azure AD account password", await Text(client, "/accounts/recover", "email", azure.Email));
            Assert.Contains("Windows AD account password", await Text(client, "/accounts/recover", "email", windows.Email));
            Assert.DoesNotContain("class=\"error\"", await Text(client, "/accounts/recover", "email", ""));

            var resent = await client.GetAsync("/accounts/resend-forgot-password-mail?userId=" + windows.UserId + "&isAccountActivation=false");
            Assert.Equal("/accounts/forgot-password/code-confirmation?isAccountActivation=False&userId=" + windows.UserId, resent.Headers.Location.ToString());
            Assert.NotNull(Mail(windows.Email, (string)Scalar("SELECT ResetPasswordCode FROM IdP_User WHERE Id = @p0", windows.UserId)));
        }

        [Fact]
        public async Task MailedResetLinkSetsTheNewPassword()
        {
            var user = site.AddUser("j9@example.test", Password);
            var client = site.Client();
            await Post(client, "/accounts/recover", "email", user.Email);
            var form = await client.GetStringAsync((await client.GetAsync(MailedLink(user.Email, "change-password"))).Headers.Location);
            Assert.Contains("<h1>Reset password</h1>", form);
            var code = Regex.Match(form, "name=\"recoveryCode\" value=\"([^\"]+)\"").Groups[1].Value;
            var updated = await Post(client, "/accounts/updatepassword", "userId", user.UserId.ToString(), "recoveryCode", code, "token", "", "returnUrl", "", "password", "Changed#456");
            Assert.Equal("/login", updated.Headers.Location.ToString());
            Assert.Equal(HttpStatusCode.Found, (await site.SignIn(site.Client(), user.Email, "Changed#456")).StatusCode);
            Assert.Contains("Invalid password.", await (await site.SignIn(site.Client(), user.Email, Password)).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ExpiredInvalidAndWrongResetCodesAreRefused()
        {
            var user = site.AddUser("j9-bad@example.test", Password);
            var client = site.Client();
            Exec("UPDATE IdP_User SET ResetPasswordCode = 'old', ActivationExpirationDate = @p0 WHERE Id = @p1", DateTime.UtcNow.AddHours(-1), user.UserId);
            Assert.Contains("Your link has expired.", await client.GetStringAsync("/accounts/reset-password?userid=" + user.UserId + "&recoverycode=old"));
            Assert.Contains("Your link is invalid.", await client.GetStringAsync("/accounts/reset-password?userid=" + user.UserId + "&recoverycode=other"));
            var wrong = await Post(client, "/accounts/updatepassword", "userId", user.UserId.ToString(), "recoveryCode", "other", "password", "x");
            Assert.Equal("/accounts/reset-password?userId=" + user.UserId + "&recoveryCode=other&isAccountActivate=False", wrong.Headers.Location.ToString());
            Assert.Equal(HttpStatusCode.Found, (await site.SignIn(site.Client(), user.Email, Password)).StatusCode);
        }

        [Fact]
        public async Task ActivationLinkLeadsToCreatePasswordWhichActivatesTheUserAndTenantCopies()
        {
            var user = Pending("j10@example.test");
            var clientId = site.AddTenant("http://j10.example.test", "s", null, user.UserId);
            var tenantDb = new SqliteDataProvider((string)Scalar("SELECT ConnectionString FROM IdP_TenantInfo WHERE Id = @p0", clientId));
            tenantDb.ExecuteNonQuery(new SqlQuery("INSERT INTO IdP_User (Id, Email, IsActive, IsActivated) VALUES (@p0, @p1, 0, 0)", user.UserId, user.Email));
            var client = site.Client();
            Assert.Contains("<h1>Activate your account</h1>", await Text(client, "/accounts/recover", "email", user.Email, "form-submit", "true"));

            var create = (await client.GetAsync(MailedLink(user.Email, "accounts/activate"))).Headers.Location;
            Assert.StartsWith("/accounts/create-password?userid=" + user.UserId + "&token=", create.ToString());
            var form = await client.GetStringAsync(create);
            Assert.Contains("<h1>Create password</h1>", form);
            var token = Regex.Match(form, "name=\"token\" value=\"([^\"]+)\"").Groups[1].Value;
            var done = await Post(client, "/accounts/updatepassword", "userId", user.UserId.ToString(), "recoveryCode", "", "token", token, "returnUrl", "", "password", "Created#789");
            Assert.Equal("/login", done.Headers.Location.ToString());
            Assert.Equal(HttpStatusCode.Found, (await site.SignIn(site.Client(), user.Email, "Created#789")).StatusCode);
            Assert.True(Eventually(() => Convert.ToBoolean(tenantDb.ExecuteReaderQuery(new SqlQuery("SELECT IsActive FROM IdP_User")).DataTable.Rows[0][0])));
        }

        [Fact]
        public async Task ActivationOfAPendingTenantActivatesItsOwnerAndSignsIn()
        {
            var user = Pending("j10-owner@example.test");
            var clientId = site.AddTenant("http://j10b.example.test", "s", user.UserId);
            Exec("UPDATE IdP_TenantInfo SET TenantStatus = 0, ActivationExpirationDate = @p0 WHERE Id = @p1", DateTime.UtcNow.AddDays(1), clientId);
            var sent = await Text(site.Client(), "/accounts/resenduseractivationcode", "Subdomain", "j10b", "TenantEmail", user.Email, "ActivationCode", "code", "TenantId", clientId.ToString(), "CallBackUri", "http://j10b.example.test/welcome");
            Assert.Contains("A new activation email has been sent to " + user.Email, sent);
            var code = (string)Scalar("SELECT ActivationCode FROM IdP_User WHERE Id = @p0", user.UserId);
            Assert.NotEqual("code", code);
            Exec("UPDATE IdP_TenantInfo SET ActivationCode = @p0 WHERE Id = @p1", code, clientId);

            var response = await site.Client().GetAsync(MailedLink(user.Email, "accounts/activate"));
            Assert.Equal("http://j10b.example.test/welcome", response.Headers.Location.ToString());
            Assert.Matches("\\.ASPXAUTH=[^;]+;", Cookies(response));
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT TenantStatus FROM IdP_TenantInfo WHERE Id = @p0", clientId)));
            Assert.Equal(1, site.Query("SELECT * FROM IdP_TenantUser WHERE TenantInfoId = @p0 AND UserId = @p1", clientId, user.UserId).Rows.Count);
            Assert.True(Convert.ToBoolean(Scalar("SELECT IsActive FROM IdP_User WHERE Id = @p0", user.UserId)));
        }

        [Fact]
        public async Task ExpiredUsedAndInvalidActivationLinksShowTheirPages()
        {
            var user = Pending("j10-links@example.test");
            var client = site.Client();
            await Post(client, "/accounts/recover", "email", user.Email, "form-submit", "true");
            var link = MailedLink(user.Email, "accounts/activate");
            Assert.Contains("Your activation link is invalid.", await client.GetStringAsync("/accounts/activate?token=forged"));
            Exec("UPDATE IdP_User SET ActivationExpirationDate = @p0 WHERE Id = @p1", DateTime.UtcNow.AddHours(-1), user.UserId);
            var expired = await client.GetStringAsync(link);
            Assert.Contains("Your activation link has expired.", expired);
            Assert.Contains("name=\"TenantEmail\" value=\"" + user.Email + "\"", expired);
            var token = Regex.Match(link, "token=([^&]+)").Groups[1].Value;
            Assert.Contains("Your verification link has expired.", await client.GetStringAsync("/accounts/create-password?userid=" + user.UserId + "&token=" + token));
            Exec("UPDATE IdP_User SET IsActive = 1 WHERE Id = @p0", user.UserId);
            Assert.Contains("Your account has already been activated.", await client.GetStringAsync(link));
        }

        [Fact]
        public async Task EmailValidationLeadsInactiveUsersToActivationAndSavePasswordActivates()
        {
            var user = Pending("j10-validate@example.test");
            site.AddUser("j10-active@example.test", Password);
            var client = site.Client();
            Assert.Equal("{\"isActive\":false,\"directoryType\":1,\"action\":\"/accounts/email-verification\"}", await Text(client, "/accounts/validateemail", "email", user.Email, "callBackUri", "http://j10.example.test/"));
            Assert.Contains("Your account " + user.Email + " is not activated yet.", await client.GetStringAsync("/accounts/email-verification"));
            Assert.Equal("{\"isActive\":true,\"directoryType\":1}", await Text(client, "/accounts/validateemail", "email", "j10-active@example.test"));
            Assert.Equal("{\"isActive\":false}", await Text(client, "/accounts/validateemail", "email", "j10-nobody@example.test"));

            Assert.Equal("Failure", await Text(client, "/accounts/savepasswordactivate", "UserId", user.UserId.ToString(), "Password", ""));
            Assert.Equal("True", await Text(client, "/accounts/savepasswordactivate", "UserId", user.UserId.ToString(), "Password", "Saved#111"));
            Assert.Equal(HttpStatusCode.Found, (await site.SignIn(site.Client(), user.Email, "Saved#111")).StatusCode);
        }

        // An inactive user not yet activated, with activation code "code".
        private User Pending(string email)
        {
            var user = site.AddUser(email, Password, isActive: false);
            Exec("UPDATE IdP_User SET IsActivated = 0, ActivationCode = 'code', ActivationExpirationDate = @p0 WHERE Id = @p1", DateTime.UtcNow.AddDays(1), user.UserId);
            return user;
        }

        private static Task<HttpResponseMessage> Post(HttpClient client, string url, params string[] pairs) =>
            client.PostAsync(url, new FormUrlEncodedContent(Enumerable.Range(0, pairs.Length / 2).Select(i => new System.Collections.Generic.KeyValuePair<string, string>(pairs[2 * i], pairs[2 * i + 1]))));

        private static async Task<string> Text(HttpClient client, string url, params string[] pairs) => await (await Post(client, url, pairs)).Content.ReadAsStringAsync();

        // The redirect address of a GET sent with that referrer.
        private static async Task<string> Referred(HttpClient client, string url, string referrer)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Referrer = new Uri(referrer);
            return (await client.SendAsync(request)).Headers.Location.ToString();
        }

        private void Exec(string sql, params object[] values) => Assert.True(site.Db.ExecuteNonQuery(new SqlQuery(sql, values)).Status);

        private object Scalar(string sql, params object[] values) => site.Query(sql, values).Rows[0][0];

        private static string Cookies(HttpResponseMessage response) => string.Join("\n", response.Headers.TryGetValues("Set-Cookie", out var values) ? values : new string[0]);

        // The first link with that text in the mail to that address.
        private string MailedLink(string to, string contains) => WebUtility.HtmlDecode(Regex.Match(Mail(to, contains), "href=\"([^\"]*" + contains + "[^\"]*)\"").Groups[1].Value);

        // The decoded text of the first mail to that address containing the text (the sink's lines end in "\n" here, so it keeps the body encoded).
        private string Mail(string to, string contains)
        {
            string found = null;
            Eventually(() =>
            {
                lock (site.Mail.Messages)
                {
                    found = site.Mail.Messages.Where(m => m.Contains("To: " + to)).Select(m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Substring(m.IndexOf("\n\n", StringComparison.Ordinal))))).FirstOrDefault(m => m.Contains(contains));
                }

                return found != null;
            });
            return found;
        }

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
