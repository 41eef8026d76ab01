/*
 * Builds the application's URL routing table on a RouteCollection, in an order that decides both
 * which action answers an incoming request and which URL is produced for outgoing links. ASP.NET
 * routing tries routes in the order they were added and stops at the first match. So the custom
 * site route, the ignored resources and the attribute routes come first, then a long list of fixed
 * URLs, each bound to one controller action, and last a general lowercase fallback. Several URLs
 * lead to the same controller and action; when a link is generated for such a pair, the earliest
 * registered route that fits supplies the URL.
 */
namespace Syncfusion.Server.IdentityProvider
{
    using System.Web.Mvc;
    using System.Web.Routing;
    using Syncfusion.IdentityProvider.Handlers;

    /// <summary>
    /// Route configurations.
    /// </summary>
    public class RouteConfig
    {
        /// <summary>
        /// Prevents a default instance of the <see cref="RouteConfig" /> class from being created.
        /// </summary>
        private RouteConfig()
        {
        }

        /// <summary>
        /// Registers the routes.
        /// </summary>
        /// <param name="routes">Collection of <see cref="RouteCollection" />.</param>
        public static void RegisterRoutes(RouteCollection routes)
        {
            // Generated URLs from the routes in this collection have their path lowercased, which
            // keeps outgoing links in the same lowercase style as the literal URLs below; incoming
            // URL matching is case-insensitive regardless.
            routes.LowercaseUrls = true;
            // Added before every other route, so this route is consulted first for each request
            // and each URL generation, and anything it matches never reaches the mappings below.
            routes.Add(new CustomSiteRoutes());
            // Requests for .axd handler resources, with any extra path after them, stop routing
            // here and are left to their own HTTP handlers instead of being sent to an MVC
            // controller.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // The browser's icon request is likewise kept out of MVC so it cannot fall through to
            // the catch-all route at the end and be read as a controller name.
            routes.IgnoreRoute("favicon.ico");
            // Attribute routes declared on controllers are registered here, ahead of the
            // conventional maps, so where an attribute route and a mapping below match the same
            // URL, the attribute route wins.
            routes.MapMvcAttributeRoutes();

            // Each of the four image path segments has a default, so shorter paths still match;
            // for example content/images/a/b gives arg1 "a", arg2 "b", and empty strings for arg3
            // and arg4, all passed to the same redirection action.
            routes.MapRoute(
                "Content",
                "content/images/{arg1}/{arg2}/{arg3}/{arg4}",
                new
                {
                    controller = "FileDownload",
                    action = "ContentRedirection",
                    arg1 = string.Empty,
                    arg2 = string.Empty,
                    arg3 = string.Empty,
                    arg4 = string.Empty
                });

            // The remaining routes are mostly fixed literal URLs with no parameters, so their
            // order among themselves only matters where two of them point at the same controller
            // and action.
            routes.MapRoute(
                    "Login",
                    "login",
                    new { controller = "Accounts", action = "Login" });

            // This literal path lies under administration/user-directory-settings but is a
            // separate route, so it matches only this exact URL and does not go to the general
            // directory settings page.
            routes.MapRoute(
                "Kerberos Authetication",
                "administration/user-directory-settings/kerberos",
                new { controller = "Administration", action = "KerberosAuthentication" });

            routes.MapRoute(
               "RecoverAccount",
               "accounts/recover",
               new { controller = "Accounts", action = "RecoverAccount" });

            routes.MapRoute(
               "ResendForgotPasswordMail",
               "accounts/resend-forgot-password-mail",
               new { controller = "Accounts", action = "ResendForgotPasswordMail" });

            routes.MapRoute(
                "ForgotPasswordConfirmation",
                "accounts/forgot-password/code-confirmation",
                new { controller = "Accounts", action = "CodeConfirmation" });

            routes.MapRoute(
                "ForgotPasswordChange",
                "accounts/reset-password",
                new { controller = "Accounts", action = "ChangePassword" });

            routes.MapRoute(
                "ForgotPasswordChangeRedirection",
                "accounts/forgot-password/change-password",
                new { controller = "Accounts", action = "ChangePasswordRedirection" });

            routes.MapRoute(
                "CreatePassword",
                "accounts/create-password",
                new { controller = "Accounts", action = "CreatePassword" });

            routes.MapRoute(
               "ManageAccount",
               "accounts/manage",
               new { controller = "User", action = "ManageAccount" });

            routes.MapRoute(
               "Privacy",
               "accounts/privacy-policy-confirmation",
               new { controller = "Accounts", action = "Privacy" });

            routes.MapRoute(
                    "syncfusionlogin",
                    "accounts/syncfusionlogin",
                    new { controller = "Accounts", action = "SyncfusionLogin" });

            // The fixed signin-oidc path receives the OpenID Connect sign-in response and sends it
            // to the Accounts callback action.
            routes.MapRoute(
                    "SignInOIDC",
                    "signin-oidc",
                    new { controller = "Accounts", action = "LoginCallbackOidc" });

            // Authorization requests to this versioned OAuth path and the logout path below go to
            // the OAuth controller.
            routes.MapRoute(
                    "OAuth",
                    "oauth/v1/authorize",
                    new { controller = "OAuth", action = "Authorize" });

            routes.MapRoute(
                    "OAuthLogout",
                    "oauth/logout",
                    new { controller = "OAuth", action = "Logout" });

            routes.MapRoute(
                    "AccountActivation",
                    "accounts/activate",
                    new { controller = "Accounts", action = "AccountActivation" });

            routes.MapRoute(
                    "AccountEmailActivation",
                    "accounts/email-verification",
                    new { controller = "Accounts", action = "InvalidUserActivation" });

            // The next four URLs all reach the same Administration action; when a link to that
            // action is generated, this first route is used, so generated links point to
            // /administration rather than to the site, e-mail or directory settings paths.
            routes.MapRoute(
                "Administration",
                "administration",
                new { controller = "Administration", action = "Administration" });

            routes.MapRoute(
                "SiteAdministration",
                "administration/site",
                new { controller = "Administration", action = "Administration" });

            routes.MapRoute(
                "EmailSettingsAdministration",
                "administration/e-mail-settings",
                new { controller = "Administration", action = "Administration" });

            routes.MapRoute(
                "ActiveDirectorySettingsAdministration",
                "administration/user-directory-settings",
                new { controller = "Administration", action = "Administration" });

            routes.MapRoute(
                "NotificationSettingsAdministration",
                "administration/notification-settings",
                new { controller = "Administration", action = "NotificationSettings" });

            routes.MapRoute(
                "UserSettingsAdministration",
                "administration/user-settings",
                new { controller = "Administration", action = "UserSettings" });

            routes.MapRoute(
                "GSuiteSettingsAdministration",
                "administration/updategooglesuitesettings",
                new { controller = "Administration", action = "UpdateGoogleSuiteSettings" });

            routes.MapRoute(
                "GSuiteCallBackAdministration",
                "administration/user-directory-settings/g-suite",
                new { controller = "Administration", action = "SaveToken" });

            routes.MapRoute(
               "AccountSettingsAdministration",
               "administration/account-settings",
               new { controller = "Administration", action = "AccountSettings" });

            routes.MapRoute(
               "LicenseSettingsAdministration",
               "administration/license-settings",
               new { controller = "Administration", action = "LicenseSettings" });

            // This URL and the authentication URL after it both lead to AuthenticationSettings;
            // generated links for that action take this first path.
            routes.MapRoute(
                "SAMLSettingsAdministration",
                "administration/saml-settings",
                new { controller = "Administration", action = "AuthenticationSettings" });

             routes.MapRoute(
                "AuthenticationSettingsAdministration",
                "administration/authentication",
                new { controller = "Administration", action = "AuthenticationSettings" });

            routes.MapRoute(
                "ActiveDirectoryScheduleSynchronization",
                "administration/user-directory-settings/schedule-synchronization",
                new { controller = "Administration", action = "ScheduleSynchronization" });

             routes.MapRoute(
                "AzureADScheduleSynchronization",
                "administration/user-directory-settings/schedule-azure-synchronization",
                new { controller = "Administration", action = "ScheduleAzureSynchronization" });

             routes.MapRoute(
                "DatabaseScheduleSynchronization",
                "administration/user-directory-settings/schedule-database-synchronization",
                new { controller = "Administration", action = "ScheduleDatabaseSynchronization" });

            routes.MapRoute(
                "GoogleSuiteScheduleSynchronization",
                "administration/user-directory-settings/schedule-g-suite-synchronization",
                new { controller = "Administration", action = "ScheduleGoogleSuiteSynchronization" });

            // Three URLs (user profile, profile edit and notification settings) all open the
            // Profilepage action, and generated links for it use user/profile because it is
            // registered first.
            routes.MapRoute(
                "User-Profile",
                "user/profile",
                new { controller = "User", action = "Profilepage" });

            routes.MapRoute(
                "Edit-Profile",
                "profile/edit",
                new { controller = "User", action = "Profilepage" });

            routes.MapRoute(
                "Edit-Notification-Settings",
                "profile/notification-settings",
                new { controller = "User", action = "Profilepage" });

            // The view and edit URLs for a user both go to ViewProfile; the edit path further
            // below is reached only when it is requested directly.
            routes.MapRoute(
               "View-Profile",
               "administration/user-management/users/view",
               new { controller = "UserManagement", action = "ViewProfile" });

            routes.MapRoute(
               "Change-password",
               "profile/change-password",
               new { controller = "User", action = "EditPassword" });

            // The last segment mixes two parameters with a literal dot; for example
            // user/avatar/5/32.png gives id "5", imagesize "32" and extension "png".
            routes.MapRoute(
               "Get-Avatar",
               "user/avatar/{id}/{imagesize}.{extension}",
               new { controller = "User", action = "Avatar", id = UrlParameter.Optional, imagesize = UrlParameter.Optional, extension = UrlParameter.Optional });

            routes.MapRoute(
               "UserManagementEditing",
               "administration/user-management/users/edit",
               new { controller = "UserManagement", action = "ViewProfile" });

            // Both this URL and the users listing URL below go to the index action, and generated
            // links for it take this earlier, shorter path.
            routes.MapRoute(
              "UserManagement",
              "administration/user-management",
              new { controller = "UserManagement", action = "index" });

            routes.MapRoute(
                    "GSuiteSSOCallBack",
                    "saml/callback/gsuite",
                    new { controller = "Accounts", action = "LoginCallbackGSuite" });

            routes.MapRoute(
                    "UserManagementListing",
                    "administration/user-management/users",
                    new { controller = "UserManagement", action = "index" });

            routes.MapRoute(
                    "SyncActiveDirectoryGroup",
                    "administration/user-management/groups/active-directory/synchronize",
                    new { controller = "Group", action = "ActiveDirectoryGroup" });

            routes.MapRoute(
                    "SyncAzureActiveDirectoryGroup",
                    "administration/user-management/groups/azure-active-directory/synchronize",
                    new { controller = "Group", action = "AzureADGroup" });

            routes.MapRoute(
                    "SyncGoogleSuiteGroup",
                    "administration/user-management/groups/g-suite/synchronize",
                    new { controller = "Group", action = "GoogleSuiteGroup" });

            routes.MapRoute(
                    "ActiveDirectoryUserImport",
                    "administration/user-management/users/import-active-directory",
                    new { controller = "UserManagement", action = "ActiveDirectoryUserImport" });

            routes.MapRoute(
                    "GetUserDataForImportFromDatabase",
                    "administration/user-management/users/import-database",
                    new { controller = "UserManagement", action = "GetUserDataForImportFromDatabase" });

            routes.MapRoute(
                    "ActiveDirectoryGroupImport",
                    "administration/user-management/groups/import-active-directory",
                    new { controller = "Group", action = "ActiveDirectoryGroupImport" });

            routes.MapRoute(
                    "AzureADUserImport",
                    "administration/user-management/users/import-azure-active-directory",
                    new { controller = "UserManagement", action = "AzureADUserImport" });

            routes.MapRoute(
                    "AzureADGroupImport",
                    "administration/user-management/groups/import-azure-active-directory",
                    new { controller = "Group", action = "AzureADGroupImport" });

             routes.MapRoute(
                    "GoogleSuiteUserImport",
                    "administration/user-management/users/import-g-suite",
                    new { controller = "UserManagement", action = "GoogleSuiteUserImport" });

            routes.MapRoute(
                   "GoogleSuiteGroupImport",
                   "administration/user-management/groups/import-g-suite",
                   new { controller = "Group", action = "GoogleSuiteGroupImport" });

            routes.MapRoute(
                    "SynchronizeUsers",
                    "administration/user-management/users/active-directory/synchronize",
                    new { controller = "UserManagement", action = "SynchronizeUsers" });

             routes.MapRoute(
                    "SynchronizeAzureUsers",
                    "administration/user-management/users/azure-active-directory/synchronize",
                    new { controller = "UserManagement", action = "SynchronizeAzureUsers" });

              routes.MapRoute(
                    "SynchronizeCustomDatabaseUsers",
                    "administration/user-management/users/import-user/synchronize",
                    new { controller = "UserManagement", action = "SynchronizeCustomDatabaseUsers" });

            routes.MapRoute(
                    "SynchronizeGoogleSuiteUsers",
                    "administration/user-management/users/g-suite/synchronize",
                    new { controller = "UserManagement", action = "SynchronizeGSuiteUsers" });

            routes.MapRoute(
                    "UserCSVupload",
                    "administration/user-management/users/import-csv",
                    new { controller = "UserManagement", action = "UploadFileFormAction" });

            routes.MapRoute(
                    "DownloadTemplate",
                    "administration/user-management/users/download/csvtemplate",
                    new { controller = "UserManagement", action = "DownloadTemplate" });

            // Controller and action names here are lowercase, which still resolves to the Group
            // controller because MVC matches controller and action names without regard to case.
            routes.MapRoute(
                   "GroupManagement",
                   "administration/user-management/groups",
                   new { controller = "group", action = "group" });

            routes.MapRoute(
                  "groupEdit",
                  "administration/user-management/groups/edit",
                  new { controller = "group", action = "editgroup" });

            // groupId is optional, so both groups/view and groups/view/7 reach viewgroup, the
            // first with no groupId value.
            routes.MapRoute(
                  "groupView",
                  "administration/user-management/groups/view/{groupId}",
                  new { controller = "group", action = "viewgroup", groupId = UrlParameter.Optional });

            // The single fixed path notifications sends the request to the notification
            // controller's user notification action.
            routes.MapRoute(
                "UserPermissions",
                "notifications",
                new { controller = "notification", action = "getusernotifications" });

            routes.MapRoute(
                "Sites",
                "sites",
                new { controller = "Home", action = "Index" });

            routes.MapRoute(
                "ApplicationAdmin",
                "applicationadmin",
                new { controller = "UserManagement", action = "ApplicationAdmin" });

            // clientId is optional, so applications and applications/abc both reach
            // ViewApplication, with clientId absent in the first case.
            routes.MapRoute(
                "ApplicationDetails",
                "applications/{clientId}",
                new { controller = "Application", action = "ViewApplication", clientId = UrlParameter.Optional });

            // This literal path must stay before the parameterized logo route below; otherwise
            // apps/icon/default would match that route with id set to "default".
            routes.MapRoute(
                "ApplicationDefaultLogo",
                "apps/icon/default",
                new { controller = "Application", action = "GetDefaultApplicationLogo", imageSize = UrlParameter.Optional });

            // imageSize defaults to "64", so apps/icon/7 gives id "7" and imageSize "64", while
            // apps/icon/7/128 gives imageSize "128".
            routes.MapRoute(
                "ApplicationLogo",
                "apps/icon/{id}/{imageSize}",
                new { controller = "Application", action = "ApplicationLogo", id = UrlParameter.Optional, imageSize = "64" });

            routes.MapRoute(
                "Delete-Account",
                "accounts/delete-account",
                new { controller = "User", action = "DeleteUserData" });

            routes.MapRoute(
                "ReactivateAccount",
                "reactivate-account",
                new { controller = "User", action = "UserAccountClosed" });

            // The cookie consent path and the cookie validation path below go to separate
            // controllers, Authorization and Accounts.
            routes.MapRoute(
                    "SetCookieConsent",
                    "cookie-consent",
                    new { controller = "Authorization", action = "SetCookieConsent" });

            routes.MapRoute(
                    "ValidateCookie",
                    "accounts/validate-cookie",
                    new { controller = "Accounts", action = "ValidateCookie" });

            routes.MapRoute(
                   "embed",
                   "embed",
                   new { controller = "Accounts", action = "embed" });

            // The startup page is a plain literal route to the ServerConfiguration controller,
            // listed last among the fixed routes.
            routes.MapRoute(
                   "startup",
                   "startup",
                   new { controller = "ServerConfiguration", action = "StartUp" });

            // Registered last, this general pattern catches any request no route above matched;
            // for example / becomes Home/Index with an empty id, and accounts/profile/3 becomes
            // controller accounts, action profile, id "3". It is added as a LowercaseRoute, which
            // lowercases the path of each URL it generates while leaving any query string after
            // the question mark as it was.
            routes.Add(new LowercaseRoute("{controller}/{action}/{id}", new RouteValueDictionary(new { controller = "Home", action = "Index", id = string.Empty }), new MvcRouteHandler()));
        }
    }
}
