/*
 * Handles the account pages of an identity provider on ASP.NET MVC and OWIN. It covers local
 * password sign-in, Azure AD/ADFS, OpenID Connect and OAuth2 challenges with their callbacks,
 * sign-out, account and tenant activation, password creation and reset, recovery mails, Azure AD
 * user import and the language cookie. State passes between actions through request values,
 * TempData and Session. A recovery or activation link leads to ChangePassword or CreatePassword,
 * whose forms post to UpdatePassword or SavePasswordActivate. ValidateEmail leaves a
 * UserLoginValidator in Session that InvalidUserActivation reads once. Each external login is a
 * challenge followed by a callback, which reads the temporary "ExternalCookie" identity, signs it
 * out, then creates or updates the local user and sets login cookies through AccountModel.
 */
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OpenIdConnect;
using Newtonsoft.Json;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.IdentityProvider.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using Syncfusion.Server.Base.Logger;
using i18n;
using i18n.Helpers;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using Syncfusion.Server.Base.Encryption;
using System.Configuration;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace Syncfusion.Server.IdentityProvider.Controllers
{
    /// <summary>
    /// To manage the Account related actions
    /// </summary>
    public class AccountsController : BaseController
    {
        /// <summary>
        /// Implementing the AccountModel from the model class
        /// </summary>
        private readonly AccountModel _accountModel;

        /// <summary>
        /// Implement the method to get usermanagement
        /// </summary>
        private readonly UserManagement _userManagement = new UserManagement();

        /// <summary>
        /// Implement the method to get tenantinformatiomanagement
        /// </summary>
        private readonly TenantInformationManagement _tenantInformationManagement;

        /// <summary>
        /// property to get the tokencryptography for encryption.
        /// </summary>
        private readonly TokenCryptography _tokenCryptography = new TokenCryptography(Syncfusion.Server.Base.DataClasses.CryptoService.Keys.TokenCryptoServiceKeys.KeyBytes, Syncfusion.Server.Base.DataClasses.CryptoService.Keys.TokenCryptoServiceKeys.InitVectorBytes);

        /// <summary>
        /// globalAppSettings implement the method to get the global settings.
        /// </summary>
        private GlobalAppSettings _globalAppSettings;

        /// <summary>
        /// Initializes a new instance
        /// </summary>
        public AccountsController()
        {
            // MVC builds a new controller for each request, so these helpers are per request.
            // _userManagement and _tokenCryptography are already set by their field initialisers
            // when this body runs.
            _globalAppSettings = new GlobalAppSettings();
            _tenantInformationManagement = new TenantInformationManagement();
            _accountModel = new AccountModel();
        }

        /// <summary>
        /// Get the authentication result of Active Directory user
        /// </summary>
        /// <param name="tenantName">Tenanat name of the user to fetch</param>
        /// <param name="clientId">User client Id</param>
        /// <param name="clientSecret">User client key</param>
        /// <param name="resource">serverside resource</param>
        /// <param name="authenticationEndpoint">Endpoint for login</param>
        /// <returns>Authentication result</returns>
        public static AuthenticationResult GetAuthenticationResult(string tenantName, string clientId, string clientSecret, string resource, string authenticationEndpoint)
        {
            var context = new Microsoft.IdentityModel.Clients.ActiveDirectory.AuthenticationContext(authenticationEndpoint + tenantName, null);

            // Only AdalException is caught here. It is logged and null is returned, so a caller
            // receives null rather than an exception when the client-credential token cannot be
            // acquired.
            try
            {
                // ClientCredential is the credential used when the application authenticates as itself.
                var clientCredential = new ClientCredential(clientId, clientSecret);

                // AcquireToken takes a Client Credential object and acquires a token from the authority on
                // behalf of the application.
                return context.AcquireToken(resource, clientCredential);
            }
            catch (AdalException ex)
            {
                LogExtension.LogError(string.Empty, "Error in fetching groups", ex, System.Reflection.MethodBase.GetCurrentMethod());
                return null;
            }
        }

        #region Public Methods
        /// <summary>
        /// to set password for azure AD users
        /// </summary>
        /// <returns></returns>
        public ActionResult CreatePassword()
        {
            // Validates an account-activation link for a user who must set a password. Any
            // existing session and forms ticket are cleared first, so the page runs with no
            // signed-in identity. All three ViewBag flags are reset before any lookup.
            try
            {
                Session.Abandon();
                FormsAuthentication.SignOut();
                ViewBag.LoginLogo = GlobalAppSettings.SystemSettings.LoginLogo;
                ViewBag.IsAccountActivation = true;
                ViewBag.IsAccountActivated = false;

                // Both userid and token must be present. If either is missing, control skips to
                // the invalid-link message below.
                if (Request["userid"] != null && Request["token"] != null)
                {
                    // Guid.Parse needs a well-formed GUID string. The user is then loaded by that
                    // id so that its activation state and stored code can be compared.
                    Guid userId = Guid.Parse(Request["userid"]);
                    User user = _userManagement.FindUserByUserId(userId);
                    // Set before any checks, so every message view rendered below reflects whether
                    // the account was already activated.
                    ViewBag.IsAccountActivated = user.IsActivated;
                    // UnprotectJwtToken turns the link's token into a result that carries the
                    // activation code. AccountActivation and UpdatePassword use this same call.
                    var jwtValidateResult = _accountModel.UnprotectJwtToken(Request["token"]);

                    // Three outcomes follow. A matching code on a not-yet-activated account leads
                    // to the password form or an expiry message. An already activated account gets
                    // its own message. Anything else, including a mismatched code, falls through
                    // to the invalid-link message.
                    if (jwtValidateResult.ActivationCode.Equals(user.ActivationCode) && !user.IsActivated)
                    {
                        // The deadline is inclusive: a request at exactly
                        // ActivationExpirationDate, compared with DateTime.UtcNow, still gets the
                        // form.
                        if (DateTime.UtcNow <= user.ActivationExpirationDate)
                        {
                            // Copies the httpHeaders and requestUrl values that AccountActivation
                            // put into TempData. TempData entries are dropped once read, so a
                            // reload of this page no longer has them.
                            ViewBag.HttpHeaders = TempData["httpHeaders"];
                            ViewBag.RequestUrl = TempData["requestUrl"];
                            // The ChangePassword view is reused for password creation.
                            // IsCreatepassword switches it into create mode instead of reset mode.
                            ViewBag.IsCreatepassword = true;
                            return View("ChangePassword");
                        }
                        // Uses the i18n library's [[[ ]]] nugget form so the text is translated
                        // when the view is rendered. The same form is used for every user message
                        // in this controller.
                        ViewBag.ValidationMessage = "[[[Your verification link has expired.]]]";
                        return View("ResetPasswordLinkMessage");
                    }
                    if (user.IsActivated)
                    {
                        ViewBag.ValidationMessage = "[[[Your account has already been activated.]]]";
                        return View("ResetPasswordLinkMessage");
                    }
                }

                // Reached when a parameter is missing, the codes do not match, or the user is not
                // activated but the code differs.
                ViewBag.ValidationMessage = "[[[Your verification link is invalid.]]]";
                return View("ResetPasswordLinkMessage");
            }
            catch (ApiException ex)
            {
                ViewBag.IsAccountActivation = true;
                ViewBag.IsAccountActivated = false;
                // Only ApiException is handled. After logging, control falls through to the
                // generic internal-error message below, with both activation flags forced to an
                // activation-mode, not-activated state.
                LogExtension.LogError(string.Empty, "Error while creating password", ex, System.Reflection.MethodBase.GetCurrentMethod());
            }
            // Show some error page
            ViewBag.ValidationMessage = "[[[Internal server error. Please try again.]]]";
            return View("ResetPasswordLinkMessage");
        }

        /// <summary>
        /// Changing the user password
        /// </summary>
        /// <returns></returns>

        public ActionResult ChangePasswordRedirection()
        {
            // Forwards userid and recoverycode unchanged to the GET ChangePassword action, so
            // links to this action go through the same validation.
            return RedirectToAction("ChangePassword", new { userid = Request["userid"], recoverycode = Request["recoverycode"] });
        }

        /// <summary>
        /// Changing the user password
        /// </summary>
        /// <returns></returns>
        public ActionResult ChangePassword()
        {
            // Validates a reset-password link. The trimmed recovery code from the query must equal
            // the user's stored ResetPasswordCode, and the link must not be past its deadline. The
            // session and forms ticket are cleared first.
            try
            {
                Session.Abandon();
                FormsAuthentication.SignOut();

                ViewBag.LoginLogo = GlobalAppSettings.SystemSettings.LoginLogo;
                ViewBag.IsAccountActivation = false;
                ViewBag.IsAccountActivated = false;

                // Both userid and recoverycode are required. Without them the invalid-link message
                // is shown.
                if (Request["userid"] != null && Request["recoverycode"] != null)
                {
                    Guid userId = Guid.Parse(Request["userid"]);
                    User user = _userManagement.FindUserByUserId(userId);
                    ViewBag.IsAccountActivated = user.IsActivated;
                    // Trim(' ') removes only space characters, not tabs or newlines; for example "
                    // ab12 " becomes "ab12". The string == comparison is ordinal and
                    // case-sensitive.
                    if (user.ResetPasswordCode == Request["recoverycode"].Trim(' '))
                    {
                        // The reset link is checked against ActivationExpirationDate, the same
                        // field that bounds activation links in CreatePassword. The deadline is
                        // inclusive.
                        if (DateTime.UtcNow <= user.ActivationExpirationDate)
                        {
                            // Renders the default ChangePassword view with IsAccountActivation
                            // false, so the form works in reset mode.
                            return View();
                        }
                        ViewBag.ValidationMessage = "[[[Your link has expired.]]]";
                        return View("ResetPasswordLinkMessage");
                    }
                }

                ViewBag.ValidationMessage = "[[[Your link is invalid.]]]";
                return View("ResetPasswordLinkMessage");

            }

            catch (ApiException ex)
            {
                ViewBag.IsAccountActivation = false;
                ViewBag.IsAccountActivated = false;
                // Only ApiException is handled here. Logging is followed by the generic error
                // message below.
                LogExtension.LogError(string.Empty, "Error while changing password", ex, System.Reflection.MethodBase.GetCurrentMethod());
            }
            // Show some error page
            ViewBag.ValidationMessage = "[[[Internal server error. Please try again.]]]";
            return View("ResetPasswordLinkMessage");
        }

        /// <summary>
        ///  Shows the Code confirmation page after successful Email submission..
        /// </summary>
        /// <param name="isAccountActivation"></param>
        /// <returns></returns>
        public ActionResult CodeConfirmation(bool isAccountActivation)
        {
            // Shows the page that tells the user a code or link was mailed. isAccountActivation
            // selects the activation wording or the password-reset wording in the view.
            ViewBag.IsAccountActivation = isAccountActivation;
            ViewBag.LoginLogo = GlobalAppSettings.SystemSettings.LoginLogo;
            return View();
        }

        /// <summary>
        /// 	Handles the login with external login provider.
        /// </summary>
        /// <param name="provider">login provider</param> 
        /// <param name="returnUrl">call back</param> 
        /// <param name="email">email id</param> 
        /// <returns></returns>
        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public ActionResult ExternalLogin(string provider, string returnUrl, string email)
        {
            // Only the provider "Azure ADFS" (any letter case) triggers an OWIN challenge. For any
            // other value the action simply returns 401 without a challenge.
            var ctx = Request.GetOwinContext();
            if (provider.Equals("Azure ADFS", StringComparison.OrdinalIgnoreCase))
            {
                // After the external provider signs the user in, OWIN sends the browser to
                // LoginCallbackAzureADFS with provider and returnurl in the query. IsPersistent is
                // read back there as info.Properties.IsPersistent and passed to SetLoginCookies.
                var properties = new AuthenticationProperties
                {
                    RedirectUri = Url.Action("LoginCallbackAzureADFS", "Accounts") + "?" + "provider=" + Url.Encode(provider) + "&returnurl=" + Url.Encode(returnUrl),
                    IsPersistent = true
                };

                // If email is not empty then send it as challenge to the server  
                if (!string.IsNullOrWhiteSpace(email))
                {
                    try
                    {
                        // login_hint is added only for users stored as Azure AD accounts, so the
                        // provider receives the email as a hint. If the lookup throws or returns
                        // no user, the resulting exception is logged as info and ignored, and the
                        // challenge still runs without a hint.
                        if (_userManagement.GetUserDetail_ByEmail(email).DirectoryTypeId == DirectoryType.AzureAD)
                        {
                            properties.Dictionary.Add("login_hint", email);
                        }
                    }
                    catch (Exception)
                    {
                        LogExtension.LogInfo(string.Empty, "Not a Azure Ad Email Id - " + email, System.Reflection.MethodBase.GetCurrentMethod());
                    }
                }

                // Challenge only records the request on the OWIN context. The matching middleware
                // turns the 401 returned below into a redirect to the provider.
                ctx.Authentication.Challenge(properties, provider);
            }
            // SuppressFormsAuthenticationRedirect keeps forms authentication from replacing the
            // 401 with a redirect to its own login page, so the OWIN challenge can take effect.
            HttpContext.Response.SuppressFormsAuthenticationRedirect = true;
            return new HttpUnauthorizedResult();
        }

        /// <summary>
        ///  Password recovery(forget password) page 
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public ActionResult RecoverAccount()
        {
            // Works out where the user should return after recovery. An explicit callBackUri wins.
            // Otherwise the referrer's returnUrl query value is itself parsed as a query string to
            // extract its redirect_uri.
            try
            {
                if (!string.IsNullOrWhiteSpace(Request["callBackUri"]))
                {
                    // The value is URL-decoded and then URL-encoded once, so it is stored in
                    // TempData as a single encoded string whether or not the caller had already
                    // encoded it.
                    TempData["returnUrl"] = Url.Encode(Server.UrlDecode(Request["callBackUri"]));
                }
                else if (Request.UrlReferrer?.Query != null)
                {
                    // For example, a referrer query of
                    // "?returnUrl=%2Fconnect%2Fauthorize%3Fclient_id%3Da%26redirect_uri%3Dhttps%253A%252F%252Fapp%252Fcb"
                    // yields "/connect/authorize?client_id=a&redirect_uri=https%3A%2F%2Fapp%2Fcb".
                    // The second parse then takes redirect_uri from it.
                    var returnUrlQueryString = System.Web.HttpUtility.ParseQueryString(Request.UrlReferrer?.Query)["returnUrl"];
                    if (!string.IsNullOrWhiteSpace(returnUrlQueryString))
                    {
                        var redirectUri = System.Web.HttpUtility.ParseQueryString(returnUrlQueryString)?["redirect_uri"];
                        // A returnUrl without redirect_uri stores an empty string rather than
                        // leaving the previous TempData value.
                        TempData["returnUrl"] = string.IsNullOrWhiteSpace(redirectUri) ? string.Empty : Url.Encode(Server.UrlDecode(redirectUri));
                    }
                }
            }
            catch (Exception exception)
            {
                // Any parsing failure is logged, and returnUrl is set to empty so the page still
                // renders.
                LogExtension.LogError(string.Empty, "Error occured while parsing the return Url", exception, System.Reflection.MethodBase.GetCurrentMethod());
                TempData["returnUrl"] = string.Empty;
            }

            // Signs out and ends the session before showing the recovery form, so the form is
            // never tied to a current sign-in.
            FormsAuthentication.SignOut();
            Session.Abandon();
            ViewBag.IsEmailPresent = true;
            // Only the exact string "success" from MailSettingsExist counts as configured mail
            // settings. Any other text sets the flag to false.
            ViewBag.IsEmailSettingsConfigured = SystemSettingsModel.MailSettingsExist() == "success";
            // Convert.ToBoolean accepts "true" or "false" in any case and throws FormatException
            // on other text. An absent value means a normal password-recovery request.
            ViewBag.IsAccountActivationRequest = Request["isaccountactivation"] != null ? Convert.ToBoolean(Request["isaccountactivation"]) : false;
            ViewBag.LoginLogo = GlobalAppSettings.SystemSettings.LoginLogo;
            TempData["recoverSyncfusionAccount"] = false;

            return View();
        }

        /// <summary>
        /// Recovering the password..
        /// </summary>
        /// <param name="email"></param>
        /// <param name="callBackUri"></param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult RecoverAccount(string email, string callBackUri)
        {
            // Chooses one outcome per account state. These are: unknown email; inactive account
            // (resend the activation mail on form submit); Azure AD or Windows AD account (no
            // local password to reset); account without an email; or a normal account that gets a
            // reset code by mail.
            try
            {
                ViewBag.IsEmailPresent = true;
                ViewBag.IsAccountActivationRequest = false;
                ViewBag.LoginLogo = GlobalAppSettings.SystemSettings.LoginLogo;
                ViewBag.CallBackUri = callBackUri;
                // The email is kept in TempData so the redisplayed form can refill the field on
                // every return path below.
                TempData["email"] = email;

                // A blank email simply redisplays the form with no message.
                if (string.IsNullOrWhiteSpace(email))
                {
                    return View();
                }

                User user = _userManagement.GetUserDetail_ByEmail(email);

                // A null user shows the same message as the UserNotFoundError handler in the catch
                // block below.
                if (user == null)
                {
                    TempData["errorMessage"] = "[[[Unable to find your account]]]";
                    return View();
                }

                // An inactive account cannot reset its password. When form-submit is "true", a new
                // activation mail is sent instead. Otherwise the page redisplays unchanged.
                if (!user.IsActive)
                {
                    if (Request["form-submit"] != null && Convert.ToBoolean(Request["form-submit"]))
                    {
                        // The user's first tenant, if any, supplies the subdomain and tenant id
                        // for the activation mail.
                        var tenant = _tenantInformationManagement.GetTenants(user.UserId).FirstOrDefault();

                        UserLoginValidator loginValidator = new UserLoginValidator();
                        // Without a tenant, the subdomain is the first label of the IdP host. For
                        // example, host "id.example.com" gives "id".
                        loginValidator.Subdomain = tenant != null ? tenant.Subdomain : new Uri(CloudAppConfig.IdPUrl)?.Host.Split('.')[0];
                        // Without a tenant, the tenant id falls back to the configured internal
                        // app client id, which must parse as a GUID.
                        loginValidator.TenantId = tenant != null ? tenant.TenantId : Guid.Parse(CloudAppConfig.InternalAppClientId);
                        loginValidator.TenantEmail = user.Email;
                        loginValidator.ActivationCode = user.ActivationCode;
                        // These flags mark the request as a mail already sent, not a resend. The
                        // view uses the same shape when ResendUserActivationCode builds its own
                        // validator.
                        loginValidator.IsAccountActivationMailAlreadySent = true;
                        loginValidator.IsResendActivationCode = false;
                        // A blank callBackUri falls back to the IdP URL, so the mail always has a
                        // target.
                        loginValidator.CallBackUri = string.IsNullOrWhiteSpace(callBackUri) ? CloudAppConfig.IdPUrl : callBackUri;

                        // A successful resend shows CodeConfirmation in activation mode with the
                        // user's email. A failed resend shows the generic error on the form.
                        if (_accountModel.ResendUserActivationCode(loginValidator).Status)
                        {
                            ViewBag.Email = user.Email;
                            ViewBag.IsAccountActivation = true;
                            return View("CodeConfirmation");
                        }
                        else
                        {
                            TempData["errorMessage"] = "[[[Internal server error. Please try again.]]]";
                            return View();
                        }
                    }
                    else
                    {
                        return View();
                    }
                }
                else if (_userManagement.IsAzureADUser(user.UserId))
                {
                    TempData["userValidationMessage"] = "[[[Please contact the Azure Active Directory administrator to change your Azure AD account password.]]]";
                    return View();
                }
                else if (user.DirectoryTypeId == DirectoryType.WindowsAD)
                {
                    TempData["userValidationMessage"] = "[[[Please contact the Windows Active Directory administrator to change your Windows AD account password.]]]";
                    return View();
                }
                else if (string.IsNullOrWhiteSpace(user.Email))
                {
                    ViewBag.IsEmailPresent = false;
                    return View();
                }
                else
                {
                    // SetResetPasswordForUser returns a DataResponse. On success, its Value
                    // converted to text is the reset code put into the mail model.
                    DataResponse forgotPasswordResponse = _userManagement.SetResetPasswordForUser(user.UserId);

                    // Sending reset code mail.
                    if (forgotPasswordResponse.Success)
                    {
                        string resetPasswordCode = forgotPasswordResponse.Value.ToString();
                        string htmlFilePath = GlobalAppSettings.GetEmailTemplatesPath(EmailTemplatePath.ForgotPasswordTemplate);

                        EmailTemplateModel emailTemplateModel = new EmailTemplateModel(TenantType.IdentityProvider);
                        emailTemplateModel.BaseUrl = new Uri(Request.Url.AbsoluteUri).GetLeftPart(UriPartial.Authority).TrimEnd('/');
                        emailTemplateModel.IdPUrl = CloudAppConfig.IdPUrl;
                        emailTemplateModel.OrganizationName = GlobalAppSettings.SystemSettings.OrganizationName;
                        emailTemplateModel.DisplayName = user.DisplayName;
                        emailTemplateModel.UserId = user.UserId;
                        emailTemplateModel.ResetPasswordCode = resetPasswordCode;
                        // The header wording depends on whether the configured branding identifier
                        // matches one value or the other.
                        emailTemplateModel.MailHeaderContent = "Welcome to " + (GlobalAppSettings.Branding == AppBranding.Syncfusion.Identifier ? "Syncfusion" : AppBranding.BoldBI.DisplayName);
                        // ItemUrl points back to the caller's callback when given, otherwise to
                        // the IdP URL, matching the activation branch above.
                        emailTemplateModel.ItemUrl = string.IsNullOrWhiteSpace(callBackUri) ? CloudAppConfig.IdPUrl : callBackUri;
                        emailTemplateModel.CanShowCopyright = GlobalAppSettings.SystemSettings.IsEnableCopyrightInfo;
                        // When the configured login logo is the default login_logo.svg, the mail
                        // uses a PNG path under BaseUrl instead. Any other logo URL is used as
                        // configured.
                        emailTemplateModel.EmailLogoLink = (GlobalAppSettings.SystemSettings.LoginLogo.Contains("login_logo.svg")) ? emailTemplateModel.BaseUrl + "/content/images/boldid/email/images/login_logo.png" : GlobalAppSettings.SystemSettings.LoginLogo;
                        // Fills the HTML template file with the model's values to produce the mail
                        // body.
                        string bodyContent = Base.Utilities.TemplateEngine<EmailTemplateModel>.BuildHtmlUsingTemplate(htmlFilePath, emailTemplateModel);
                        // The subject is the organisation name followed by ": Reset password"; for
                        // example "Acme: Reset password".
                        GlobalAppSettings.SendCustomMail(user.Email, bodyContent, GlobalAppSettings.SystemSettings.OrganizationName + ": Reset password", MailSenderAddress.Idp, MailSenderAddress.SyncfusionCloud, "", null);
                        ViewBag.Email = user.Email;
                        ViewBag.IsAccountActivation = false;
                        return View("CodeConfirmation");
                    }
                    else
                    {
                        TempData["errorMessage"] = "[[[Internal server error. Please try again.]]]";
                        return View();
                    }
                }
            }
            catch (ApiException ex)
            {
                // A user-not-found error shows the same message as the null-user branch and is not
                // logged. Other API errors are logged and shown as an internal error.
                if (ex.ErrorCode == ErrorCode.UserNotFoundError)
                {
                    TempData["errorMessage"] = "[[[Unable to find your account]]]";
                }
                else
                {
                    LogExtension.LogError(string.Empty, "Error occured while giving forgot password", ex, System.Reflection.MethodBase.GetCurrentMethod());
                    TempData["errorMessage"] = "[[[Internal server error. Please try again.]]]";
                }
                return View();
            }

        }

        /// <summary>
        /// To login into the application.
        /// </summary>
        /// <returns></returns>
        public ActionResult Login()
        {

            var config = new SystemSettingsSerializer().Deserialize(new GlobalAppSettings().GetConfigFilePath(true, false) + Base.DataClasses.ServerSetup.Configuration, true);

            if (config == null)
            {
                return new RedirectResult(CloudAppConfig.TenantManagementUrl.TrimEnd('/') + "/startup");
            }

            // Signed-in users skip the form. They go to an allowed returnUrl, or to the tenant
            // management homepage.
            if (HttpContext.User.Identity.IsAuthenticated)
            {
                // SetTimeZone is called with an empty Guid, the default value of System.Guid.
                GlobalAppSettings.SetTimeZone(default(System.Guid));
                // A returnUrl is followed only when IsAllowedReturnUrl accepts it, so an arbitrary
                // URL in the query is not used as a redirect target.
                if (Request["returnUrl"] != null && IsAllowedReturnUrl(Request["returnUrl"]))
                {
                    return new RedirectResult(Request["returnUrl"]);
                }
                return new RedirectResult(CloudAppConfig.TenantManagementUrl.TrimEnd('/') + "/homepage");
            }

            var messages = Request.QueryString["Message"];
            // The "none" values act as the view's default state for the password and username
            // error areas.
            TempData["password"] = "none";
            TempData["username"] = "none";
            // Message=success in the query shows the password-changed notice.
            if (messages == "success")
            {
                TempData["User"] = "[[[Password has been changed successfully.]]]";
            }
            // With no returnUrl in the request, the value of a mobile_cookie cookie is used, or an
            // empty string when there is none.
            ViewBag.ReturnURL = Request["returnUrl"] ?? (HttpContext.Request.Cookies["mobile_cookie"] != null ? HttpContext.Request.Cookies["mobile_cookie"].Value : string.Empty);
            ViewBag.PostAction = Url.Action("login", "Accounts");
            ViewBag.ExternalLoginController = "Accounts";
            ViewBag.LoginLogo = GlobalAppSettings.SystemSettings.LoginLogo;
            var authSettings = new AuthenticationManagement().GetAuthSettings();
            // Only enabled providers reach the view. A null or empty list from GetAuthSettings
            // becomes null rather than an empty list.
            authSettings = authSettings != null && authSettings.Count > 0 ? authSettings.Where(x => x.IsEnabled).ToList() : null;
            ViewBag.AuthSettings = authSettings;

            // Sending user_session with an expiry one day in the past tells the browser to delete
            // that cookie.
            Response.Cookies.Add(new System.Web.HttpCookie("user_session") { Value = null, Expires = DateTime.UtcNow.AddDays(-1) });
            return View();
        }

        /// <summary>
        /// Handle the POST Login method.
        /// </summary>
        /// <param name="email">email id to validate</param>
        /// <param name="password">password to validate</param>
        /// <param name="remember">Remember me</param>
        /// <param name="returnUrl">call back</param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult Login(string email, string password, string remember, string returnUrl)
        {
            // The logo is set first, so every view returned below has it.
            ViewBag.LoginLogo = GlobalAppSettings.SystemSettings.LoginLogo;

            // Both email and password must be bound. Otherwise the form redisplays with only the
            // return URL.
            if (email != null && password != null)
            {
                var ipAddress = Request.UserHostAddress;
                // The username is encrypted with the client IP as the second argument. The same IP
                // is also passed to LogOn below.
                string encryptedUsername = _tokenCryptography.Encrypt(email, ipAddress);

                // Encoding the password to base64.
                string encodedPassword = Convert.ToBase64String(Cryptography.Encryption("\"" + password + "\""));
                string encryptedPassword = _tokenCryptography.Encrypt(encodedPassword, ipAddress);

                LogExtension.LogInfo(string.Empty, "Login Encryption done", System.Reflection.MethodBase.GetCurrentMethod(), " UserName - " + email + " Remember - " + remember + " ReturnUrl - " + returnUrl);

                LogExtension.LogInfo(string.Empty, "Login API requested", System.Reflection.MethodBase.GetCurrentMethod());
                // Get the login status from Core API by sending the Encrypted username and password to it.
                var apiResponse = _accountModel.LogOn(Convert.ToBase64String(Encoding.UTF8.GetBytes(encryptedUsername + ":" + encryptedPassword)), ipAddress);
      
                // These log lines record only whether a response and its Data arrived, never the
                // credentials.
                if (apiResponse != null)
                {
                    LogExtension.LogInfo(string.Empty, "Response is not null", System.Reflection.MethodBase.GetCurrentMethod());
                    if (apiResponse.Data != null)
                    {
                        LogExtension.LogInfo(string.Empty, "Data in Response is not null", System.Reflection.MethodBase.GetCurrentMethod());
                    }
                    else
                    {
                        LogExtension.LogInfo(string.Empty, "Data in Response is null", System.Reflection.MethodBase.GetCurrentMethod());
                    }
                }
         
                // The login outcome comes from the status text of the ApiData carried in the
                // response.
                ApiData apiData = apiResponse.Data as ApiData;

                LogExtension.LogInfo(string.Empty, "Login Data received", System.Reflection.MethodBase.GetCurrentMethod(), " Email - " + email + " Remember - " + remember + " ReturnUrl - " + returnUrl);
                LogExtension.LogInfo(string.Empty, "Login result is " + apiData.StatusText, System.Reflection.MethodBase.GetCurrentMethod(), " Email - " + email + " Remember - " + remember + " ReturnUrl - " + returnUrl);

                // StatusText is lowercased, so matching ignores case. Every failure case fills
                // TempData for the view and keeps returnUrl. Unknown status texts are handled like
                // a username error.
                switch (apiData.StatusText.ToLower())
                {
                    case "validuser":

                        // The user row is loaded by email so that its cookies and language
                        // preference can be set.
                        var user = _userManagement.FindUserByEmail(email);
                        // Remember counts as persistent only when it equals "true" after
                        // lowercasing and trimming; for example " TRUE " qualifies and "on" does
                        // not.
                        _accountModel.SetLoginCookies(user, (remember != null ? remember.ToLower().Trim() == "true" : false), DirectoryType.Local, ipAddress, Request.Url.GetLeftPart(UriPartial.Authority));
                        _accountModel.SetLanguageCookie(user);
                        // An empty, root ("~/") or disallowed returnUrl is replaced with
                        // Home/Index, so only accepted URLs are followed.
                        if (string.IsNullOrWhiteSpace(returnUrl) || returnUrl == Url.Content("~/") || !IsAllowedReturnUrl(returnUrl))
                        {
                            returnUrl = Url.Action("Index", "Home");
                        }
                        return new RedirectResult(returnUrl);
                    // A wrong password keeps the typed email in currentValue and shows the API
                    // message beside the password field.
                    case "invalidpassword":
                        TempData["currentValue"] = email;
                        TempData["errorUserName"] = string.Empty;
                        TempData["errorPassword"] = apiData.Message;
                        TempData["errorUserStatus"] = string.Empty;
                        TempData["errorPasswordStatus"] = "inline-block";
                        ViewBag.ReturnURL = returnUrl;
                        return View();
                    // A throttled user gets the message under the username field. currentValue is
                    // not set, so the email field is not refilled.
                    case "throttleduser":
                        TempData["errorUserName"] = apiData.Message;
                        TempData["errorPassword"] = string.Empty;
                        TempData["errorUserStatus"] = "inline-block";
                        ViewBag.ReturnURL = returnUrl;
                        return View();
                    // Same layout as invalidmailid: the email is kept and the message shows under
                    // the username field while the password error is cleared.
                    case "invalidusername":
                        TempData["currentValue"] = email;
                        TempData["errorUserName"] = apiData.Message;
                        TempData["errorPassword"] = string.Empty;
                        TempData["errorUserStatus"] = "inline-block";
                        TempData["errorPasswordStatus"] = string.Empty;
                        ViewBag.ReturnURL = returnUrl;
                        return View();
                    case "invalidmailid":
                        TempData["currentValue"] = email;
                        TempData["errorUserName"] = apiData.Message;
                        TempData["errorPassword"] = string.Empty;
                        TempData["errorUserStatus"] = "inline-block";
                        TempData["errorPasswordStatus"] = string.Empty;
                        ViewBag.ReturnURL = returnUrl;
                        return View();
                    // A deactivated account shows the API message in the username area, like the
                    // throttled case.
                    case "deactivateduser":
                        TempData["errorUserName"] = apiData.Message;
                        TempData["errorPassword"] = string.Empty;
                        TempData["errorUserStatus"] = "inline-block";
                        ViewBag.ReturnURL = returnUrl;
                        return View();
                    // Any other status is shown the same way, with the API message under the
                    // username field.
                    default:
                        TempData["errorUserName"] = apiData.Message;
                        TempData["errorPassword"] = string.Empty;
                        TempData["errorUserStatus"] = "inline-block";
                        ViewBag.ReturnURL = returnUrl;
                        return View();
                }
            }
            else
            {
                // Reached when the form posted without an email or password field.
                ViewBag.ReturnURL = returnUrl;
                return View();
            }
        }

        /// <summary>
        /// Initiates the Login callback of Azure ADFS.
        /// </summary>
        /// <param name="provider">auth provider</param>
        /// <param name="returnUrl">call back</param>
        /// <returns></returns>
        public ActionResult LoginCallbackAzureADFS(string provider, string returnUrl)
        {
            // The client IP is captured for SetLoginCookies below.
            var ipAddress = Request.UserHostAddress;
            // A null or disallowed returnUrl becomes empty, which later selects a landing page by
            // role.
            returnUrl = returnUrl != null && IsAllowedReturnUrl(returnUrl) ? returnUrl : string.Empty;

            var ctx = Request.GetOwinContext();
            // .Result waits for the async call that reads the identity stored in the temporary
            // ExternalCookie. null means no external sign-in is present, and the browser is sent
            // back to login.
            var info = ctx.Authentication.AuthenticateAsync("ExternalCookie").Result;

            // Sign out the temporary cookie after retrieving the user info from it.
            ctx.Authentication.SignOut("ExternalCookie");

            if (info != null)
            {
                // The claims are copied and an AuthenticationMethod claim carrying the provider
                // name is added, so the application identity records which provider was used.
                var claims = info.Identity.Claims.ToList();

                // Azure AD or ADFS specific claims should be added alone as the one Cookie.
                claims.Add(new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.AuthenticationMethod, provider));
                // Typing the identity as ApplicationCookie makes SignIn issue the application
                // cookie rather than another external one.
                var claimIdentity = new System.Security.Claims.ClaimsIdentity(claims, DefaultAuthenticationTypes.ApplicationCookie);
                // The user is matched by this object identifier claim, which becomes the external
                // user id used in the lookup below.
                var externalUserId = claimIdentity.FindFirst("http://schemas.microsoft.com/identity/claims/objectidentifier").Value;

                // Sign in the application user with the Azure AD or ADFS specific claims. Issue application cookie.
                ctx.Authentication.SignIn(claimIdentity);

                // Users are found by their external provider id, not by email.
                var user = new UserManagement().FindUserByExternalUserId(externalUserId);

                // Only an existing, active user is signed in. Otherwise an IsAdfsUserNotFound flag
                // goes to the login page through TempData.
                if (user != null && user.IsActive)
                {
                    // Admin status decides the default landing page when no returnUrl survives.
                    bool isAdmin = _globalAppSettings.IsAdmin(user.UserId);

                    // Setting the login cookies for the user.
                    _accountModel.SetLoginCookies(user, info.Properties.IsPersistent, DirectoryType.AzureAD, ipAddress, Request.Url.GetLeftPart(UriPartial.Authority));
                    _accountModel.SetLanguageCookie(user);
                    // Sets the return Url
                    if (string.IsNullOrWhiteSpace(returnUrl) || returnUrl == Url.Content("~/"))
                    {
                        if (isAdmin)
                        {
                            returnUrl = Url.Action("index", "UserManagement");
                        }
                        else
                        {
                            returnUrl = Url.Action("Index", "Home");
                        }
                    }
                    return new RedirectResult(returnUrl);
                }
                else
                {
                    TempData["IsAdfsUserNotFound"] = "true";
                    return RedirectToAction("Login", "Accounts");
                }
            }

            return RedirectToAction("Login", "Accounts");
        }

        /// <summary>
        /// Initiates the Logout page
        /// </summary>
        /// <returns></returns>
        public ActionResult Logout()
        {
            // Anonymous callers skip all sign-out steps and go straight to the returnOAuth check
            // and the login redirect.
            if (Request.IsAuthenticated)
            {
                // The current principal is expected to be a ServerPrincipal, whose UserId selects
                // the Azure AD path.
                var serverPrincipal = HttpContext.User as Base.ServerPrincipal;
                var userId = serverPrincipal.UserId;
                // Azure AD users are also signed out of every OWIN authentication type, which
                // includes the external provider.
                if (_userManagement.IsAzureADUser(userId))
                {
                    var ctx = Request.GetOwinContext();
                    // The authentication types are deduplicated by name before being passed as an
                    // array to SignOut.
                    var authenticationTypes = ctx.Authentication.GetAuthenticationTypes().ToList();
                    var authenticationTypesList = new List<string>();
                    foreach (var authenticationType in authenticationTypes)
                    {
                        if (!authenticationTypesList.Contains(authenticationType.AuthenticationType))
                        {
                            authenticationTypesList.Add(authenticationType.AuthenticationType);
                        }
                    }

                    // Sign out from external providers
                    ctx.Authentication.SignOut(
                        new AuthenticationProperties
                        {
                            RedirectUri = Url.Action("Logout", "Accounts", null, Request.Url.Scheme)
                        },
                        authenticationTypesList.ToArray());

                    // Sign out from Application
                    ctx.Authentication.SignOut(authenticationTypesList.ToArray());
                }

                // Clears the session, the forms ticket, the OWIN "Cookies" sign-in and the
                // user_session cookie for every signed-in user.
                Session.Abandon();
                FormsAuthentication.SignOut();
                HttpContext.GetOwinContext().Authentication.SignOut("Cookies");
                Response.Cookies.Add(new System.Web.HttpCookie("user_session") { Value = null, Expires = DateTime.UtcNow.AddDays(-1) });

                // Where to go next depends on the referrer: another host, this host with an
                // authorize return URL, or the defaults below.
                if (Request.Url != null && Request.UrlReferrer != null)
                {
                    // Authority includes host and port, so the same host on a different port
                    // counts as another application.
                    var requestAuthority = Request.Url.Authority;
                    var referrerAuthority = Request.UrlReferrer.Authority;

                    // Return to the application that requested the logout.
                    if (requestAuthority != referrerAuthority)
                    {
                        return new RedirectResult(string.IsNullOrWhiteSpace(Request.UrlReferrer.Query) ? Request.UrlReferrer.ToString() : Request.UrlReferrer.ToString().Replace(Request.UrlReferrer.Query, string.Empty));
                    }

                    // From this host, a referrer whose returnUrl contains "/connect/authorize"
                    // goes to the cloud home URL instead of the login page.
                    if (!string.IsNullOrWhiteSpace(Request.UrlReferrer.Query) && !string.IsNullOrWhiteSpace(HttpUtility.ParseQueryString(Request.UrlReferrer.Query)["returnUrl"]) && HttpUtility.ParseQueryString(Request.UrlReferrer.Query)["returnUrl"].Contains("/connect/authorize"))
                    {
                        return new RedirectResult(CloudAppConfig.SyncfusionCloudHomeUrl);
                    }
                }
            }

            // returnOAuth=1 means the logout happened inside an OAuth authorization flow, so the
            // browser returns to that flow.
            if (Request.QueryString["returnOAuth"] == "1")
            {
                // A tenant access-denied flag in the session sends the user back to the stored
                // session returnUrl once. The flag is reset first so it applies to one request.
                if (HttpContext.Session["AccessDeniedForTenantReturnOAuth"] != null && bool.Parse(HttpContext.Session["AccessDeniedForTenantReturnOAuth"].ToString()))
                {
                    HttpContext.Session["AccessDeniedForTenantReturnOAuth"] = false;
                    return new RedirectResult(HttpContext.Session["returnUrl"].ToString());
                }

                var oAuthReturnUrl = HttpUtility.ParseQueryString(Request.UrlReferrer.Query)["returnurl"];
                oAuthReturnUrl = oAuthReturnUrl.Replace("/authorize&", "/authorize?");
                oAuthReturnUrl = new Uri(Request.Url.ToString()).GetLeftPart(UriPartial.Authority) + oAuthReturnUrl;
                var state = Request.QueryString["state"];
                // The lowercased state text in the URL is replaced with the original casing from
                // this request's state value. For example, state "AbC" replaces "abc".
                oAuthReturnUrl = oAuthReturnUrl.Replace(state.ToLower(), state);
                return new RedirectResult(oAuthReturnUrl);
            }

            // The default is the login page.
            return RedirectToAction("login", "accounts");
        }

        /// <summary>
        /// Resend the email after receiving it
        /// </summary>
        /// <returns></returns>
        public ActionResult ResendForgotPasswordMail()
        {
            try
            {
                // userId and isAccountActivation come from the query. Convert.ToBoolean returns
                // false when the value is absent.
                Guid userId = Guid.Parse(Request["userId"]);
                bool isAccountActivation = Convert.ToBoolean(Request["isAccountActivation"]);
                User user = _userManagement.FindUserByUserId(userId);

                // An unknown user goes back to the recovery page with an invalid-link message.
                if (user == null)
                {
                    TempData["errorMessage"] = "[[[Invalid link]]]";
                    return RedirectToAction("RecoverAccount", "Accounts");
                }

                // A new reset code is issued on every resend, so the code in an earlier mail no
                // longer equals the stored ResetPasswordCode.
                DataResponse forgotPasswordResponse = _userManagement.SetResetPasswordForUser(userId);

                // Sending reset code mail.
                if (forgotPasswordResponse.Success)
                {
                    string resetPasswordCode = forgotPasswordResponse.Value.ToString();
                    // This uses the resend template. Unlike RecoverAccount, no MailHeaderContent
                    // or ItemUrl is set on the model here.
                    var htmlFilePath = GlobalAppSettings.GetEmailTemplatesPath(EmailTemplatePath.ResendForgotPasswordTemplate);

                    EmailTemplateModel emailTemplateModel = new EmailTemplateModel(TenantType.IdentityProvider);
                    emailTemplateModel.BaseUrl = new Uri(Request.Url.AbsoluteUri).GetLeftPart(System.UriPartial.Authority).TrimEnd('/');
                    emailTemplateModel.IdPUrl = CloudAppConfig.IdPUrl;
                    emailTemplateModel.OrganizationName = GlobalAppSettings.SystemSettings.OrganizationName;
                    emailTemplateModel.DisplayName = user.DisplayName;
                    emailTemplateModel.UserId = user.UserId;
                    emailTemplateModel.ResetPasswordCode = resetPasswordCode;
                    emailTemplateModel.CanShowCopyright = GlobalAppSettings.SystemSettings.IsEnableCopyrightInfo;
                    emailTemplateModel.EmailLogoLink = (GlobalAppSettings.SystemSettings.LoginLogo.Contains("login_logo.svg")) ? emailTemplateModel.BaseUrl + "/content/images/boldid/email/images/login_logo.png" : GlobalAppSettings.SystemSettings.LoginLogo;
                    string bodyContent = Base.Utilities.TemplateEngine<EmailTemplateModel>.BuildHtmlUsingTemplate(htmlFilePath, emailTemplateModel);

                    GlobalAppSettings.SendCustomMail(user.Email, bodyContent, GlobalAppSettings.SystemSettings.OrganizationName + ": Reset password", MailSenderAddress.Idp, MailSenderAddress.SyncfusionCloud, "", null);
                    TempData["message"] = "[[[Email resent successfully.]]]";
                    // Redirects with isAccountActivation, which CodeConfirmation binds as its
                    // parameter. userId appears as an extra query value.
                    return RedirectToAction("CodeConfirmation", "Accounts", new { isAccountActivation = isAccountActivation, userId = userId });
                }
                else
                {
                    // A failed reset-code update goes back to the recovery page with the generic
                    // error.
                    TempData["errorMessage"] = "[[[Internal server error. Please try again.]]]";
                    return RedirectToAction("RecoverAccount", "Accounts");
                }
            }
            catch (ApiException ex)
            {
                LogExtension.LogError(string.Empty, "Error in resend forgot password mail", ex, System.Reflection.MethodBase.GetCurrentMethod());
                TempData["errorMessage"] = "[[[Internal server error. Please try again.]]]";
                return RedirectToAction("RecoverAccount", "Accounts");
            }
        }

        /// <summary>
        /// Save the password and appropriate for the user.
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public string SavePasswordActivate()
        {
            // Returns plain text to the caller: "True" or "False" from bool.ToString, or "Failure"
            // for an empty password or any exception.
            try
            {
                // An empty Password field returns Failure directly. A missing field ends in the
                // catch block, which also returns Failure.
                if (Request["Password"].Length > 0)
                {
                    Guid userId = Guid.Parse(Request["UserId"]);
                    string password = Request["Password"];
                    User user = _userManagement.FindUserByUserId(userId);
                    string activationCode = _accountModel.UnprotectJwtToken(Request["token"]).ActivationCode;
                    // && short-circuits, so ActivateUser runs only when the token's code is
                    // non-empty, equals the stored code, and the user is not yet activated.
                    bool isActivated = !string.IsNullOrEmpty(activationCode) && user.ActivationCode == activationCode && !user.IsActivated && _userManagement.ActivateUser(userId, password);
                    return isActivated.ToString();
                }
                else
                {
                    return "Failure";
                }
            }
            catch (Exception ex)
            {
                // Every exception, including token and GUID parsing errors, is logged and reported
                // as Failure.
                LogExtension.LogError(string.Empty, "Error occured while save and activate the user", ex, System.Reflection.MethodBase.GetCurrentMethod());
                return "Failure";
            }

        }

        /// <summary>
        ///  Update the password
        /// </summary>
        /// <returns></returns>
        public ActionResult UpdatePassword()
        {
            // Clears the session and forms ticket before any change. userId and recoveryCode are
            // read outside the try, so the redirects below can use them.
            FormsAuthentication.SignOut();
            Session.Abandon();
            Guid userId = Guid.Parse(Request["userId"]);
            string recoveryCode = Request["recoveryCode"];
            string activationCode = string.Empty;
            try
            {
                string password = Request["password"];
                User user = _userManagement.FindUserByUserId(userId);
                bool isAccountActivate = false;
                // A token in the request marks this as account activation. Its activation code is
                // then used as the alternative proof to the recovery code.
                if (!string.IsNullOrEmpty(Request["token"]))
                {
                    activationCode = _accountModel.UnprotectJwtToken(Request["token"]).ActivationCode;
                    isAccountActivate = true;
                }
                // The update is accepted when the trimmed recovery code matches the stored reset
                // code, or when the token's activation code matches a not-yet-activated user. Both
                // comparisons are ordinal.
                if (user.ResetPasswordCode == recoveryCode.Trim(' ') || (user.ActivationCode == activationCode && !user.IsActivated))
                {
                    // Only the hash produced by PasswordHash.HashPassword is stored in the
                    // Password column.
                    var hashedPassword = Base.Encryption.PasswordHash.HashPassword(password);
                    // One timestamp is shared by ModifiedDate, PasswordChangedDate and the tenant
                    // activation call, so all three agree.
                    var updatedTime = DateTime.UtcNow;

                    // Besides the password and dates, ResetPasswordCode is replaced with
                    // GenerateRandomCode(12). The code from the used link therefore no longer
                    // matches in ChangePassword.
                    var updateColumnValues = new List<UpdateColumn>
                    {
                        new UpdateColumn
                        {
                            ColumnName = GlobalAppSettings.DBColumns.DB_User.Password,
                            Value = hashedPassword
                        },
                        new UpdateColumn
                        {
                            ColumnName = GlobalAppSettings.DBColumns.DB_User.ModifiedDate,
                            Value = updatedTime
                        },
                        new UpdateColumn
                        {
                            ColumnName = GlobalAppSettings.DBColumns.DB_User.PasswordChangedDate,
                            Value = updatedTime
                        },
                        new UpdateColumn
                        {
                            ColumnName = GlobalAppSettings.DBColumns.DB_User.ResetPasswordCode,
                            Value = _userManagement.GenerateRandomCode(12)
                        }
                    };

                    // When an activation code was taken from the token, the account is also marked
                    // activated and active in the same update.
                    if (!string.IsNullOrEmpty(activationCode))
                    {
                        updateColumnValues.Add(new UpdateColumn
                        {
                            ColumnName = GlobalAppSettings.DBColumns.DB_User.IsActivated,
                            Value = true
                        });
                        updateColumnValues.Add(new UpdateColumn
                        {
                            ColumnName = GlobalAppSettings.DBColumns.DB_User.IsActive,
                            Value = true
                        });
                    }
                    // All the columns are written in one UpdateUserProfileDetails call for this
                    // user id.
                    var isUpdated = _userManagement.UpdateUserProfileDetails(updateColumnValues, userId);
                    if (isUpdated)
                    {
                        // Activation also activates the user in their tenants with the same
                        // timestamp.
                        if (isAccountActivate)
                        {
                            _accountModel.ActivateUserInTenants(user.Email, updatedTime);
                        }
                        // An allowed returnUrl is followed. Otherwise the user goes to the login
                        // page to sign in with the new password.
                        string returnUrl = Request["returnUrl"];
                        if (!string.IsNullOrWhiteSpace(returnUrl) && IsAllowedReturnUrl(returnUrl))
                        {
                            return Redirect(returnUrl);
                        }

                        return RedirectToAction("login", "Accounts");
                    }
                    else
                    {
                        // Request lookups are case-insensitive, so ChangePassword reads these
                        // route values as userid and recoverycode. The Message in TempData
                        // explains the failure.
                        TempData["Message"] = "[[[Internal server error while updating password. Please try again.]]]";
                        return RedirectToAction("ChangePassword", "Accounts", new { userId = userId, recoveryCode = recoveryCode, isAccountActivate = false });
                    }
                }
                else
                {
                    // Neither code matched, so the change page reopens with an invalid-link
                    // message.
                    TempData["Message"] = "[[[Invalid link]]]";
                    return RedirectToAction("ChangePassword", "Accounts", new { userId = userId, recoveryCode = recoveryCode, isAccountActivate = false });
                }
            }
            catch (ApiException ex)
            {
                // API errors show the generic message page instead of redirecting.
                LogExtension.LogError(string.Empty, "Error in updating the password", ex, System.Reflection.MethodBase.GetCurrentMethod());
                ViewBag.ValidationMessage = "[[[Internal server error. Please try again.]]]";
                return View("ResetPasswordLinkMessage");
            }
        }

        /// <summary>
        /// Fetch all the active groups and users
        /// </summary>
        /// <returns></returns>
        public JsonResult GetAllActiveGroupsAndUsers()
        {
            // Called without JsonRequestBehavior.AllowGet, so MVC refuses to serve this result for
            // GET requests. The result is wrapped under searchedUser.
            return Json(new { searchedUser = SearchManager.GetAllActiveGroupsAndUsers() });
        }

        /// <summary>
        /// Account activation for SSO
        /// </summary>
        /// <param name="token"></param>
        /// <param name="returnUrl"></param>
        /// <returns></returns>
        public ActionResult AccountActivation(string token, string returnUrl)
        {
            // Handles two kinds of tokens: one that activates a pending tenant, and one with scope
            // "verify:user_email" that verifies a user's email. Any earlier session and forms
            // ticket are cleared first.
            try
            {
                Session.Abandon();
                FormsAuthentication.SignOut();
                // An ArgumentException from this call is handled below as an invalid link.
                var jwtUnprotectResult = _accountModel.UnprotectJwtToken(token);
                // This default validator reaches the view unless the expired-link branch replaces
                // it.
                UserLoginValidator loginValidator = new UserLoginValidator();
                // The tenant is found by the activation code and tenant id carried in the token.
                var tenant = _accountModel.FindTenantByActivationCode(jwtUnprotectResult.ActivationCode, jwtUnprotectResult.TenantId);
                // The tenant must be pending verification, with neither its activation deadline
                // nor its trial expired, and not deleted.
                if (tenant != null && tenant.TenantStatus == TenantStatus.IsVerificationPending && !tenant.IsActivationDueExpired && !tenant.IsTrialExpired && !tenant.IsDeleted)
                {
                    // On activation, the tenant's user is signed in with non-persistent cookies.
                    // If ActivateTenant returns false, no flag is set and the AccountActivation
                    // view gets the empty validator.
                    if (_accountModel.ActivateTenant(tenant))
                    {
                        var user = tenant.User;
                        _accountModel.SetLoginCookies(user, false, user.DirectoryTypeId, Request.UserHostAddress, Request.Url.GetLeftPart(UriPartial.Authority));
                        _accountModel.SetLanguageCookie(user);
                        // The return URL comes from the request's returnUrl value and is used only
                        // when IsAllowedReturnUrl accepts it.
                        var returnUrlQuery = Request["returnUrl"];
                        if (Request["returnUrl"] != null && IsAllowedReturnUrl(Request["returnUrl"]))
                        {
                            if (!string.IsNullOrEmpty(jwtUnprotectResult.TokenKey))
                            {
                                // The token key is appended as a query parameter named by
                                // configuration. For example, "/setup?id=5" becomes
                                // "/setup?id=5&<name>=<key>".
                                returnUrlQuery = returnUrlQuery + "&" + CloudAppConfig.KcUserQueryParameter + "=" + jwtUnprotectResult.TokenKey;
                            }
                            return new RedirectResult(returnUrlQuery);
                        }

                        // Without an accepted returnUrl, the user goes to the user controller's
                        // Profilepage.
                        return RedirectToAction("Profilepage", "user");
                    }
                }
                else if (jwtUnprotectResult.Scope.Equals("verify:user_email"))
                {
                    // Email verification sets this flag so the view shows user-verification
                    // wording rather than tenant wording.
                    ViewBag.IsUserVerification = true;

                    // If the signed-in user is the one being verified, the view may offer a return
                    // link.
                    if (HttpContext.User.Identity.IsAuthenticated && HttpContext.User.Identity.GetUserName().Equals(jwtUnprotectResult.Email))
                    {
                        ViewBag.IsReturnToUrl = true;
                    }

                    // The user is looked up by the email inside the token.
                    User activatedUser = _userManagement.GetUserDetail_ByEmail(jwtUnprotectResult.Email);

                    // A matching code on an already active account is reported as already
                    // activated, and LinkExpired is also set.
                    if (activatedUser.ActivationCode.Equals(jwtUnprotectResult.ActivationCode) && activatedUser.IsActive)
                    {
                        ViewBag.IsAccountAlreadyActivated = true;
                        ViewBag.LinkExpired = true;
                    }
                    else if (activatedUser.ActivationCode.Equals(jwtUnprotectResult.ActivationCode) && !activatedUser.IsActive && DateTime.UtcNow <= activatedUser.ActivationExpirationDate)
                    {
                        // Azure AD accounts are activated here without a password form. The
                        // literal "NaN" is passed as the password argument.
                        if (activatedUser.DirectoryTypeId == DirectoryType.AzureAD)
                        {
                            // A successful activation also activates the user in their tenants. An
                            // allowed returnUrl is then followed, or the login page is used.
                            if (_userManagement.ActivateUser(activatedUser.UserId, "NaN"))
                            {
                                _accountModel.ActivateUserInTenants(activatedUser.Email, DateTime.UtcNow);
                                if (!string.IsNullOrWhiteSpace(returnUrl) && IsAllowedReturnUrl(returnUrl))
                                {
                                    return Redirect(returnUrl);
                                }

                                return RedirectToAction("login", "Accounts");
                            }

                            // A failed Azure AD activation shows the HTTP 500 error view.
                            return View("../Error/HttpError500");
                        }
                        else
                        {
                            // The user has to set a password to activate the account
                            TempData["httpHeaders"] = Request["httpHeaders"];
                            // httpHeaders and requestUrl are kept in TempData for CreatePassword
                            // to put on its view.
                            TempData["requestUrl"] = Request["requestUrl"];
                            // CreatePassword reads userid and token from this redirect, and the
                            // token is checked again there. The other values ride along in the
                            // query.
                            return RedirectToAction("CreatePassword", "Accounts", new { userid = activatedUser.UserId, token = Request["token"], subdomain = Request["subdomain"], returnurl = Request["returnurl"], isAccountActivation = true });
                        }
                    }
                    else if (activatedUser.ActivationCode != null && activatedUser.ActivationExpirationDate < DateTime.UtcNow)
                    {
                        // An expired link still fills a validator from the token's email, code,
                        // subdomain and tenant id, which is passed to the view for a resend
                        // request.
                        loginValidator = new UserLoginValidator()
                        {
                            TenantEmail = activatedUser.Email,
                            ActivationCode = jwtUnprotectResult.ActivationCode,
                            Subdomain = jwtUnprotectResult.Subdomain,
                            TenantId = jwtUnprotectResult.TenantId,
                        };

                        ViewBag.LinkExpired = true;
                    }
                    else
                    {
                        // Any other state, such as a code mismatch that has not expired, counts as
                        // an invalid link.
                        ViewBag.InvalidLink = true;
                    }
                }
                else if (tenant != null && tenant.IsActivationDueExpired && !tenant.IsDeleted)
                {
                    // A tenant whose activation deadline passed, and that is not deleted, is
                    // reported as an expired link.
                    ViewBag.LinkExpired = true;
                }
                else
                {
                    ViewBag.InvalidLink = true;
                }
                // Every branch that reaches here renders AccountActivation with the validator,
                // default or filled.
                ViewBag.UserLoginValidator = loginValidator;
                return View("AccountActivation");
            }
            catch (HttpException exception)
            {
                // Rethrows as a new HttpException with the same status code and message, so MVC
                // error handling still sees that status.
                throw new HttpException(exception.GetHttpCode(), exception.Message);
            }
            catch (ArgumentException exception)
            {
                // Token validation failures render the view as an invalid link, with a validator
                // that marks no mail sent and no resend.
                LogExtension.LogError(string.Empty, "Error occured while validating JwtToken", exception, System.Reflection.MethodBase.GetCurrentMethod());
                ViewBag.UserLoginValidator = new UserLoginValidator()
                {
                    IsAccountActivationMailAlreadySent = false,
                    IsResendActivationCode = false
                };
                ViewBag.InvalidLink = true;
                return View();
            }
            catch (Exception exception)
            {
                // Any other failure is logged and shown through the UpdateFailed flag.
                LogExtension.LogError(string.Empty, "Error occured while finding user by account activation code", exception, System.Reflection.MethodBase.GetCurrentMethod());
                ViewBag.UpdateFailed = true;
                return View();
            }
        }

        /// <summary>
        /// Sending the email confirmation page after successful validation of email.
        /// </summary>
        /// <param name="email">email id to validate</param>
        /// <returns></returns>
        [HttpPost]
        public JsonResult ValidateEmail(string email, string callBackUri)
        {
            try
            {
                // The lookup runs inside the try, so any failure, including an unknown email,
                // returns isActive false.
                var user = _userManagement.GetUserDetail_ByEmail(email);
                // Only accounts that are not activated, not active and not deleted get an
                // activation validator and an action URL. Other accounts just get their state
                // back.
                if (!user.IsActivated && !user.IsActive && !user.IsDeleted)
                {
                    // A blank callBackUri falls back to the returnUrl value in the referrer's
                    // query.
                    callBackUri = string.IsNullOrWhiteSpace(callBackUri) ? HttpUtility.ParseQueryString(Request.UrlReferrer.Query)["returnUrl"] : callBackUri;

                    var tenants = _tenantInformationManagement.GetTenants(user.UserId);
                    // Users with tenants take subdomain and callback from their first tenant.
                    if (tenants != null && tenants.Count > 0)
                    {
                        var tenant = tenants.FirstOrDefault();
                        var loginValidator = new UserLoginValidator()
                        {
                            Subdomain = tenant.Subdomain,
                            TenantEmail = user.Email,
                            ActivationCode = user.ActivationCode,
                            IsAccountActivationMailAlreadySent = true,
                            IsResendActivationCode = false
                        };

                        // A tenant pending verification or verified sends the mail's callback to
                        // the tenant app setup page. For example, TenantAppURL plus
                        // "/bi/setup?id=42".
                        if (tenant.TenantStatus == TenantStatus.IsVerificationPending || tenant.TenantStatus == TenantStatus.IsVerified)
                        {
                            loginValidator.CallBackUri = CloudAppConfig.TenantAppURL + "/bi/setup?id=" + tenant.Id;
                        }
                        else
                        {
                            loginValidator.CallBackUri = string.IsNullOrWhiteSpace(callBackUri) ? CloudAppConfig.IdPUrl : callBackUri;
                        }

                        // The validator is stored in Session for InvalidUserActivation to pick up.
                        // The JSON action field gives the client that URL to navigate to.
                        Session["UserLoginValidator"] = loginValidator;
                        return Json(new { isActive = user.IsActive, directoryType = user.DirectoryTypeId, action = Url.Action("InvalidUserActivation") });
                    }
                    else
                    {
                        // Without tenants from GetTenants, GetUserTenantList is tried. With no
                        // result there either, the subdomain falls back to the first label of the
                        // IdP host.
                        var tenant = _tenantInformationManagement.GetUserTenantList(user.UserId).FirstOrDefault();

                        var loginValidator = new UserLoginValidator()
                        {
                            Subdomain = tenant != null ? tenant.Subdomain : new Uri(CloudAppConfig.IdPUrl)?.Host.Split('.')[0],
                            TenantEmail = user.Email,
                            ActivationCode = user.ActivationCode,
                            IsAccountActivationMailAlreadySent = true,
                            IsResendActivationCode = false,
                            CallBackUri = string.IsNullOrWhiteSpace(callBackUri) ? CloudAppConfig.IdPUrl : callBackUri
                        };

                        Session["UserLoginValidator"] = loginValidator;
                        return Json(new { isActive = user.IsActive, directoryType = user.DirectoryTypeId, action = Url.Action("InvalidUserActivation") });
                    }
                }
                // Active, activated or deleted accounts return only isActive and directoryType,
                // with no action.
                return Json(new { isActive = user.IsActive, directoryType = user.DirectoryTypeId });
            }
            catch (Exception exception)
            {
                LogExtension.LogError(string.Empty, "Error while getting user details, Email - " + email, exception, System.Reflection.MethodBase.GetCurrentMethod());
                return Json(new { isActive = false });
            }
        }

        /// <summary>
        ///  Import the AD User to the Identity Server.
        /// </summary>
        public void ImportAdUser()
        {
            // The Azure AD client id, key and tenant name come from appSettings in the application
            // configuration.
            AzureADDetail azureAdDetail = new AzureADDetail();
            azureAdDetail.ClientId = ConfigurationManager.AppSettings["AzureClientId"];
            azureAdDetail.ClientKey = ConfigurationManager.AppSettings["AzureClientKey"];
            azureAdDetail.TenantName = ConfigurationManager.AppSettings["AzureTenantName"];
            // Acquires an app-only token with the client credential for the configured resource.
            AuthenticationResult result = GetAuthenticationResult(azureAdDetail.TenantName, azureAdDetail.ClientId, azureAdDetail.ClientKey, AzureADDetail.Resource, AzureADDetail.AuthenticationEndpoint);
            string graphQuery = AzureADDetail.Resource + "/" + azureAdDetail.TenantName + "/users?api-version=1.6";
            // getAllResult true makes GetAllUserDetails follow every page. Its Data is cast to the
            // user list.
            var azureADUserDetails = GetAllUserDetails(graphQuery, result.AccessToken, true).Data as List<Base.ActiveDirectory.AzureADUser>;
            foreach (Base.ActiveDirectory.AzureADUser azureADUserDetail in azureADUserDetails)
            {
                DateTime actualCreatedDate;
                string errorMessage;
                // Each directory user becomes an active, activated AzureAD user. userPrincipalName
                // is stored as the email and the directory object id as ExternalProviderId.
                User user = new User()
                {
                    FirstName = azureADUserDetail.givenName,
                    LastName = azureADUserDetail.surname,
                    DisplayName = azureADUserDetail.displayName,
                    Contact = string.Empty,
                    Email = azureADUserDetail.userPrincipalName,
                    CreatedDate = DateTime.UtcNow,
                    ModifiedDate = DateTime.UtcNow,
                    IsActive = true,
                    IsActivated = true,
                    IsDeleted = false,
                    Picture = string.Empty,
                    DirectoryTypeId = DirectoryType.AzureAD,
                    ExternalProviderId = azureADUserDetail.UserId.ToString()
                };
                // The created date and error message outputs are not inspected, so each user is
                // added in turn whatever the previous result was.
                _userManagement.AddUser(user, out actualCreatedDate, out errorMessage);
            }
        }

        /// <summary>
        /// Gets the detail of all the users.
        /// </summary>
        /// <param name="graphUri"></param>
        /// <param name="accessToken">Access token of the user</param>
        /// <param name="getAllResult">flag to indicate the getting all result</param>
        /// <returns></returns>
        public Base.ActiveDirectory.AdResponse GetAllUserDetails(string graphUri, string accessToken, bool getAllResult = false)
        {
            // Fetches users from the Graph URL and, when getAllResult is true, follows the paging
            // links until none is left. All pages are gathered into one list.
            try
            {
                string graphQuery = graphUri;

                // Captures the text between "skiptoken=X'" and the last quote. For example,
                // "…&$skiptoken=X'ABC1'" gives "ABC1".
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("skiptoken=X'(.*)'");
                bool shouldStop = false;
                Base.ActiveDirectory.AzureADUserResult usersResult;
                List<Base.ActiveDirectory.AzureADUser> users = new List<Base.ActiveDirectory.AzureADUser>();
                // With getAllResult false, the loop body runs once and returns only the first
                // page.
                do
                {
                    // A new request is built for each page from the current graphQuery.
                    System.Net.HttpWebRequest request = System.Net.WebRequest.Create(graphQuery) as System.Net.HttpWebRequest;

                    // The header line "Authorization: <token>" is parsed by WebHeaderCollection
                    // into name and value. The token is sent exactly as given, with no scheme
                    // prefix added.
                    string headerAccessKey = "Authorization: " + accessToken;
                    request.Headers.Add(headerAccessKey);
                    request.Method = "GET";

                    // GetResponse throws WebException for error status codes, and that is caught
                    // below. The explicit check throws a general Exception for any other non-200
                    // status.
                    using (System.Net.HttpWebResponse response = request.GetResponse() as System.Net.HttpWebResponse)
                    {
                        // handle errors 
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            throw new Exception(string.Format("Server error (HTTP {0}: {1}).", response.StatusCode, response.StatusDescription));
                        }

                        // The JSON body is read straight from the response stream into
                        // AzureADUserResult.
                        DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(Base.ActiveDirectory.AzureADUserResult));
                        using (System.IO.Stream stream = response.GetResponseStream())
                        {
                            usersResult = jsonSerializer.ReadObject(stream) as Base.ActiveDirectory.AzureADUserResult;
                            // A result that does not deserialise is treated as an empty page.
                            var items = usersResult != null ? usersResult.User : new List<Base.ActiveDirectory.AzureADUser>();
                            if (items.Any())
                            {
                                users.AddRange(items);
                            }
                            // & evaluates both operands, with no short-circuit. The next page is
                            // followed only when a next link exists and getAllResult is true.
                            if (!string.IsNullOrWhiteSpace(usersResult?.ODataNextLink) & getAllResult)
                            {
                                var nextLink = regex.Match(usersResult.ODataNextLink).Groups[1].Value;

                                if (!string.IsNullOrWhiteSpace(nextLink))
                                {
                                    // The next request is built from the original graphUri plus
                                    // the token. For example,
                                    // "…/users?api-version=1.6&$skiptoken=X'ABC1'".
                                    graphQuery = graphUri + "&$skiptoken=X'" + nextLink + "'";
                                }
                            }
                            else
                            {
                                // No next link, or getAllResult false, ends the loop after this
                                // page.
                                shouldStop = true;
                            }
                        }
                    }
                }
                while (getAllResult && !shouldStop);
                // Success carries every user gathered across the pages.
                return new Base.ActiveDirectory.AdResponse()
                {
                    Status = true,
                    Data = users,
                    Message = "Success"
                };
            }
            catch (System.Net.WebException ex)
            {
                // Network and HTTP errors become Status false with the exception message and null
                // Data.
                return new Base.ActiveDirectory.AdResponse()
                {
                    Status = false,
                    Data = null,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Resend the account activation code to the user.
        /// </summary>
        /// <param name="loginValidator"></param>
        /// <returns></returns>
        [HttpPost]
        public PartialViewResult ResendUserActivationCode(UserLoginValidator loginValidator)
        {
            try
            {
                // ResendUserActivationCode in AccountModel sends a new activation mail and returns
                // its status and the new code.
                var reSendActivationCode = _accountModel.ResendUserActivationCode(loginValidator);

                if (reSendActivationCode.Status)
                {
                    // On success the view gets a validator carrying the new code, marked as a
                    // resend rather than a first mail, with the same subdomain, email and
                    // callback.
                    var validator = new UserLoginValidator()
                    {
                        Subdomain = loginValidator.Subdomain,
                        TenantEmail = loginValidator.TenantEmail,
                        ActivationCode = reSendActivationCode.ActivationCode,
                        IsAccountActivationMailAlreadySent = false,
                        IsResendActivationCode = true,
                        CallBackUri = loginValidator.CallBackUri
                    };

                    ViewBag.UserLoginValidator = validator;
                    return PartialView("_EmailSentConfirmation");
                }
                else
                {
                    // On failure the same partial renders without a validator in ViewBag.
                    return PartialView("_EmailSentConfirmation");
                }
            }
            catch (HttpException exception)
            {
                // Rethrows with the same HTTP status code and message so MVC error handling sees
                // that status.
                throw new HttpException(exception.GetHttpCode(), exception.Message);
            }
            catch (Exception exception)
            {
                // Other failures are logged and the partial is still returned, without a
                // validator.
                LogExtension.LogError(string.Empty, "Error occured while finding user by account activation code", exception, System.Reflection.MethodBase.GetCurrentMethod());
                return PartialView("_EmailSentConfirmation");
            }
        }

        /// <summary>
        /// Re direct the user to the actual user activation process.
        /// </summary>
        /// <returns></returns>
        public ActionResult InvalidUserActivation()
        {
            // Reads the validator that ValidateEmail stored and removes it, so a reload of this
            // URL goes to the login page instead.
            if (Session["UserLoginValidator"] != null)
            {
                ViewBag.UserLoginValidator = Session["UserLoginValidator"];
                Session.Remove("UserLoginValidator");
                return View("AccountActivation");
            }
            else
            {
                return RedirectToAction("Login", "Accounts");
            }
        }

        /// <summary>
        /// Validate the cookie for cookie consent.
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [AllowAnonymous]
        [System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*")]
        public bool ValidateCookie()
        {
            try
            {
                // Compares the lowercased referrer authority with the configured domains. A
                // request with no referrer gets an empty authority and returns false.
                var authority = Request.UrlReferrer != null ? Request.UrlReferrer.Authority.ToLowerInvariant() : string.Empty;
                // EndsWith accepts any subdomain. For example, "app.example.com" matches a
                // DomainName of "example.com". Exact equality is required for BrandingDomain.
                if (authority.EndsWith(GlobalAppSettings.DomainName) || authority == GlobalAppSettings.BrandingDomain)
                {
                    // From an accepted origin, the result tells whether this request carries an
                    // authenticated sign-in.
                    return HttpContext.User.Identity.IsAuthenticated;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Failure to validate cookie consent", ex, System.Reflection.MethodBase.GetCurrentMethod());
                return false;
            }
        }

        /// <summary>
        /// Rendering the embedded view for dashboard.
        /// </summary>
        /// <returns></returns>
        public ActionResult Embed()
        {
            // Signed-in users get the embed view with a JWT for their account and the ServerUrl
            // from the query.
            if (HttpContext.User.Identity.IsAuthenticated)
            {
                // The user row is loaded by the email on the current ServerPrincipal.
                User currentuser = new UserManagement().FindUserByEmail((HttpContext.User as Base.ServerPrincipal).UserEmail);
                ViewBag.UserToken = new Base.Helpers.UserTokenHelper().GetUserJwtToken(string.Empty, currentuser);
                ViewBag.ServerUrl = Request.QueryString["ServerUrl"];
                return View("../home/embed");
            }
            else
            {
                // Anonymous users go to login with ReturnUrl "embed?ServerUrl=<encoded>", so they
                // return here after signing in.
                return Redirect(Url.Action("Login", "Accounts") + "?ReturnUrl=embed?ServerUrl=" + Url.Encode(Request.QueryString["ServerUrl"]));
            }
        }

        /// <summary>
        /// Redirecting to the Tenant specific Authentication providers
        /// </summary>
        /// <param name="authReturnUrl"></param>
        /// <returns></returns>
        public ActionResult OpenIdLogin(string authReturnUrl, string authSettings)
        {
            // tenantId comes from the request, and when present it travels to the callback to
            // grant tenant access.
            var tenantId = Request["tenantId"];
            var ctx = Request.GetOwinContext();
            // When TempData marks an external login, the OIDC settings are loaded on the server
            // and override the authSettings parameter. They come from the global provider, or from
            // the tenant id held in TempData.
            if (TempData["isExternalLogin"] != null)
            {
                var openIdAuthSettings = new List<AuthSettings>();
                if (TempData["useGlobalProvider"] != null && TempData["useGlobalProvider"].ToString().ToLower().Equals("true"))
                {
                    openIdAuthSettings = new AuthenticationManagement().GetAuthSettings(null, AuthProvider.OpenIdConnect);
                }
                else
                {
                    openIdAuthSettings = new AuthenticationManagement().GetAuthSettings(Guid.Parse(TempData["tenantId"].ToString()), AuthProvider.OpenIdConnect);
                }
                if (openIdAuthSettings != null && openIdAuthSettings.Count > 0)
                {
                    // Only the first matching provider's OIDC settings are used, serialized to
                    // JSON like the posted parameter.
                    authSettings = JsonConvert.SerializeObject(openIdAuthSettings[0].OIDCAuthSettings);
                }
                // A return URL from TempData replaces authReturnUrl.
                if (TempData["ReturnUrl"] != null)
                {
                    authReturnUrl = TempData["ReturnUrl"].ToString();
                }
            }
            // No settings means no provider to challenge, so the access-denied view is shown.
            if (string.IsNullOrWhiteSpace(authSettings))
            {
                return View("../Error/OAuthAccessDenied");
            }
            var authProviderLocation = Request["authProviderLocation"];
            // The settings travel in the authentication properties. LoginCallbackOidc reads
            // Identifier, TenantId and AuthProviderLocation back from info.Properties.Dictionary.
            var openIdSettings = JsonConvert.DeserializeObject<OIDCAuthSettings>(authSettings);
            var props = new Dictionary<string, string>
                {
                    { "Authority", openIdSettings.Authority },
                    { "ClientId", openIdSettings.ClientId },
                    { "ClientSecret", openIdSettings.ClientSecret},
                    { "Identifier", openIdSettings.Identifier},
                    {"AuthProviderLocation", authProviderLocation }
                };
            // TenantId is added only when supplied, so the callback treats its absence as no
            // tenant.
            if (!string.IsNullOrWhiteSpace(tenantId))
            {
                props.Add("TenantId", tenantId);
            }
            // After the provider returns, the browser goes to LoginCallbackOidc with the encoded
            // return URL. IsPersistent later decides the login cookie's persistence.
            var prop = new AuthenticationProperties(props)
            {
                RedirectUri = Url.Action("LoginCallbackOidc", "Accounts") + "?returnurl=" + Url.Encode(authReturnUrl),
                IsPersistent = true
            };
            // Challenges the OWIN middleware registered as "OpenIdConnect". The 401 below lets
            // that middleware issue the redirect to the provider.
            ctx.Authentication.Challenge(prop, "OpenIdConnect");
            HttpContext.Response.SuppressFormsAuthenticationRedirect = true;
            return new HttpUnauthorizedResult();
        }

        /// <summary>
        /// Initiates the Login callback of Open id.
        /// </summary>
        /// <param name="returnUrl">call back</param>
        /// <returns></returns>
        public ActionResult LoginCallbackOidc(string returnUrl)
        {
            // Each step of the callback is logged so a failed external sign-in can be traced.
            LogExtension.LogInfo(string.Empty, "Login called back from OIDC successfully", System.Reflection.MethodBase.GetCurrentMethod());
            var ipAddress = Request.UserHostAddress;
            // A missing or disallowed returnUrl becomes "~/", so returnUrl is never blank below.
            // The root check at the end then picks a landing page by role.
            returnUrl = !string.IsNullOrWhiteSpace(returnUrl) && IsAllowedReturnUrl(returnUrl) ? returnUrl : Url.Content("~/");
            var ctx = Request.GetOwinContext();
            LogExtension.LogInfo(string.Empty, "Retrieving user claims from cookies", System.Reflection.MethodBase.GetCurrentMethod());

            // .Result waits for the identity that the OIDC middleware stored in ExternalCookie.
            // The temporary cookie is signed out right after it is read.
            var info = ctx.Authentication.AuthenticateAsync("ExternalCookie").Result;

            // Sign out the temporary cookie after retrieving the user info from it.
            ctx.Authentication.SignOut("ExternalCookie");

            if (info != null)
            {
                // Identifier names the claim type that holds the email. The email comes from that
                // claim, then from the standard email claim, or is empty.
                string identifier = info.Properties.Dictionary["Identifier"];
                // With no TenantId in the properties, tenantId stays Guid.Empty and tenant access
                // is not changed.
                Guid tenantId = default(Guid);
                if (info.Properties.Dictionary.Keys.Any(x => x == "TenantId"))
                {
                    tenantId = Guid.Parse(info.Properties.Dictionary["TenantId"]);
                }
                LogExtension.LogInfo(string.Empty, "Retrieved user claims from cookies successfully", System.Reflection.MethodBase.GetCurrentMethod());
                var claims = info.Identity.Claims.ToList();
                // The copied claims form an ExternalCookie identity, which is then signed in.
                var claimIdentity = new System.Security.Claims.ClaimsIdentity(claims, DefaultAuthenticationTypes.ExternalCookie);
                // The external user id comes from the UserNameIdentityClaimType claim, or null
                // when that claim is absent.
                var externalUserId = claimIdentity.FindFirst(ExternalUserids.UserNameIdentityClaimType)?.Value;
                var email = claimIdentity.FindFirst(identifier) != null ? claimIdentity.FindFirst(identifier).Value : (claimIdentity.FindFirst(ExternalUserids.EmailClaimType) != null ? claimIdentity.FindFirst(ExternalUserids.EmailClaimType).Value : string.Empty);
                ctx.Authentication.SignIn(claimIdentity);
                // An email is required to match or create a local account.
                if (!string.IsNullOrWhiteSpace(email))
                {
                    try
                    {
                        var firstName = !string.IsNullOrWhiteSpace(claimIdentity.FindFirst(ExternalUserids.SchemaFirstnameType)?.Value) ? claimIdentity.FindFirst(ExternalUserids.SchemaFirstnameType)?.Value : new System.Net.Mail.MailAddress(email).User;
                        var lastName = claimIdentity.FindFirst(ExternalUserids.SchemaLastnameType)?.Value;
                        // displayName joins the names with a space only when a last name exists.
                        // For example, "Ann" and "Lee" give "Ann Lee"; "Ann" alone gives "Ann".
                        var displayName = firstName + (string.IsNullOrWhiteSpace(lastName) ? string.Empty : (" " + lastName));
                        var user = new UserManagement().FindUserByExternalUserId(externalUserId);
                        bool isUserExistWithGivenEmail = _userManagement.IsExistingEmail(email);
                        // The email is treated as taken when no user has this external id but the
                        // email exists, or when the matched user's email differs and the new email
                        // already exists. Either case redirects with an error.
                        if ((user == null && isUserExistWithGivenEmail) || (user != null && user.Email != email && isUserExistWithGivenEmail))
                        {
                            this.TempData[AuthenticationConstants.ResponseError] = true;
                            this.TempData[AuthenticationConstants.ResponseMessage] = Constants.UserWithEmailAlreadyExists;
                            return new RedirectResult(returnUrl);
                        }
                        else if (user == null && !isUserExistWithGivenEmail)
                        {
                            // A new user is created active and activated as an OpenIdConnect user,
                            // with an empty password and the external id.
                            var loggedUser = new User()
                            {
                                FirstName = firstName,
                                LastName = lastName,
                                DisplayName = displayName,
                                Contact = string.Empty,
                                Email = email,
                                Password = string.Empty,
                                IsActive = true,
                                IsActivated = true,
                                IsDeleted = false,
                                CreatedDate = DateTime.UtcNow,
                                ModifiedDate = DateTime.UtcNow,
                                Picture = string.Empty,
                                DirectoryTypeId = DirectoryType.OpenIdConnect,
                                ExternalProviderId = externalUserId
                            };
                            // AddUser's outputs are ignored. The user is reloaded by external id
                            // to get its stored UserId.
                            _userManagement.AddUser(loggedUser, out DateTime actualCreatedDate, out string errorMessage);
                            user = _userManagement.FindUserByExternalUserId(externalUserId);
                        }
                        else
                        {
                            // An existing user gets name, display name and modified date refreshed
                            // from the claims on every sign-in.
                            List<UpdateColumn> updatedColumnValues = new List<UpdateColumn>() {
                                                                                    new UpdateColumn {
                                                                                            ColumnName = SearchManager.FirstName,
                                                                                            Value = firstName
                                                                                        },
                                                                                    new UpdateColumn {
                                                                                            ColumnName = SearchManager.LastName,
                                                                                            Value = lastName
                                                                                        },
                                                                                    new UpdateColumn {
                                                                                            ColumnName = SearchManager.DBColumnDisplayName,
                                                                                            Value = displayName
                                                                                        },
                                                                                    new UpdateColumn {
                                                                                            ColumnName = SearchManager.ModifiedDate,
                                                                                            Value = DateTime.UtcNow
                                                                                        }
                                                                            };
                            // A changed email is written to the database and to the in-memory user
                            // used for the cookies below.
                            if (user.Email != email)
                            {
                                updatedColumnValues.Add(new UpdateColumn() { ColumnName = SearchManager.Email, Value = email });
                                user.Email = email;
                            }
                            _userManagement.UpdateUserProfileDetails(updatedColumnValues, user.UserId);
                        }
                        // Admin status decides the default landing page.
                        bool isAdmin = _globalAppSettings.IsAdmin(user.UserId);
                        // A user without access to the requested tenant is added to it, with
                        // AuthProviderLocation parsed from the properties as an enum name.
                        if (tenantId != Guid.Empty && !(new IDPUserManagement().IsUserHasTenantAccess(tenantId, null, user.UserId)))
                        {
                            var authProviderLocation = (AuthProviderLocation)Enum.Parse(typeof(AuthProviderLocation), info.Properties.Dictionary["AuthProviderLocation"]);
                            _accountModel.AddOpenIdUserinTenant(tenantId, user, authProviderLocation);
                        }
                        // Login cookies are set for the OpenIdConnect directory type, with
                        // persistence from the authentication properties.
                        _accountModel.SetLoginCookies(user, info.Properties.IsPersistent, DirectoryType.OpenIdConnect, ipAddress, Request.Url.GetLeftPart(UriPartial.Authority));
                        _accountModel.SetLanguageCookie(user);
                        // returnUrl is "~/" here when none was accepted. That value is replaced by
                        // UserManagement/index for admins or Home/Index for others.
                        if (string.IsNullOrWhiteSpace(returnUrl) || returnUrl == Url.Content("~/"))
                        {
                            if (isAdmin)
                            {
                                returnUrl = Url.Action("index", "UserManagement");
                            }
                            else
                            {
                                returnUrl = Url.Action("Index", "Home");
                            }
                        }
                    }
                    catch (Syncfusion.Server.Base.DataClasses.ApiException ex)
                    {
                        this.TempData[AuthenticationConstants.ResponseError] = true;
                        // A user-not-found error shows its own message. Any other API error shows
                        // the generic user-added error.
                        this.TempData[AuthenticationConstants.ResponseMessage] = ex.ErrorCode == ErrorCode.UserNotFoundError ? ex.ErrorMessage : SearchManager.UserAddedToServerError;
                        return new RedirectResult(returnUrl);
                    }
                    return new RedirectResult(returnUrl);
                }
                else
                {
                    this.TempData[AuthenticationConstants.ResponseError] = true;
                    this.TempData[AuthenticationConstants.ResponseMessage] = Constants.DisplayInvalidIdentifierError;
                }
            }
            // Reached when no external identity was found or no email was present. TempData ends
            // with the access-denied message before the redirect.
            this.TempData[AuthenticationConstants.ResponseError] = true;
            this.TempData[AuthenticationConstants.ResponseMessage] = Constants.DisplayAccessDeniedError;
            return new RedirectResult(returnUrl);
        }

        /// <summary>
        /// Redirecting to the Tenant specific Authentication providers
        /// </summary>
        /// <param name="authReturnUrl"></param>
        /// <returns></returns>
        public ActionResult OAuthLogin(string authSettings, string tenantId, string authReturnUrl)
        {
            // Unlike OpenIdLogin, tenantId is a bound parameter here and is also used for
            // tenant-specific settings.
            var ctx = Request.GetOwinContext();
            if (TempData["isExternalLogin"] != null)
            {
                var oAuthAuthSettings = new List<AuthSettings>();
                if (TempData["useGlobalProvider"] != null && TempData["useGlobalProvider"].ToString().ToLower().Equals("true"))
                {
                    oAuthAuthSettings = new AuthenticationManagement().GetAuthSettings(null, AuthProvider.OAuth);
                }
                else
                {
                    // Tenant-specific OAuth settings need tenantId to parse as a GUID.
                    oAuthAuthSettings = new AuthenticationManagement().GetAuthSettings(Guid.Parse(tenantId), AuthProvider.OAuth);
                }
                if (oAuthAuthSettings != null && oAuthAuthSettings.Count > 0)
                {
                    // Only the first matching provider's OAuth settings are used.
                    authSettings = JsonConvert.SerializeObject(oAuthAuthSettings[0].OAuthAuthSettings);
                }
                if (TempData["ReturnUrl"] != null)
                {
                    authReturnUrl = TempData["ReturnUrl"].ToString();
                }
            }
            // No settings means nothing to challenge, so the access-denied view is shown.
            if (string.IsNullOrWhiteSpace(authSettings))
            {
                return View("../Error/OAuthAccessDenied");
            }
            var verifier = string.Empty;
            // CreateCodeChallenge returns the PKCE challenge and gives back the verifier through
            // out. Both travel in the authentication properties for the OAuth2 handler.
            var code_challenge = _accountModel.CreateCodeChallenge(out verifier);
            var authProviderLocation = Request["authProviderLocation"];
            // The whole settings JSON is carried in the properties. LoginCallbackOauth reads it
            // back to know which claims hold email and names.
            var props = new Dictionary<string, string>
                    {
                        { "OAuthSettings", authSettings },
                        { "CodeVerifier", verifier },
                        { "CodeChallenge", code_challenge },
                        {"AuthProviderLocation", authProviderLocation }
                    };
            if (!string.IsNullOrWhiteSpace(tenantId))
            {
                props.Add("TenantId", tenantId);
            }
            // The provider's return lands on LoginCallbackOauth with the encoded return URL.
            var prop = new AuthenticationProperties(props)
            {
                RedirectUri = Url.Action("LoginCallbackOauth", "Accounts") + "?returnurl=" + Url.Encode(authReturnUrl),
                IsPersistent = true
            };
            // Challenges the middleware registered as "OAuth2". The 401 below becomes its
            // redirect.
            ctx.Authentication.Challenge(prop, "OAuth2");
            HttpContext.Response.SuppressFormsAuthenticationRedirect = true;
            return new HttpUnauthorizedResult();
        }

        /// <summary>
        /// Initiates the Login callback of OAuth.
        /// </summary>
        /// <param name="returnUrl">call back</param>
        /// <returns></returns>
        public ActionResult LoginCallbackOauth(string returnUrl)
        {
            LogExtension.LogInfo(string.Empty, "Login called back from OAuth successfully", System.Reflection.MethodBase.GetCurrentMethod());
            var ipAddress = Request.UserHostAddress;
            // A missing or disallowed returnUrl becomes "~/", as in the OIDC callback.
            returnUrl = !string.IsNullOrWhiteSpace(returnUrl) && IsAllowedReturnUrl(returnUrl) ? returnUrl : Url.Content("~/");
            var ctx = Request.GetOwinContext();
            LogExtension.LogInfo(string.Empty, "Retrieving user claims from cookies", System.Reflection.MethodBase.GetCurrentMethod());

            // Reads and then signs out the temporary ExternalCookie identity.
            var info = ctx.Authentication.AuthenticateAsync("ExternalCookie").Result;

            // Sign out the temporary cookie after retrieving the user info from it.
            ctx.Authentication.SignOut("ExternalCookie");



            if (info != null)
            {
                // The settings stored by OAuthLogin name the claim types for email, first name and
                // last name.
                var authSettings = JsonConvert.DeserializeObject<OAuthAuthSettings>(info.Properties.Dictionary["OAuthSettings"]);
                Guid tenantId = default(Guid);
                if (info.Properties.Dictionary.Keys.Any(x => x == "TenantId"))
                {
                    tenantId = Guid.Parse(info.Properties.Dictionary["TenantId"]);
                }
                LogExtension.LogInfo(string.Empty, "Retrieved user claims from cookies successfully", System.Reflection.MethodBase.GetCurrentMethod());
                var claims = info.Identity.Claims.ToList();
                var claimIdentity = new System.Security.Claims.ClaimsIdentity(claims, DefaultAuthenticationTypes.ExternalCookie);
                // The external user id is the "sub" claim.
                var externalUserId = claimIdentity.FindFirst("sub")?.Value;
                // The email comes only from the configured UserInfoEmail claim, with no fallback
                // claim, unlike the OIDC callback.
                var email = claimIdentity.FindFirst(authSettings.UserInfoEmail) != null ? claimIdentity.FindFirst(authSettings.UserInfoEmail).Value : string.Empty;
                ctx.Authentication.SignIn(claimIdentity);
                if (!string.IsNullOrWhiteSpace(email))
                {
                    try
                    {
                        // Without a first-name claim, the local part of the email becomes the
                        // first name.
                        var firstName = !string.IsNullOrWhiteSpace(claimIdentity.FindFirst(authSettings.UserInfoFirstname)?.Value) ? claimIdentity.FindFirst(authSettings.UserInfoFirstname)?.Value : new System.Net.Mail.MailAddress(email).User;
                        // A missing last-name claim gives an empty string, not null.
                        var lastName = (claimIdentity.FindFirst(authSettings.UserInfoLastname) != null) ? claimIdentity.FindFirst(authSettings.UserInfoLastname).Value : string.Empty;
                        var displayName = firstName + (string.IsNullOrWhiteSpace(lastName) ? string.Empty : (" " + lastName));
                        var user = new UserManagement().FindUserByExternalUserId(externalUserId);
                        bool isUserExistWithGivenEmail = _userManagement.IsExistingEmail(email);
                        // The email conflict rule is the same as in the OIDC callback: an email
                        // already owned by another account stops the sign-in.
                        if ((user == null && isUserExistWithGivenEmail) || (user != null && user.Email != email && isUserExistWithGivenEmail))
                        {
                            this.TempData[AuthenticationConstants.ResponseError] = true;
                            this.TempData[AuthenticationConstants.ResponseMessage] = Constants.UserWithEmailAlreadyExists;
                            return new RedirectResult(returnUrl);
                        }
                        else if (user == null && !isUserExistWithGivenEmail)
                        {
                            // A new user is created as an OAuth directory user, active and
                            // activated.
                            var loggedUser = new User()
                            {
                                FirstName = firstName,
                                LastName = lastName,
                                DisplayName = displayName,
                                Contact = string.Empty,
                                Email = email,
                                Password = string.Empty,
                                IsActive = true,
                                IsActivated = true,
                                IsDeleted = false,
                                CreatedDate = DateTime.UtcNow,
                                ModifiedDate = DateTime.UtcNow,
                                Picture = string.Empty,
                                DirectoryTypeId = DirectoryType.OAuth,
                                ExternalProviderId = externalUserId
                            };
                            _userManagement.AddUser(loggedUser, out DateTime actualCreatedDate, out string errorMessage);
                            // The user is reloaded by external id to obtain its UserId.
                            user = _userManagement.FindUserByExternalUserId(externalUserId);
                        }
                        else
                        {
                            // An existing user's names and modified date are refreshed from the
                            // claims.
                            List<UpdateColumn> updatedColumnValues = new List<UpdateColumn>() {
                                                                                    new UpdateColumn {
                                                                                            ColumnName = SearchManager.FirstName,
                                                                                            Value = firstName
                                                                                        },
                                                                                    new UpdateColumn {
                                                                                            ColumnName = SearchManager.LastName,
                                                                                            Value = lastName
                                                                                        },
                                                                                    new UpdateColumn {
                                                                                            ColumnName = SearchManager.DBColumnDisplayName,
                                                                                            Value = displayName
                                                                                        },
                                                                                    new UpdateColumn {
                                                                                            ColumnName = SearchManager.ModifiedDate,
                                                                                            Value = DateTime.UtcNow
                                                                                        }
                                                                            };
                            // A changed email is written to the database and to the in-memory
                            // user.
                            if (user.Email != email)
                            {
                                updatedColumnValues.Add(new UpdateColumn() { ColumnName = SearchManager.Email, Value = email });
                                user.Email = email;
                            }
                            _userManagement.UpdateUserProfileDetails(updatedColumnValues, user.UserId);
                        }
                        bool isAdmin = _globalAppSettings.IsAdmin(user.UserId);
                        // Missing tenant access is granted using the AuthProviderLocation stored
                        // in the properties.
                        if (tenantId != Guid.Empty && !(new IDPUserManagement().IsUserHasTenantAccess(tenantId, null, user.UserId)))
                        {
                            var authProviderLocation = (AuthProviderLocation)Enum.Parse(typeof(AuthProviderLocation), info.Properties.Dictionary["AuthProviderLocation"]);
                            _accountModel.AddOpenIdUserinTenant(tenantId, user, authProviderLocation);
                        }
                        // Cookies are set for the OAuth directory type.
                        _accountModel.SetLoginCookies(user, info.Properties.IsPersistent, DirectoryType.OAuth, ipAddress, Request.Url.GetLeftPart(UriPartial.Authority));
                        _accountModel.SetLanguageCookie(user);
                        // "~/" is replaced by the role-based landing page.
                        if (string.IsNullOrWhiteSpace(returnUrl) || returnUrl == Url.Content("~/"))
                        {
                            if (isAdmin)
                            {
                                returnUrl = Url.Action("index", "UserManagement");
                            }
                            else
                            {
                                returnUrl = Url.Action("Index", "Home");
                            }
                        }
                    }
                    catch (Syncfusion.Server.Base.DataClasses.ApiException ex)
                    {
                        this.TempData[AuthenticationConstants.ResponseError] = true;
                        // A user-not-found error shows its own message, other API errors the
                        // generic one.
                        this.TempData[AuthenticationConstants.ResponseMessage] = ex.ErrorCode == ErrorCode.UserNotFoundError ? ex.ErrorMessage : SearchManager.UserAddedToServerError;
                        return new RedirectResult(returnUrl);
                    }
                    return new RedirectResult(returnUrl);
                }
                else
                {
                    this.TempData[AuthenticationConstants.ResponseError] = true;
                    this.TempData[AuthenticationConstants.ResponseMessage] = Constants.DisplayInvalidIdentifierValueError;
                }
            }
            // Without an identity or email, the access-denied message is stored last and the
            // browser goes to returnUrl.
            this.TempData[AuthenticationConstants.ResponseError] = true;
            this.TempData[AuthenticationConstants.ResponseMessage] = Constants.DisplayAccessDeniedError;
            return new RedirectResult(returnUrl);
        }
        #endregion

        #region Localization

        /// <summary>
        /// Url route for setting up current language 
        /// </summary>
        /// <param name="langTag"></param>
        /// <param name="returnUrl"></param>
        /// <returns></returns>
        [AllowAnonymous]
        [Route("set-language")]
        public JsonResult SetLanguage(string langTag, string returnUrl)
        {
            try
            {
                // GetCachedInstance returns a cached LanguageTag for the given text.
                i18n.LanguageTag i18nLanguageTag = LanguageTag.GetCachedInstance(langTag);
                // Only a valid tag is saved, in an HttpOnly cookie that lasts one year.
                if (i18nLanguageTag.IsValid())
                {
                    Response.Cookies.Add(new System.Web.HttpCookie("i18n.userlangtag")
                    {
                        Value = i18nLanguageTag.ToString(),
                        HttpOnly = true,
                        Expires = DateTime.UtcNow.AddYears(1)
                    });
                }


                // The tag is applied to the current request even when it failed the validity
                // check.
                HttpContext.SetPrincipalAppLanguageForRequest(i18nLanguageTag);

                // For signed-in users the tag is recomputed from the request cookies. A user
                // cookie wins, then a system cookie, then the configured system language, then the
                // application default.
                if (HttpContext.User.Identity.IsAuthenticated) 
                {
                    string languageTag = (!string.IsNullOrWhiteSpace(GlobalAppSettings.SystemSettings.Language)) ? GlobalAppSettings.SystemSettings.Language : LocalizedApplication.Current.DefaultLanguage;
                    var systemLanguageTag = (Request.Cookies["i18n.systemlangtag"] != null && !string.IsNullOrWhiteSpace(Request.Cookies["i18n.systemlangtag"].Value)) ? i18n.LanguageTag.GetCachedInstance(Request.Cookies["i18n.systemlangtag"].Value) : i18n.LanguageTag.GetCachedInstance(languageTag);
                    i18nLanguageTag = (Request.Cookies["i18n.userlangtag"] != null && !string.IsNullOrWhiteSpace(Request.Cookies["i18n.userlangtag"].Value))
                        ? i18n.LanguageTag.GetCachedInstance(Request.Cookies["i18n.userlangtag"].Value)
                        : systemLanguageTag;
                }


                // When returnUrl is set, the URL localizer writes the chosen language tag into the
                // URL path. A null tag passes null.
                if (returnUrl.IsSet())
                    returnUrl = LocalizedApplication.Current.UrlLocalizerForApp
                                                      .SetLangTagInUrlPath(HttpContext,
                                                                           returnUrl,
                                                                           UriKind.RelativeOrAbsolute,
                                                                           i18nLanguageTag == null ? null : i18nLanguageTag.ToString());
                // The client receives the possibly rewritten returnUrl as JSON.
                return Json(new
                {
                    returnUrl = returnUrl
                });
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in setting language ",ex, System.Reflection.MethodBase.GetCurrentMethod());
                // Errors are logged and null is returned, so the action writes an empty response.
                return null;
            }
        }
        #endregion
    }
}
