/*
 * Runs interactive sign-in and sign-out for the identity provider's MVC site: local email and
 * password login, Azure AD login through OWIN challenges, the matching logout, a cookie-consent
 * endpoint and an admin-only app-domain restart. A GET to Login either re-signs an already
 * authenticated user or renders the login page, and on the way it may hand off to ExternalLogin,
 * OAuth or OpenID login according to flags carried in the saved redirect_uri. A POST to Login
 * encrypts the credentials with the request's IP address, passes them to AccountModel.LogOn and
 * maps the returned status text to a cookie sign-in or to error fields on the login view.
 * ExternalLogin issues the OWIN challenge, and LoginCallbackAzureADFS later reads the
 * "ExternalCookie" identity, matches it to a stored user by object identifier and sets the same
 * login cookies as the local path. The return URL travels between these actions through TempData
 * and Session["returnUrl"], so the order of calls across requests matters.
 */
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Encryption;
using Syncfusion.Server.Base.Helpers;
using Syncfusion.Server.Base.Logger;
using Syncfusion.Server.IdentityProvider.ActionFilters;
using Syncfusion.Server.IdentityProvider.CustomFilterAttribute;
using Syncfusion.Server.IdentityProvider.Models;
using Syncfusion.Server.IdentityProvider.SessionData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using System.Web.UI;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.IdentityModel.Protocol.Extensions;
using Newtonsoft.Json;
using Microsoft.Owin.Security.Notifications;


namespace Syncfusion.Server.IdentityProvider.Controllers
{
    /// <summary>
    /// MVC controller whose actions share the crypto, account and user helpers below; every helper
    /// is created per controller instance, so nothing is kept between requests except what goes
    /// into TempData, Session and cookies.
    /// </summary>
    public class AuthorizationController : BaseController
    {
        /// <summary>
        /// Settings helper used for the admin check that picks the default landing page after
        /// login.
        /// </summary>
        private GlobalAppSettings _globalAppSettings;

        // Controller level obj initializ
        private readonly TokenCryptography _tokenCryptography = new TokenCryptography(Syncfusion.Server.Base.DataClasses.CryptoService.Keys.TokenCryptoServiceKeys.KeyBytes, Syncfusion.Server.Base.DataClasses.CryptoService.Keys.TokenCryptoServiceKeys.InitVectorBytes);
        /// <summary>
        /// Performs the logon call and sets the login and language cookies after a successful
        /// sign-in; also supplies per-client login logos.
        /// </summary>
        private readonly AccountModel _accountModel = new AccountModel();
        /// <summary>
        /// User lookups by id, email, external id and directory type, used by every login path and
        /// by logout.
        /// </summary>
        private readonly UserManagement _userManagement = new UserManagement();

        /// <summary>
        /// Creates a fresh settings instance for each controller instance, and so for each request
        /// that MVC serves with it.
        /// </summary>
        public AuthorizationController()
        {
            _globalAppSettings = new GlobalAppSettings();
        }

        #region ---------------- External Login process

        /// <summary>
        /// Sends a request to the AD FS Authentication service.
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="returnUrl"></param>
        /// <param name="clientId"></param>
        /// <param name="email"></param>
        /// <returns></returns>
        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public ActionResult ExternalLogin(string provider, string returnUrl, string clientId, string email)
        {
            // Request a redirect to the external login provider
            IOwinContext context = Request.GetOwinContext();

            #region Azure ADFS

            // Only the "Azure ADFS" provider name (any case) triggers a challenge; any other name
            // falls through to the bare 401 below without a redirect.
            if (provider.Equals("Azure ADFS",
                    StringComparison.OrdinalIgnoreCase))
            {
                // After the external provider authenticates the user, OWIN returns the browser to
                // LoginCallbackAzureADFS with provider, returnurl and clientid URL-encoded into
                // the query string; IsPersistent makes the resulting external cookie outlive the
                // browser session.
                AuthenticationProperties properties = new AuthenticationProperties
                {
                    RedirectUri = Url.Action("LoginCallbackAzureADFS", "Authorization") +
                                  "?provider=" + Url.Encode(provider) + "&returnurl=" + Url.Encode(returnUrl) +
                                  "&clientid=" + Url.Encode(clientId),
                    IsPersistent = true
                };

                // The email is optional and only serves to prefill the account at the provider.
                if (!string.IsNullOrWhiteSpace(email))
                {
                    try
                    {
                        // The hint is attached only when the stored user belongs to the Azure AD
                        // directory; local or other directory users get a plain challenge.
                        if (_userManagement.GetUserDetail_ByEmail(email).DirectoryTypeId
                            == Base.DataClasses.DirectoryType.AzureAD)
                        {
                            // Stored in the authentication properties dictionary under
                            // "login_hint", where it travels with the challenge to the OpenID
                            // Connect middleware.
                            properties.Dictionary.Add("login_hint", email);
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure of the lookup, such as an unknown email, is only logged at
                        // info level, and the challenge still goes ahead without a hint.
                        Syncfusion.Server.Base.Logger.LogExtension.LogInfo(string.Empty, "Not a Azure Ad Email Id - " + email,
                            System.Reflection.MethodInfo.GetCurrentMethod());
                    }
                }

                // Registers the challenge; the OWIN middleware acts on it when it sees the 401
                // status returned below and turns that into a redirect to the provider.
                context.Authentication.Challenge(properties, provider);
            }
            #endregion

            // Keeps forms authentication from rewriting the 401 into its own login-page redirect,
            // which would hide the OWIN challenge.
            HttpContext.Response.SuppressFormsAuthenticationRedirect = true;
            // The 401 is what the challenge middleware watches for; without a registered challenge
            // the client just receives this status.
            return new HttpUnauthorizedResult();
        }

        /// <summary>
        /// Sends a request to the AD FS Authentication service.
        /// </summary>
        /// <param name="returnUrl"></param>
        /// <param name="clientId"></param>
        /// <returns></returns>
        [AllowAnonymous]
        public ActionResult ExternalLogin(string returnUrl, string clientId)
        {
            // GET entry point used by Login when the saved redirect_uri asks for
            // externallogin=azuread; it always uses the Azure provider and passes no email hint.
            return ExternalLogin("Azure ADFS", returnUrl, clientId, string.Empty);
        }

        #endregion

        #region ------------- Syncfusion login process

        /// <summary>
        /// GET login page; it also acts as the dispatcher that forwards to external login flows
        /// when the saved return URL asks for one.
        /// </summary>
        [AllowAnonymous]
        public ActionResult Login()
        {

            // An already authenticated request skips the form and reissues the OWIN cookie for the
            // current user.
            if (HttpContext.User.Identity.IsAuthenticated)
            {
                GlobalAppSettings.SetTimeZone(new Guid());

                // The current principal is cast to ServerPrincipal to read its user id; the stored
                // user's email becomes the Name claim below.
                User user = _userManagement.GetUserByUserId(((ServerPrincipal)HttpContext.User).UserId);

                var ctx = Request.GetOwinContext();
                var authManager = ctx.Authentication;

                // Any non-empty isPersistent form value, whatever its text, makes the cookie
                // persistent; an absent field gives a session cookie.
                bool isPersistent = !string.IsNullOrEmpty(this.Request.Form.Get("isPersistent"));
                // Signs in with a single Name claim under the "Cookies" authentication type, the
                // same type that Logout later signs out.
                authManager.SignIn(new Microsoft.Owin.Security.AuthenticationProperties { IsPersistent = isPersistent }, new List<ClaimsIdentity> { new ClaimsIdentity(new List<Claim> { new Claim(ClaimTypes.Name, user.Email) }, "Cookies") }.ToArray());
                // Request[...] looks across query string, form, cookies and server variables; when
                // no returnUrl is present anywhere the user goes to the profile page.
                if (Request["returnUrl"] != null)
                {
                    // If "ReturnUrl" is set in TempData, Clicked Url has been saved. After login process, the url will redirect as referer url.
                    if (TempData["ReturnUrl"] != null)
                    {
                        // A URL saved in TempData wins over the one kept in Session.
                        return new RedirectResult(TempData["ReturnUrl"].ToString());
                    }
                    else
                    {
                        // Falls back to the session copy and then to the profile page when neither
                        // store holds a URL.
                        return new RedirectResult(HttpContext.Session["returnUrl"]?.ToString() ?? Url.Action("Profilepage", "user"));
                    }
                }
                else
                {
                    return RedirectToAction("Profilepage", "user");
                }
            }
            else
            {
                // Unauthenticated path: prepare the login view state.
                var message = Request.QueryString["Message"];
                // Both fields are set to "none" on every render of the login page, clearing
                // earlier values for the view.
                TempData["password"] = "none";
                TempData["username"] = "none";

                // Only the exact text "success" in the Message query value shows the
                // password-changed notice, e.g. after a password reset redirects here with
                // ?Message=success.
                if (message == "success")
                {
                    TempData["User"] = "[[[Password has been changed successfully.]]]";
                }

                // Reading TempData marks it for removal at the end of this request, so the URL is
                // copied into Session to survive the POST that follows.
                if (TempData["ReturnUrl"] != null)
                {
                    // The TempData value is used for the view's hidden return URL field.
                    ViewBag.ReturnURL = TempData["ReturnUrl"] ??
                                          (HttpContext.Request.Cookies["mobile_cookie"] == null ? string.Empty : HttpContext.Request.Cookies["mobile_cookie"].Value);
                    // Session["returnUrl"] is what the POST Login and LoginCallbackAzureADFS
                    // prefer over their own returnUrl argument.
                    HttpContext.Session["returnUrl"] = TempData["ReturnUrl"];
                }
                else
                {
                    // On later renders, such as after a failed POST, the session copy keeps the
                    // original return URL.
                    ViewBag.ReturnURL = HttpContext.Session["returnUrl"];
                }

                // Every step here parses the decoded request URL; a missing or malformed client_id
                // or redirect_uri throws, the rest of the block is skipped, and the catch below
                // logs it before the plain login view is returned.
                try
                {
                    // To validate client_id in authorize End Point and Redirect Uri
                    string clientId = HttpUtility.ParseQueryString(new Uri(HttpUtility.UrlDecode(Request.Url.AbsoluteUri)).Query).Get("client_id");
                    // The client id comes from the URL-decoded request's query, so it may be null
                    // when the page is opened without OAuth parameters.
                    ViewBag.ClientId = clientId;

                    // Guid.Parse throws when client_id is absent or not a GUID, sending control to
                    // the catch.
                    ViewBag.AuthSettings = new AuthenticationManagement().GetAuthSettingsForTenantLogin(Guid.Parse(clientId));
                    // The wildcard domain of the client's redirect_uri decides which logo is
                    // shown.
                    string wildCardDomain = AppUrlHelpers.GetWildCardDomain(new Uri(HttpUtility.ParseQueryString(new Uri(HttpUtility.UrlDecode(Request.Url.AbsoluteUri)).Query).Get("redirect_uri")));
                    // Logo choice in order: the reporting logo for the "reporting.example"
                    // wildcard domain, then the client's own logo for any non-blank client id
                    // other than the internal app, otherwise the default login logo.
                    ViewBag.LoginLogo = !string.IsNullOrEmpty(wildCardDomain) && wildCardDomain.ToLower() == "reporting.example" ? CloudAppConfig.BoldReportsLoginLogoUrl
                        : ((clientId != CloudAppConfig.InternalAppClientId && !String.IsNullOrWhiteSpace((clientId))) ?
                        _accountModel.GetClientLoginLogo(Guid.Parse(clientId)) : CloudAppConfig.SyncfusionLoginLogoUrl);

                    // Kept for the view so the form can pass the client's redirect_uri back.
                    ViewBag.CallBackUri = HttpUtility.ParseQueryString(new Uri(HttpUtility.UrlDecode(Request.Url.AbsoluteUri)).Query).Get("redirect_uri");

                    // To validate external login any mismatch the redirect to error page
                    string returnedUri = TempData["ReturnUrl"]?.ToString();
                    string redirectUri = !string.IsNullOrWhiteSpace(returnedUri) ? string.IsNullOrWhiteSpace(HttpUtility.ParseQueryString(new Uri(returnedUri).Query).Get("redirect_uri")) ? null : new Uri(HttpUtility.ParseQueryString(new Uri(returnedUri).Query).Get("redirect_uri")).Query : null;
                    // ParseQueryString drops the leading "?", so the example above yields
                    // "azuread"; the value is lower-cased so the comparisons below ignore case.
                    string externalLoginType = !string.IsNullOrWhiteSpace(redirectUri) ? HttpUtility.ParseQueryString(redirectUri).Get("externallogin")?.ToLower() : null;
                    // True only when useglobalprovider is present and equals "true" in any case;
                    // any other or missing value gives false.
                    var useGlobalProvider = !string.IsNullOrWhiteSpace(redirectUri) && !string.IsNullOrWhiteSpace(HttpUtility.ParseQueryString(redirectUri).Get("useglobalprovider")) && HttpUtility.ParseQueryString(redirectUri).Get("useglobalprovider").ToLower() == "true" ? true : false;

                    // External login is chosen only through these flags; without them the normal
                    // login form is rendered.
                    if (!string.IsNullOrWhiteSpace(externalLoginType))
                    {
                        // These TempData values carry the choice to the next request, where the
                        // external login handlers can read them.
                        TempData["useGlobalProvider"] = useGlobalProvider;
                        TempData["tenantId"] = clientId;
                        TempData["isExternalLogin"] = true;

                        // Azure AD goes to the GET ExternalLogin above, passing the full saved URL
                        // as the return URL.
                        if (externalLoginType.Equals("azuread"))
                        {
                            string reUri = TempData["ReturnUrl"].ToString();
                            return RedirectToAction("ExternalLogin", new { returnUrl = reUri, clientId = clientId });
                        }

                        // OAuth passes the tenant and whether the provider is configured globally
                        // or per tenant as the numeric AuthProviderLocation value.
                        if (externalLoginType.Equals("oauth"))
                        {
                            return RedirectToAction("OAuthLogin", "Accounts", new { tenantId = clientId.ToString(), authProviderLocation = (int)(useGlobalProvider ? AuthProviderLocation.Global : AuthProviderLocation.Tenant) });
                        }

                        // OpenID needs no route values because the tenant and provider choice
                        // already sit in TempData.
                        if (externalLoginType.Equals("openid"))
                        {
                            return RedirectToAction("OpenIdLogin", "Accounts");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Parsing failures are expected when the page is opened without OAuth
                    // parameters; they are logged with the full URL and the login view is still
                    // shown.
                    Syncfusion.Server.Base.Logger.LogExtension.LogError(string.Empty,
                        "Error while parsing requested uri", e, System.Reflection.MethodInfo.GetCurrentMethod(),
                        " Requested Url - " + Request.Url.AbsoluteUri);
                }
                // Expires the user_session cookie by giving it an empty value and a past expiry,
                // so the browser drops any earlier session marker before a new login.
                Response.Cookies.Add(new HttpCookie("user_session") { Value = null, Expires = DateTime.UtcNow.AddDays(-1) });
                // The view lives in the Accounts folder, so it is addressed by relative path.
                return View("../Accounts/Login");
            }

        }

        /// <summary>
        /// Form POST for local credentials. Unlike the external POST it has no anti-forgery
        /// attribute; clientId binds to a Guid, so a missing or malformed value fails model
        /// binding.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        public ActionResult Login(string email, string password, string remember, string returnUrl, Guid clientId)
        {
            // Same logo rule as the GET, except the fallback comes from system settings and no
            // reporting-domain case applies.
            ViewBag.LoginLogo = clientId.ToString() != CloudAppConfig.InternalAppClientId && !String.IsNullOrWhiteSpace((clientId.ToString())) ?
                        _accountModel.GetClientLoginLogo(clientId) : GlobalAppSettings.SystemSettings.LoginLogo;

            // A non-null returnUrl is replaced by the session copy when one exists, and null
            // becomes empty: returnUrl "a" with Session "b" gives "b", returnUrl "a" without a
            // session copy gives "a", and null gives "".
            returnUrl = (returnUrl != null) ? (((Session["returnUrl"] != null)) ? Session["returnUrl"].ToString() : returnUrl) : string.Empty;

            // A missing email or password just re-renders the form with no error text.
            if (email != null && password != null)
            {
                string ipAddress = Request.UserHostAddress;

                // Both values are encrypted with the client IP as an extra input, so the logon
                // side must decrypt with the same address.
                var encryptedEmail = _tokenCryptography.Encrypt(email, ipAddress);
                // The password is wrapped in double quotes before the first encryption, e.g. abc
                // becomes "abc" including the quotes, and the bytes are Base64 encoded.
                var encryptedPassword = Convert.ToBase64String(Syncfusion.Server.Base.Cryptography.Encryption("\"" + password + "\""));
                // The Base64 result is then encrypted a second time with the IP, giving two layers
                // on the password against one on the email.
                var userPassword = _tokenCryptography.Encrypt(encryptedPassword, ipAddress);
                Syncfusion.Server.Base.Logger.LogExtension.LogInfo(string.Empty, "Login Encryption done", System.Reflection.MethodInfo.GetCurrentMethod(), " Email - " + email + " Remember - " + remember + " ReturnUrl - " + returnUrl);

                Syncfusion.Server.Base.Logger.LogExtension.LogInfo(string.Empty, "Login API requested", System.Reflection.MethodInfo.GetCurrentMethod());
                // Credentials are packed as "encryptedEmail:encryptedPassword" in UTF-8 and Base64
                // encoded, the same shape as an HTTP Basic authorization value.
                var response = _accountModel.LogOn(Convert.ToBase64String(Encoding.UTF8.GetBytes(encryptedEmail + ":" + userPassword)), ipAddress,null);

                // These checks only log whether the response and its data are present; processing
                // continues below either way.
                if (response != null)
                {
                    Syncfusion.Server.Base.Logger.LogExtension.LogInfo(string.Empty, "Response is not null.", System.Reflection.MethodInfo.GetCurrentMethod());
                    if (response.Data != null)
                    {
                        Syncfusion.Server.Base.Logger.LogExtension.LogInfo(string.Empty, "Data in Response is not null.", System.Reflection.MethodInfo.GetCurrentMethod());
                    }
                    else
                    {
                        Syncfusion.Server.Base.Logger.LogExtension.LogInfo(string.Empty, "Data in Response is null.", System.Reflection.MethodInfo.GetCurrentMethod());
                    }
                }

                // The status text of the logon data decides the outcome; it is compared in lower
                // case.
                var apiResponse = response.Data as ApiData;
                Syncfusion.Server.Base.Logger.LogExtension.LogInfo(string.Empty, "Login Data received", System.Reflection.MethodInfo.GetCurrentMethod(), " Email - " + email + " Remember - " + remember + " ReturnUrl - " + returnUrl);
                Syncfusion.Server.Base.Logger.LogExtension.LogInfo(string.Empty, "Login result is " + apiResponse.StatusText, System.Reflection.MethodInfo.GetCurrentMethod(), " Email - " + email + " Remember - " + remember + " ReturnUrl - " + returnUrl);
                switch (apiResponse.StatusText.ToLower())
                {
                    // Successful logon: set cookies, pick a landing page, then confirm tenant
                    // access before the OWIN sign-in.
                    case "validuser":
                        var user = _userManagement.FindUserByEmail(email);
                        // remember must read "true" or "false" in any case; bool.Parse throws for
                        // other text, including null.
                        bool isPersistent = bool.Parse(remember);
                        // Sets the login cookies with the Local directory type; the client id
                        // string is passed along with the IP.
                        _accountModel.SetLoginCookies(user, isPersistent, Base.DataClasses.DirectoryType.Local, ipAddress, null, clientId.ToString());
                        _accountModel.SetLanguageCookie(user);

                        // An empty URL, the site root, or one rejected by IsAllowedReturnUrl is
                        // replaced by a landing page chosen by role.
                        if (String.IsNullOrWhiteSpace((returnUrl)) || returnUrl == Url.Content("~/") || !IsAllowedReturnUrl(returnUrl))
                        {
                            if (_globalAppSettings.IsAdmin(user.UserId))
                                returnUrl = Url.Action("index", "UserManagement");
                            else
                                returnUrl = Url.Action("Profilepage", "user");
                        }

                        // For an external client, the user must have access to that tenant; the
                        // internal app's client id skips this check.
                        if (clientId != Guid.Parse(CloudAppConfig.InternalAppClientId))
                        {
                            // The login cookies are already set at this point; only the OWIN
                            // sign-in below is withheld when access is denied.
                            if (!new IDPUserManagement().IsUserHasTenantAccess(clientId, email))
                            {
                                ViewBag.ReturnUrl = returnUrl;
                                ViewBag.Email = email;
                                var tenant = new TenantInformationManagement().GetTenantDetails(clientId);
                                // Without a custom domain the tenant link uses DNS, followed by
                                // the identifier prefix and the tenant identifier when one exists,
                                // e.g. DNS "host", prefix "t" and identifier "acme" give
                                // "host/t/acme".
                                if (tenant != null && string.IsNullOrWhiteSpace(tenant.Tenant.CustomDomain))
                                {
                                    if (string.IsNullOrWhiteSpace(tenant.Tenant.TenantIdentifier))
                                        ViewBag.DNS = tenant.Tenant.DNS;
                                    else
                                        ViewBag.DNS = tenant.Tenant.DNS + "/" + CloudAppConfig.TenantIdentifierPrefix + "/" + tenant.Tenant.TenantIdentifier;
                                }
                                else
                                {
                                    // With a custom domain, or when tenant details were not found,
                                    // the custom domain is used the same way; the null-conditional
                                    // operators yield null parts for a missing tenant.
                                    if (string.IsNullOrWhiteSpace(tenant?.Tenant.TenantIdentifier))
                                        ViewBag.DNS = tenant?.Tenant.CustomDomain;
                                    else
                                        ViewBag.DNS = tenant?.Tenant.CustomDomain + "/" + CloudAppConfig.TenantIdentifierPrefix + "/" + tenant?.Tenant.TenantIdentifier;
                                }
                                // Shows the access-denied page with the email, the return URL and
                                // the tenant link gathered above.
                                return View("../Error/AccessDeniedForTenant");
                            }
                        }
                        // The Name claim takes the posted "email" form field directly and uses the
                        // "Cookies" type that Logout signs out.
                        HttpContext.GetOwinContext().Authentication.SignIn(new Microsoft.Owin.Security.AuthenticationProperties { IsPersistent = isPersistent }, new List<ClaimsIdentity> { new ClaimsIdentity(new List<Claim> { new Claim(ClaimTypes.Name, Request.Form["email"]) }, "Cookies") }.ToArray());

                        // A plain redirect, so returnUrl must already be the allowed URL or the
                        // landing page chosen above.
                        return new RedirectResult(returnUrl);

                    // Each failure case below re-renders the login view; the TempData keys choose
                    // which field shows the message, and "inline-block" makes that error element
                    // visible.
                    case "invalidpassword":
                        TempData["currentValue"] = email;
                        TempData["errorUserName"] = string.Empty;
                        TempData["errorPassword"] = apiResponse.Message;
                        TempData["errorUserStatus"] = string.Empty;
                        TempData["errorPasswordStatus"] = "inline-block";
                        ViewBag.ClientId = clientId;
                        ViewBag.ReturnURL = returnUrl;
                        return View("../Accounts/Login");

                    // Throttled users see the message under the username field, and the typed
                    // email is not put back into the form.
                    case "throttleduser":
                        TempData["errorUserName"] = apiResponse.Message;
                        TempData["errorPassword"] = string.Empty;
                        TempData["errorUserStatus"] = "inline-block";
                        ViewBag.ClientId = clientId;
                        ViewBag.ReturnURL = returnUrl;
                        return View("../Accounts/Login");

                    // An unknown email keeps the typed value and shows the message under the
                    // username field.
                    case "invalidmailid":
                        TempData["currentValue"] = email;
                        TempData["errorUserName"] = apiResponse.Message;
                        TempData["errorPassword"] = string.Empty;
                        TempData["errorUserStatus"] = "inline-block";
                        TempData["errorPasswordStatus"] = string.Empty;
                        ViewBag.ClientId = clientId;
                        ViewBag.ReturnURL = returnUrl;
                        return View("../Accounts/Login");

                    // Deactivated users get the same layout as throttled users.
                    case "deactivateduser":
                        TempData["errorUserName"] = apiResponse.Message;
                        TempData["errorPassword"] = string.Empty;
                        TempData["errorUserStatus"] = "inline-block";
                        ViewBag.ClientId = clientId;
                        ViewBag.ReturnURL = returnUrl;
                        return View("../Accounts/Login");
                    // Any other status text shows its message under the username field.
                    default:
                        TempData["errorUserName"] = apiResponse.Message;
                        TempData["errorPassword"] = string.Empty;
                        TempData["errorUserStatus"] = "inline-block";
                        ViewBag.ClientId = clientId;
                        ViewBag.ReturnURL = returnUrl;
                        return View("../Accounts/Login");
                }
            }
            else
            {
                // Keeps the resolved return URL so the next POST still carries it.
                ViewBag.ReturnURL = returnUrl;
                return View("../Accounts/Login");
            }
        }

        #endregion ------- end...

        #region ---------------- External Login process

        /// <summary>
        /// Return point of the Azure challenge started by ExternalLogin; provider, returnUrl and
        /// clientId come from the query string built there.
        /// </summary>
        public ActionResult LoginCallbackAzureADFS(string provider, string returnUrl, string clientId)
        {
            // Used for define  the authentication level for user logged in.
            string ipAddress = Request.UserHostAddress;

            // Same preference for the session copy as the POST Login, then any URL rejected by
            // IsAllowedReturnUrl is replaced by the site root.
            returnUrl = (returnUrl != null) ? (((Session["returnUrl"] != null)) ? Session["returnUrl"].ToString() : returnUrl) : string.Empty;
            returnUrl = IsAllowedReturnUrl(returnUrl) ? returnUrl : Url.Content("~/");

            // Used for signin by using context.Authentication.SignIn(claim)   
            IOwinContext context = Request.GetOwinContext();

            // Retrieves user details from external login authentication.
            AuthenticateResult loginInfo = context.Authentication.AuthenticateAsync("ExternalCookie").Result;

            // Once Signin external user, then external cookie has been invalidate. 
            context.Authentication.SignOut("ExternalCookie");
            // A null result means no external identity was found; the user is just sent to the
            // return URL.
            if (loginInfo != null)
            {
                // Copies the provider claims and adds the provider name as the authentication
                // method.
                List<Claim> claims = loginInfo.Identity.Claims.ToList();
                claims.Add(new Claim(ClaimTypes.AuthenticationMethod, provider));
                // The identity is rebuilt under the "ApplicationCookie" type; its object
                // identifier claim selects the stored user.
                var identity = new ClaimsIdentity(claims, "ApplicationCookie");

                // Retrieves distinct external user's identifier.
                string externalUserId = identity.FindFirst("http://schemas.microsoft.com/identity/claims/objectidentifier").Value;

                // Login into the application using claims 
                context.Authentication.SignIn(identity);

                // Check the user exist into IDP db or not.
                UserManagement userManagement = new UserManagement();
                // The Azure object identifier, not the email, links the external account to a
                // stored user.
                User user = userManagement.FindUserByExternalUserId(externalUserId);
                // Unknown or inactive users get no application cookies and fall through to the
                // not-found flag below.
                if (user != null && user.IsActive)
                {
                    // Check the user has permission to access admin console.
                    bool isAdminUser = _globalAppSettings.IsAdmin(user.UserId);
                    var ctx = Request.GetOwinContext();
                    var authManager = ctx.Authentication;
                    // Persistence follows what the external cookie carried, which ExternalLogin
                    // always sets to true.
                    authManager.SignIn(new Microsoft.Owin.Security.AuthenticationProperties { IsPersistent = loginInfo.Properties.IsPersistent }, new List<ClaimsIdentity> { new ClaimsIdentity(new List<Claim> { new Claim(ClaimTypes.Name, user.Email) }, "Cookies") }.ToArray());
                    // Set login cookies.
                    _accountModel.SetLoginCookies(user, loginInfo.Properties.IsPersistent, Base.DataClasses.DirectoryType.AzureAD, ipAddress, null, clientId);
                    // Language cookie set the same way as in the local login.
                    _accountModel.SetLanguageCookie(user);

                    // Unlike the local POST there is no IsAllowedReturnUrl check here because the
                    // URL was already filtered at the top of the method.
                    if (String.IsNullOrWhiteSpace((returnUrl)) || returnUrl == Url.Content("~/"))
                    {
                        // Redirect the user to profile page if user dosen't have enough permission 
                        // to access the admin console.
                        if (isAdminUser)
                            returnUrl = Url.Action("index", "UserManagement");
                        else
                            returnUrl = Url.Action("Profilepage", "user");
                    }
                    // Successful external login ends here.
                    return new RedirectResult(returnUrl);
                }
                // Display custom message if the user doesn't exist into IDP.
                TempData["IsAdfsUserNotFound"] = "true";
            }
            // Reached for a missing external identity or an unknown or inactive user, still with
            // the filtered return URL.
            return new RedirectResult(returnUrl);
        }

        #endregion ------- end...

        #region ---------- Syncfusion logout process

        /// <summary>
        /// Sign out application or redirect to Azure AD signout page.
        /// </summary>
        /// <param name="returnUrl">Retrieve source application's signout URL.</param>
        /// <returns>Return to client's login URL.</returns>
        public ActionResult Logout(string returnUrl)
        {
            // Any exception in the logout steps is logged and shows the 500 error page instead.
            try
            {
                // Logout only proceeds for a non-empty return URL that passes IsAllowedReturnUrl;
                // otherwise a bad-request page is shown.
                if (!string.IsNullOrEmpty(returnUrl) && IsAllowedReturnUrl(returnUrl))
                {
                    // A request that is no longer authenticated, including the return trip from
                    // the Azure sign-out below, is just forwarded to returnUrl.
                    if (Request.IsAuthenticated)
                    {
                        // Checked before the session is cleared because the user id comes from the
                        // current principal.
                        var isAzureADUser = _userManagement.IsAzureADUser(((ServerPrincipal)HttpContext.User).UserId);

                        // Remove the forms authentication cookie.
                        Session.Abandon();
                        // Clears session state, the forms ticket, the user_session marker and the
                        // OWIN "Cookies" identity in turn, so no local session marker survives.
                        FormsAuthentication.SignOut();
                        Response.Cookies.Add(new HttpCookie("user_session") { Value = null, Expires = DateTime.UtcNow.AddDays(-1) });
                        // This should contain AuthenticationTypes,
                        IOwinContext ctx = Request.GetOwinContext();
                        ctx.Authentication.SignOut("Cookies");

                        // Sign out external login user.
                        if (isAzureADUser)
                        {
                            // Note: This values contains Relying Parties(UTAdmin, OAuthClient etc).
                            List<AuthenticationDescription> authTypes = ctx.Authentication.GetAuthenticationTypes().ToList();
                            // GetAuthenticationTypes can list one type more than once, so
                            // duplicates are removed before the sign-out call.
                            List<string> authTypesList = new List<string>();
                            // Add unique records for AuthenticationTypes.
                            foreach (AuthenticationDescription authType in authTypes)
                            {
                                // List.Contains is an ordinal, case-sensitive comparison here.
                                if (!authTypesList.Contains(authType.AuthenticationType))
                                {
                                    authTypesList.Add(authType.AuthenticationType);
                                }
                            }

                            // This action has invoked when user click "Logout" button.
                            // Returns the absolute path for an action with the Logout action in Oauth  controller.
                            string url = Url.Action("Logout", "Authorization", new { returnUrl = returnUrl }, Request.Url.Scheme);
                            // Signs out of every registered type, the external one included, and
                            // gives the provider an absolute URL back to this action with the same
                            // returnUrl, where the unauthenticated branch finishes the redirect.
                            ctx.Authentication.SignOut(new AuthenticationProperties { RedirectUri = url }, authTypesList.ToArray());
                        }

                        // Local users are sent straight back to the client's URL.
                        return new RedirectResult(returnUrl);
                    }
                    else
                    {
                        // Logs the skipped sign-out together with the authentication state and
                        // return URL.
                        Syncfusion.Server.Base.Logger.LogExtension.LogInfo(string.Empty,
                            "Redirected to client, already logged out from IdentityProvider", System.Reflection.MethodInfo.GetCurrentMethod(),
                            " IsAuthenticated - " + Request.IsAuthenticated.ToString() + " ReturnUrl - " + returnUrl);
                        return new RedirectResult(returnUrl);
                    }
                }
                // Reached only when the return URL is empty or rejected.
                Syncfusion.Server.Base.Logger.LogExtension.LogInfo(string.Empty,
                    "ReturnUrl is empty or not allowed", System.Reflection.MethodInfo.GetCurrentMethod(),
                    " RedirectUri - " + returnUrl);

                // The bracketed texts are passed to the view as they stand.
                ViewBag.Response = "[[[Bad Request]]]";
                ViewBag.ErrorMessage = "[[[We are unable to process your request.]]]";
                return View("../Error/OAuthAccessDenied");
            }
            catch (Exception excep)
            {
                // The exception is logged before the generic error view is returned.
                Syncfusion.Server.Base.Logger.LogExtension.LogError(string.Empty, "Error in Oauth logout", excep, System.Reflection.MethodInfo.GetCurrentMethod());
                return View("../Error/HttpError500");
            }
        }

        #endregion -------- end...

        #region ------------- Common API's

        /// <summary>
        /// To set the cookie
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [AllowAnonymous]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*")]
        public string SetCookieConsent()
        {
            // Success stays at its default unless the cookie is written, so a rejected referrer
            // returns only the message.
            ApiData responseData = new ApiData();
            try
            {
                // Rquest should only come from internal domain
                string requestedHostName = Request.UrlReferrer != null ? Request.UrlReferrer.Authority.ToLowerInvariant() : string.Empty;
                // Accepts a referrer whose lower-cased authority ends with the configured domain
                // name or "reporting.example", or equals the branding domain; a missing referrer
                // gives an empty host and is rejected unless one of those values is empty.
                if (requestedHostName.EndsWith(Syncfusion.Server.Base.GlobalAppSettings.DomainName) || requestedHostName == GlobalAppSettings.BrandingDomain ||
                    requestedHostName.EndsWith("reporting.example"))
                {
                    // To get the host name based on the string count
                    string wildCardDomain = AppUrlHelpers.GetWildCardDomain(Request.Url);
                    // The consent record holds the host that served this request and the UTC time
                    // in sortable "s" format with a trailing Z.
                    var nameValues = new
                    {
                        hostName = Request.Url.Host,
                        acceptedConsent = $"{DateTime.UtcNow:s}Z",
                    };
                    // The JSON text is what gets encrypted, so readers of the cookie must decrypt
                    // and then deserialize it.
                    string consent = Newtonsoft.Json.JsonConvert.SerializeObject(nameValues);
                    // Encrypted with the controller's token cryptography instance, which uses the
                    // fixed crypto key bytes and init vector.
                    string encryptedConsent = _tokenCryptography.DoEncryption(consent);
                    // Setting the Cookie for that domain with all subdomains of cookie
                    HttpContext.Response.Cookies.Add(new HttpCookie("cookie-consent")
                    {
                        Value = encryptedConsent,
                        HttpOnly = true,
                        Expires = DateTime.UtcNow.AddYears(2),
                        Domain = wildCardDomain
                    });
                    // The encrypted value is also returned to the caller as the message, along
                    // with the HttpOnly cookie that lasts two years on the wildcard domain.
                    responseData.Success = true;
                    responseData.Message = encryptedConsent;
                }
                else
                {
                    // Names the rejected host in the response message.
                    responseData.Message = requestedHostName + " domain names was not valid.";
                }
            }
            catch (Exception exp)
            {
                // The exception message is returned to the caller, while the log entry records
                // only that the cookie could not be set.
                responseData.Success = false;
                responseData.Message = exp.Message;
                Syncfusion.Server.Base.Logger.LogExtension.LogInfo(string.Empty, "Failure to set cookie consent", System.Reflection.MethodInfo.GetCurrentMethod());
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(responseData);
        }

        /// <summary>
        /// To unload the app Domain
        /// </summary>
        /// <returns></returns>
        [AdminActionFilter]
        [HttpPost]
        public ActionResult AppDomainUnLoad()
        {
            // Only scheduling the delayed unload can fail here; errors raised inside the unload
            // itself happen later and are not caught by this block.
            try
            {
                // Mono unloads at once and aborts this request: unload once the answer has gone.
                System.Threading.Tasks.Task.Delay(1000).ContinueWith(task => HttpRuntime.UnloadAppDomain());
                // The success answer reports the unload as done although it runs about one second
                // after this response.
                return Json(new
                {
                    success = true,
                    Message = "App domain unloaded successfully"
                });
            }
            catch (Exception exc)
            {
                // Logged at error level with the exception before returning a failure answer.
                Syncfusion.Server.Base.Logger.LogExtension.LogError(string.Empty, "Error in unloading app domain", exc, System.Reflection.MethodInfo.GetCurrentMethod());
                return Json(new
                {
                    success = false,
                    Message = "App domain unloading failed"
                });
            }
        }

        #endregion

    }
}
