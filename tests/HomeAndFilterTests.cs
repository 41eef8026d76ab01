/*
 * Tests the site's home redirects, cookie consent, embedding, language choice, app domain unload
 * and session refill over HTTP through SiteFixture, and runs the action filters in process. For
 * the in-process checks, Configure copies the site's configuration into App_Data and initializes
 * the settings. Run builds an HttpContext over a Worker request, sets it as HttpContext.Current,
 * and drives a Probe controller through an Invoker. The Invoker supplies only the given filter and
 * captures the result rather than executing it. Run keeps the context's response in a field so the
 * compression checks can inspect its Filter, and Dispose deletes the copied configuration after
 * each test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using Newtonsoft.Json.Linq;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses.CryptoService.Keys;
using Syncfusion.Server.Base.Encryption;
using Syncfusion.Server.Base.Logger;
using Syncfusion.Server.IdentityProvider.ActionFilters;
using Xunit;

namespace IdentityProvider.Tests
{
    /// <summary>Home, cookie consent, embed and language, app domain unload, filters and routes.</summary>
    [Collection("site")]
    public class HomeAndFilterTests : IDisposable
    {
        private const string Password = "Secret#123";
        private readonly SiteFixture site;
        /// <summary>
        /// Response of the most recent Run call, set only after the invoker has returned.
        /// </summary>
        private HttpResponse response;

        /// <summary>
        /// Destination of Configure's copy, under the test process's base directory.
        /// </summary>
        private static string ConfigCopy => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Configuration.xml");

        public HomeAndFilterTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// xUnit disposes the instance after each test, so the copy made by Configure never
        /// outlives its test.
        /// </summary>
        public void Dispose()
        {
            if (File.Exists(ConfigCopy))
            {
                File.Delete(ConfigCopy);
            }
        }

        [Fact]
        public async Task HomeSendsTheUserToTheirOnlySiteAndAnswersActiveUsers()
        {
            var user = site.AddUser("home@example.test", Password);
            var clientId = site.AddTenant("http://home.example.test", "s", user.UserId, user.UserId);
            // With a single tenant in this state, /sites redirects straight to that tenant's site
            // path.
            site.Query("UPDATE IdP_TenantInfo SET TenantStatus = 2 WHERE Id = @p0", clientId);
            var client = await site.SignedIn(user.Email, Password);
            Assert.Equal("http://home.example.test/site/", (await client.GetAsync("/sites")).Headers.Location.ToString());
            // Both lists are keyed by user id and map to the display name AddUser gives; the home
            // route answers under Data and the accounts route under searchedUser.
            Assert.Equal("Test User", (string)(await Json(client, "/home/getallactivegroupsandusers"))["Data"][user.UserId.ToString()]);
            Assert.Equal("Test User", (string)(await Json(client, "/accounts/getallactivegroupsandusers"))["searchedUser"][user.UserId.ToString()]);
            Assert.Contains("Permission denied", await client.GetStringAsync("/home/permissiondenied"));
        }

        [Theory]
        [InlineData(0, 1)]
        [InlineData(2, 2)]
        public async Task HomeSendsOtherUsersToTheTenantHomepage(int status, int type)
        {
            // Email and URL include the case's numbers, so each case makes distinct rows.
            var user = site.AddUser($"home{status}{type}@example.test", Password);
            var clientId = site.AddTenant($"http://home{status}{type}.example.test", "s", user.UserId, user.UserId);
            site.Query("UPDATE IdP_TenantInfo SET TenantStatus = @p0, TenantTypeId = @p1 WHERE Id = @p2", status, type, clientId);
            var client = await site.SignedIn(user.Email, Password);
            // For these status and type pairs the root redirects to the tenant homepage rather
            // than to the tenant's site.
            Assert.Equal("/manage/homepage", (await client.GetAsync("/")).Headers.Location.ToString());
        }

        [Fact]
        public async Task ConsentEmbedAndLanguage()
        {
            var user = site.AddUser("embed@example.test", Password);
            var client = await site.SignedIn(user.Email, Password);
            // The referrer's host decides acceptance; app.idp.example is accepted, while evil.test
            // is refused in the next test.
            var consent = await Referred(client, "/cookie-consent", "http://app.idp.example/page");
            Assert.True((bool)JObject.Parse(await consent.Content.ReadAsStringAsync())["Success"]);
            var cookie = Cookie(consent, "cookie-consent");
            // The cookie's domain is the request host, not the referrer's host.
            Assert.Contains("domain=127.0.0.1", cookie);
            // The value is the text before the first ';', URL-unescaped; it decrypts with the
            // token keys to JSON whose hostName is the request host.
            var value = Uri.UnescapeDataString(cookie.Split(';')[0].Substring("cookie-consent=".Length));
            Assert.Equal("127.0.0.1", (string)JObject.Parse(new TokenCryptography(TokenCryptoServiceKeys.KeyBytes, TokenCryptoServiceKeys.InitVectorBytes).Decrypt(value))["hostName"]);
            // Holding the consent cookie, this client gets True from validate-cookie for a local
            // referrer.
            Assert.Equal("True", await (await Referred(client, "/accounts/validate-cookie", "http://127.0.0.1:5081/app")).Content.ReadAsStringAsync());

            var embed = await client.GetStringAsync("/embed?ServerUrl=http://127.0.0.1:5081/srv");
            // The embed page echoes the ServerUrl query value in a data attribute.
            Assert.Contains("data-server-url=\"http://127.0.0.1:5081/srv\"", embed);
            Assert.Contains("value=\"eyJ", embed);

            // Anonymous client: the language post sets the i18n cookie and returns returnUrl
            // prefixed with the tag.
            var language = await site.Client().PostAsync("/set-language?langTag=fr-FR&returnUrl=/user/profile", new StringContent(string.Empty));
            Assert.StartsWith("i18n.userlangtag=fr-FR;", Cookie(language, "i18n.userlangtag"));
            Assert.Equal("/fr-FR/user/profile", (string)JObject.Parse(await language.Content.ReadAsStringAsync())["returnUrl"]);
            // Without a verification link, create-password shows the invalid-link text, and the
            // page must contain no "[[[" text.
            var page = await site.Client().GetStringAsync("/accounts/create-password");
            Assert.Contains("Your verification link is invalid.", page);
            Assert.DoesNotContain("[[[", page);
        }

        [Fact]
        public async Task ConsentAndCookieCheckRefuseOtherCallers()
        {
            var client = await site.SignedIn(site.AddUser("consent@example.test", Password).Email, Password);
            var refused = await Referred(client, "/cookie-consent", "http://evil.test/page");
            // The refusal message names the referrer's host, and no consent cookie is set.
            Assert.Equal("evil.test domain names was not valid.", (string)JObject.Parse(await refused.Content.ReadAsStringAsync())["Message"]);
            Assert.Null(Cookie(refused, "cookie-consent"));
            Assert.Equal("False", await (await Referred(client, "/accounts/validate-cookie", "http://evil.test/page")).Content.ReadAsStringAsync());
            // A fresh client without the consent cookie gets False even for the referrer accepted
            // earlier.
            Assert.Equal("False", await (await Referred(site.Client(), "/accounts/validate-cookie", "http://app.idp.example/page")).Content.ReadAsStringAsync());

            var login = await site.Client().GetAsync("/embed?ServerUrl=http://127.0.0.1:5081/srv");
            // The anonymous embed request goes to login with the path and the encoded ServerUrl as
            // ReturnUrl, using lower-case escapes.
            Assert.Equal("/login?ReturnUrl=embed?ServerUrl=http%3a%2f%2f127.0.0.1%3a5081%2fsrv", login.Headers.Location.ToString());
        }

        [Fact]
        public async Task AdminUnloadsTheAppDomainAndTheSiteKeepsServing()
        {
            var client = await site.SignedIn(site.AddUser("unload@example.test", Password, isAdmin: true).Email, Password);
            // While the session lives, a profile request sets no new session cookie.
            Assert.Null(await NewSession(client));
            var unload = await client.PostAsync("/authorization/appdomainunload", new StringContent(string.Empty));
            Assert.True((bool)JObject.Parse(await unload.Content.ReadAsStringAsync())["success"]);
            // Gives the unload time to happen; afterwards a profile request issues a new session
            // cookie while the forms sign-in still holds.
            await Task.Delay(2500);
            Assert.NotNull(await NewSession(client));
        }

        [Fact]
        public async Task OthersMayNotUnloadTheAppDomain()
        {
            var user = await site.SignedIn(site.AddUser("nounload@example.test", Password).Email, Password);
            // A signed-in non-admin gets the permission-denied page, while an anonymous caller is
            // redirected to /login.
            Assert.Contains("Permission denied", await (await user.PostAsync("/authorization/appdomainunload", new StringContent(string.Empty))).Content.ReadAsStringAsync());
            Assert.Equal("/login", (await site.Client().PostAsync("/authorization/appdomainunload", new StringContent(string.Empty))).Headers.Location.ToString());
        }

        [Fact]
        public async Task SessionIsRefilledAndLocalRequestsPassWithoutSsl()
        {
            var user = site.AddUser("avatar@example.test", Password);
            var admin = site.AddUser("sessionadmin@example.test", Password, isAdmin: true);
            // The admin's display name is what the check on the mail looks for.
            site.Query("UPDATE IdP_User SET DisplayName = 'Session Admin' WHERE Id = @p0", admin.UserId);
            // Reset in finally, because the fixture and its settings are shared with the other
            // tests in the collection.
            site.SetSetting("IsSecureConnection", "true");
            try
            {
                // A client without the session cookie: signed in by the forms cookie alone.
                var client = site.Client();
                var signIn = await site.SignIn(client, admin.Email, Password);
                // Cookies are off on this handler, so only the forms cookie added by hand is sent
                // and no session cookie goes with it.
                var forms = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { BaseAddress = new Uri(site.BaseUrl) };
                // Only the name=value part of the cookie, without its attributes.
                forms.DefaultRequestHeaders.Add("Cookie", Cookie(signIn, ".ASPXAUTH").Split(';')[0]);
                var response = await forms.PostAsync("/user/deleteavatar?id=" + user.UserId, new StringContent(string.Empty));
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // Deleting another user's avatar mails that user, and WaitFor returns the mail
                // that names the admin by display name.
                Assert.NotNull(site.Mail.WaitFor(user.Email, "administrator Session Admin."));
            }
            finally
            {
                site.SetSetting("IsSecureConnection", "false");
            }
        }

        [Fact]
        public async Task GeneratedUrlsAreLowercase()
        {
            // Only the path is lower-cased; the state value keeps its case, as the EndsWith check
            // shows.
            var response = await site.Client().GetAsync("/oauth/v1/authorize?client_id=9b2e4c61-5a3f-4d8e-a1b7-6c0f2d9e8a45&redirect_uri=http://127.0.0.1:5081/cb&response_type=code&state=XyZ");
            Assert.StartsWith("/authorization/login?ReturnUrl=", response.Headers.Location.ToString());
            Assert.EndsWith("state%3DXyZ", response.Headers.Location.ToString());
        }

        [Fact]
        public void OwnerAndAdminFiltersCheckTheUser()
        {
            Configure();
            var owner = site.AddUser("owner@example.test", Password);
            var mine = site.AddTenant("http://owned.example.test", "s", owner.UserId);
            // Only the owned tenant is given TenantTypeId 3; the other tenant's owner is a random
            // Guid.
            site.Query("UPDATE IdP_TenantInfo SET TenantTypeId = 3 WHERE Id = @p0", mine);
            var other = site.AddTenant("http://other.example.test", "s", Guid.NewGuid());
            var signedIn = new ServerPrincipal(new GenericIdentity(owner.Email, "Forms"), owner.UserId, owner.Email);
            // Anonymous principal: empty identity name and Guid.Empty as user id.
            var anonymous = new ServerPrincipal(new GenericIdentity(string.Empty), Guid.Empty, null);

            Assert.Equal("login", ((RedirectToRouteResult)Run(new HasOwnerAccess(), anonymous, "/x")).RouteValues["action"]);
            // Without an Id route value the owner filter answers the 404 view; another owner's
            // tenant gives access denied, and the user's own tenant lets Probe's EmptyResult
            // through.
            Assert.Equal("../Error/HttpError404", ((ViewResult)Run(new HasOwnerAccess(), signedIn, "/x")).ViewName);
            Assert.Equal("../Error/AccessDeniedWithoutLayout", ((ViewResult)Run(new HasOwnerAccess(), signedIn, "/x", id: other.ToString())).ViewName);
            Assert.IsType<EmptyResult>(Run(new HasOwnerAccess(), signedIn, "/x", id: mine.ToString()));
            Assert.Equal("login", ((RedirectToRouteResult)Run(new AppAdminActionFilter(), anonymous, "/x")).RouteValues["action"]);
            // A signed-in non-admin gets the permission-denied view, and an admin reaches the
            // action.
            Assert.Equal("../Home/PermissionDenied", ((ViewResult)Run(new AppAdminActionFilter(), signedIn, "/x")).ViewName);
            var admin = site.AddUser("app-admin@example.test", Password, isAdmin: true);
            Assert.IsType<EmptyResult>(Run(new AppAdminActionFilter(), new ServerPrincipal(new GenericIdentity(admin.Email, "Forms"), admin.UserId, admin.Email), "/x"));
        }

        [Fact]
        public void SslAndCompressionFilters()
        {
            var anonymous = new ServerPrincipal(new GenericIdentity(string.Empty), Guid.Empty, null);
            // Reset in finally so the secure-connection setting never leaks into later tests.
            site.SetSetting("IsSecureConnection", "true");
            try
            {
                Configure();
                Assert.Equal($"https://127.0.0.1:{site.Port}/x", ((RedirectResult)Run(new SslActionFilter(), anonymous, "/x", remote: "203.0.113.9")).Url);
                Assert.IsType<EmptyResult>(Run(new SslActionFilter(), anonymous, "/x"));
            }
            finally
            {
                site.SetSetting("IsSecureConnection", "false");
            }

            // With both gzip and deflate accepted, the bundle's response is wrapped in a
            // GZipStream; deflate alone gives a DeflateStream.
            Run(new CompressionActionFilter(), anonymous, "/bundles/a.js", encoding: "gzip, deflate");
            Assert.IsType<GZipStream>(response.Filter);
            Run(new CompressionActionFilter(), anonymous, "/content/images/a.png", encoding: "deflate");
            Assert.IsType<DeflateStream>(response.Filter);
            Run(new CompressionActionFilter(), anonymous, "/login", encoding: "gzip");
            // The login page is not given gzip even when gzip is accepted.
            Assert.IsNotType<GZipStream>(response.Filter);
        }

        // A new session cookie on a profile page: the sessions were lost (the application restarted).
        private static async Task<string> NewSession(HttpClient client)
        {
            var response = await client.GetAsync("/user/profile");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The Set-Cookie value for ASP.NET_SessionId, or null when the response set none.
            return Cookie(response, "ASP.NET_SessionId");
        }

        /// <summary>
        /// Posts an empty body and parses the JSON reply.
        /// </summary>
        private static async Task<JObject> Json(HttpClient client, string url) => JObject.Parse(await (await client.PostAsync(url, new StringContent(string.Empty))).Content.ReadAsStringAsync());

        private static Task<HttpResponseMessage> Referred(HttpClient client, string url, string referrer)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(string.Empty) };
            request.Headers.Referrer = new Uri(referrer);
            return client.SendAsync(request);
        }

        private static string Cookie(HttpResponseMessage response, string name)
        {
            // First Set-Cookie header beginning with the name and '='; null when no header matches
            // or there is no Set-Cookie header.
            return response.Headers.TryGetValues("Set-Cookie", out var cookies) ? Array.Find(System.Linq.Enumerable.ToArray(cookies), c => c.StartsWith(name + "=")) : null;
        }

        // The in-process filters read the site's configuration and database, as the site does.
        private void Configure()
        {
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"));
            // Overwrites any earlier copy; settings initialization must report success before the
            // filters can read settings.
            File.Copy(site.ConfigFile, ConfigCopy, true);
            Assert.True(GlobalAppSettings.InitializeTenantSystemSettings());

            // Logging reads the configuration once; under Mono that fails while an in-process request context is current.
            LogExtension.LogInfo(string.Empty, "Filters run in process", MethodBase.GetCurrentMethod());
        }

        /// <summary>Runs the filter on an action through MVC's action invoker; answers the result it would execute.</summary>
        private ActionResult Run(object filter, IPrincipal user, string page, string id = null, string remote = "127.0.0.1", string encoding = null)
        {
            // The Worker takes the page path without its leading slash, plus the remote address
            // and Accept-Encoding from the parameters.
            var http = new HttpContext(new Worker(page.TrimStart('/'), remote, encoding)) { User = user };
            // Filters read HttpContext.Current, so it is set for this invocation and cleared in
            // finally even when the assertion fails.
            HttpContext.Current = http;
            if (id != null)
            {
                // The owner filter reads Id from the route values.
                http.Request.RequestContext.RouteData.Values["Id"] = id;
            }

            var invoker = new Invoker(filter);
            try
            {
                // InvokeAction returns true once the Index action is found; ValidateRequest is off
                // so request validation is skipped.
                Assert.True(invoker.InvokeAction(new ControllerContext(http.Request.RequestContext, new Probe { ValidateRequest = false }), "Index"));
            }
            finally
            {
                HttpContext.Current = null;
            }

            response = http.Response;
            return invoker.Result;
        }

        /// <summary>
        /// Its only action returns EmptyResult, so getting an EmptyResult back from Run means the
        /// filter let the action run.
        /// </summary>
        private sealed class Probe : Controller
        {
            public ActionResult Index() => new EmptyResult();
        }

        /// <summary>
        /// Hands MVC only the given filter at action scope and records the final result in place of
        /// executing it, so redirects and views come back to the test.
        /// </summary>
        private sealed class Invoker : ControllerActionInvoker
        {
            private readonly object filter;

            public Invoker(object filter) => this.filter = filter;

            public ActionResult Result { get; private set; }

            protected override FilterInfo GetFilters(ControllerContext controllerContext, ActionDescriptor actionDescriptor) => new FilterInfo(new[] { new Filter(filter, FilterScope.Action, null) });

            protected override void InvokeActionResult(ControllerContext controllerContext, ActionResult actionResult) => Result = actionResult;
        }

        /// <summary>
        /// Request for app root "/" with the temp directory as physical path and output discarded;
        /// it overrides the remote address, local port and Accept-Encoding.
        /// </summary>
        private sealed class Worker : SimpleWorkerRequest
        {
            private readonly string remote;
            private readonly string encoding;

            public Worker(string page, string remote, string encoding)
                : base("/", Path.GetTempPath(), page, null, TextWriter.Null)
            {
                this.remote = remote;
                this.encoding = encoding;
            }

            public override string GetRemoteAddress() => remote;

            public override int GetLocalPort() => 80;

            /// <summary>
            /// Only Accept-Encoding is replaced; a null encoding leaves the request without that
            /// header's value.
            /// </summary>
            public override string GetKnownRequestHeader(int index) => index == HeaderAcceptEncoding ? encoding : base.GetKnownRequestHeader(index);
        }
    }
}
