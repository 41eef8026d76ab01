/*
 * Builds and sends account-related notification emails, changes a user's password and reads a
 * user's notification preferences. Each mail method fills an EmailTemplateModel from the system
 * settings and its own arguments, renders it with TemplateEngine against a template path, and
 * hands the HTML to GlobalAppSettings.SendCustomMail. In the mail methods, failures are logged and
 * either turned into a false return or swallowed, rather than thrown. ChangePassword unwraps an
 * encoded, encrypted password with the token cryptography field and stores its hash through
 * UserManagement. It then pushes the change date to the user's tenants through IDPUserManagement.
 * The instance methods share the readonly fields, which are created per model instance;
 * SendActivationCode is static and uses none of them.
 */
using Newtonsoft.Json;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Encryption;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Mvc;
using log4net;
using Syncfusion.Server.Base.DataClasses.CryptoService.Keys;
using Syncfusion.Server.Base.Logger;
using Syncfusion.Server.Base.Utilities;
using SuppressMessage = System.Diagnostics.CodeAnalysis.SuppressMessageAttribute;

namespace Syncfusion.Server.IdentityProvider.Models
{
    /// <summary>
    /// UserManagementModel to handle the user activation process
    /// </summary>
    public class UserManagementModel
    {
        /// <summary>
        /// Tenant token cryptography object to hold token encrypt and decrypt key;
        /// </summary>
        private readonly TokenCryptography _tokenCryptography = new TokenCryptography(
            TokenCryptoServiceKeys.KeyBytes,
            TokenCryptoServiceKeys.InitVectorBytes);

        /// <summary>
        ///     User Management model object to get and save data
        /// </summary>
        private readonly UserManagement _userManagement = new UserManagement();

        /// <summary>
        /// Used only by ChangePassword, to copy the new password-changed date to the user's records
        /// in other tenants, which it locates by email address.
        /// </summary>
        private readonly IDPUserManagement _idpUserManagement = new IDPUserManagement();
        /// <summary>
        /// Sends the activation code to the user's email
        /// </summary>
        /// <param name="displayName"> userDetail data</param>
        /// <param name="userName"> userDetail data</param>
        /// <param name="toAddress">UserMailAddress</param>
        /// <param name="activationUrl">Application base URL</param>
        /// <param name="activationExpirationDate">Expiration date</param>
        /// <param name="isResendActivationCode"></param>
        public static bool SendActivationCode(
            ControllerContext context,
            string displayName,
            string userName,
            string toAddress,
            string activationUrl,
            DateTime activationExpirationDate,
            bool isResendActivationCode)
        {
            try
            {
                // A null, empty or whitespace-only address ends the call with false before any
                // template is read or mail is sent; the same guard opens the other methods that
                // take a toAddress.
                if (string.IsNullOrWhiteSpace(toAddress))
                {
                    return false;
                }
                string html;
                var emailTemplatePath = GlobalAppSettings.GetEmailTemplatesPath(new EmailTemplatePath().ActivationCodeTemplate);
                if (isResendActivationCode)
                {
                    // The expiration date is formatted with the system DateFormat before it enters
                    // the template, so the mail shows it in the configured date format.
                    var emailTemplateModel = new EmailTemplateModel(TenantType.IdentityProvider)
                    {
                        BaseUrl = GlobalAppSettings.SystemSettings.BaseUrl,
                        IdPUrl = CloudAppConfig.IdPUrl,
                        OrganizationName = GlobalAppSettings.SystemSettings.OrganizationName,
                        DisplayName = displayName,
                        UserName = userName,
                        ActivationUrl = activationUrl,
                        ActivationExpirationDate = activationExpirationDate.ToString(GlobalAppSettings.SystemSettings.DateFormat),
                    };

                    html = TemplateEngine<EmailTemplateModel>.BuildHtmlUsingTemplate(emailTemplatePath, emailTemplateModel);
                }
                else
                {
                    var emailTemplateModel = new EmailTemplateModel(TenantType.IdentityProvider)
                    {
                        BaseUrl = GlobalAppSettings.SystemSettings.BaseUrl,
                        IdPUrl = CloudAppConfig.IdPUrl,
                        OrganizationName = GlobalAppSettings.SystemSettings.OrganizationName,
                        DisplayName = displayName,
                        UserName = userName,
                        ActivationUrl = activationUrl,
                        ActivationExpirationDate = activationExpirationDate.ToString(GlobalAppSettings.SystemSettings.DateFormat),
                    };

                    html = TemplateEngine<EmailTemplateModel>.BuildHtmlUsingTemplate(emailTemplatePath, emailTemplateModel);
                }
                // The subject is the configured organization name followed by fixed text.
                string mailSubject = GlobalAppSettings.SystemSettings.OrganizationName+ ": New account activation ";
                GlobalAppSettings.SendCustomMail(toAddress, html, mailSubject,
                    MailSenderAddress.Idp, MailSenderAddress.SyncfusionCloud, "");
            }
            catch (Exception e)
            {
                // The recipient address is added to the log context so that a failed send can be
                // traced to its recipient.
                LogExtension.LogError(String.Empty, "Exception while sending activation code.", e,
                    System.Reflection.MethodBase.GetCurrentMethod(), " toAddress - " + toAddress);
                return false;
            }
            // True means only that rendering and the mail call returned without throwing; the
            // result of SendCustomMail is not checked here.
            return true;
        }
        /// <summary>
        /// To change the user password.
        /// </summary>
        /// <param name="newPassword">New password to set for user.</param>
        /// <param name="userId">User id to identify the user.</param>
        /// <returns> Returns the status whether the password is changed or not.</returns>
        public ApiResponse ChangePassword(string newPassword, Guid userId)
        {
            bool success;
            var returnMessage = string.Empty;
            // The incoming password is Base64 text wrapping UTF-8. Decoding, both decryptions and
            // the trimming run before the try, so malformed Base64, a failed decryption or a
            // too-short result throws to the caller instead of producing a failed ApiResponse.
            string decodedPassword = Encoding.UTF8.GetString(Convert.FromBase64String(newPassword));
            // The token decryption yields a ';'-separated string, and only the part before the
            // first ';' is decrypted again with Cryptography.Decryption; with no ';' the whole
            // string is used.
            string decryptedPassword = Cryptography.Decryption(_tokenCryptography.Decrypt(decodedPassword).Split(';')[0]);
            // Drops the first and last character of the decrypted text: a result of "\"abc\""
            // (length 5) becomes Substring(1, 3) = "abc". A result shorter than two characters
            // makes Substring throw ArgumentOutOfRangeException.
            decryptedPassword = decryptedPassword.Substring(1, decryptedPassword.Length - 2);
            try
            {
                // The UTC timestamp is taken once, so the local row and every tenant copy receive
                // the same PasswordChangedDate.
                var passwordChangedDate = DateTime.UtcNow;
                // Only the hash from PasswordHash.HashPassword is stored, never the plain text,
                // and it is written together with the change date in a single update of the user's
                // row.
                var isUpdated = _userManagement.UpdateUserProfileDetails(new List<Syncfusion.Server.Base.DataClasses.UpdateColumn> {
                    new UpdateColumn { ColumnName = GlobalAppSettings.DBColumns.DB_User.Password, Value = PasswordHash.HashPassword(decryptedPassword) },
                    new UpdateColumn { ColumnName = GlobalAppSettings.DBColumns.DB_User.PasswordChangedDate, Value = passwordChangedDate } }, userId);
                if (isUpdated)
                {
                    // The user is re-read to obtain the email address, which UpdateUserInTenants
                    // uses as its key. Only the change date is sent to tenants, not the hash. If
                    // FindUserByUserId returns null, reading Email throws and the catch reports
                    // failure, even though the local row has already been updated.
                    var user = _userManagement.FindUserByUserId(userId);
                    var updateDetails = new List<Syncfusion.Server.Base.DataClasses.UpdateColumn> { new UpdateColumn { ColumnName = GlobalAppSettings.DBColumns.DB_User.PasswordChangedDate, Value = passwordChangedDate }};
                    _idpUserManagement.UpdateUserInTenants(user.Email,updateDetails);
                }
                // Success mirrors only the local update result; the tenant update has no effect on
                // it unless it throws.
                success = isUpdated;
                returnMessage = "Password has been changed successfully.";
            }
            catch (Exception e)
            {
                LogExtension.LogError(String.Empty, "Exception while changing password.", e,
                    System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);
                returnMessage = "Password change unsuccessful.";
                success = false;
            }
            // ApiStatus is true on every path that reaches here, so callers must read Data.Success
            // and Data.Message for the outcome.
            return new ApiResponse { ApiStatus = true, Data = new ApiData() { Message = returnMessage, Success = success } };
        }

        public NotificationSettings GetUserNotificationSettings(Guid userId)
        {
            try
            {
                // The stored preferences are an XML string; a null, empty or whitespace value
                // means the user has none saved, and the system defaults apply.
                var notificationSettings = _userManagement.GetUserPreferNotificationSettings(userId);

                if (string.IsNullOrWhiteSpace(notificationSettings))
                {
                    return GlobalAppSettings.SystemSettings.DefaultNotificationSettings;
                }

                var userNotification = NotificationSerializer.NotificationXmlDeserializer(notificationSettings);
                // A null result from the deserializer also falls back to the system defaults.
                return userNotification ?? GlobalAppSettings.SystemSettings.DefaultNotificationSettings;
            }
            catch (Exception e)
            {
                LogExtension.LogError(string.Empty, "Error while getting notification settings.", e,
                    System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);
                // Unlike the two fallbacks above, an exception yields a freshly constructed
                // NotificationSettings, not the system defaults.
                return new NotificationSettings();
            }
        }

        public bool PasswordUpdateByUser(ControllerContext context, Guid userId, string toAddress, string fullName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(toAddress))
                {
                    return false;
                }

                // Admin stays null here, in contrast to UpdateProfilePictureByAdmin, which passes
                // an administrator name to the template.
                string admin = null;
                var emailTemplatePath = GlobalAppSettings.GetEmailTemplatesPath(EmailTemplatePath.PasswordUpdateByUserTemplate);
                 
                 var emailTemplateModel = new EmailTemplateModel(TenantType.IdentityProvider)
                 {
                     BaseUrl = GlobalAppSettings.SystemSettings.BaseUrl,
                     IdPUrl = CloudAppConfig.IdPUrl,
                     OrganizationName = GlobalAppSettings.SystemSettings.OrganizationName,
                     FullName = fullName,
                     Admin = admin,
                     CanShowCopyright = GlobalAppSettings.SystemSettings.IsEnableCopyrightInfo
                 };
                // When the configured login logo is the default SVG file, the mail points at a PNG
                // copy under BaseUrl; any other logo value is used as it is. A null LoginLogo
                // throws, is caught, and the method returns false.
                emailTemplateModel.EmailLogoLink = GlobalAppSettings.SystemSettings.LoginLogo.Contains("login_logo.svg") ? emailTemplateModel.BaseUrl + "/content/images/boldid/email/images/login_logo.png" : GlobalAppSettings.SystemSettings.LoginLogo;
                 var html = TemplateEngine<EmailTemplateModel>.BuildHtmlUsingTemplate(emailTemplatePath, emailTemplateModel);

                var mailSubject = GlobalAppSettings.SystemSettings.OrganizationName + ": Your password has been updated ";
                
                GlobalAppSettings.SendCustomMail(toAddress, html, mailSubject,
                    MailSenderAddress.Idp, MailSenderAddress.SyncfusionCloud, "");
            }
            catch (Exception e)
            {
                // This log text is shared by all the profile mail methods, so the logged method
                // name is what tells them apart.
                LogExtension.LogError(string.Empty, "Exception on Executemail updates - Error in getting mailid.", e,
                    System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);
                return false;
            }
            return true;
        }

        public bool ProfileUpdateByUser(ControllerContext context, Dictionary<string, string> updatedDetails, string toAddress, string fullName, string tenantDomain=null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(toAddress))
                {
                    return false;
                }

                // The mail is skipped only when the first name is blank and both last name and
                // mobile are null. For firstName "", lastName null and mobile null the method
                // returns false, but lastName "" lets it continue. Each indexer throws
                // KeyNotFoundException for a missing key, which the catch turns into false.
                if (string.IsNullOrWhiteSpace(updatedDetails["firstName"]) && updatedDetails["lastName"] == null && updatedDetails["mobile"] == null)
                {
                    return false;
                }

                var emailTemplatePath = GlobalAppSettings.GetEmailTemplatesPath(EmailTemplatePath.ProfileUpdateByUserTemplate);
                 // The dictionary must also hold email, previousFirstName, previousLastName and
                 // previousMobile, so that the template receives both the old and the new values.
                 var emailTemplateModel = new EmailTemplateModel(TenantType.IdentityProvider)
                 {
                     BaseUrl = GlobalAppSettings.SystemSettings.BaseUrl,
                     IdPUrl = CloudAppConfig.IdPUrl,
                     OrganizationName = GlobalAppSettings.SystemSettings.OrganizationName,
                     FullName = fullName,
                     PreviousFirstName = updatedDetails["previousFirstName"],
                     FirstName = updatedDetails["firstName"],
                     PreviousLastName = updatedDetails["previousLastName"],
                     LastName = updatedDetails["lastName"],
                     ToEmailAddress = updatedDetails["email"],
                     PreviousMobile = updatedDetails["previousMobile"],
                     Mobile = updatedDetails["mobile"],
                     Admin = null,
                     CanShowCopyright = GlobalAppSettings.SystemSettings.IsEnableCopyrightInfo
                     };
                emailTemplateModel.EmailLogoLink = GlobalAppSettings.SystemSettings.LoginLogo.Contains("login_logo.svg") ? emailTemplateModel.BaseUrl + "/content/images/boldid/email/images/login_logo.png" : GlobalAppSettings.SystemSettings.LoginLogo;
                 var html = TemplateEngine<EmailTemplateModel>.BuildHtmlUsingTemplate(emailTemplatePath, emailTemplateModel);

                var mailSubject = MailSenderAddress.SyncfusionCloud + ": Your profile has been updated ";

                GlobalAppSettings.SendCustomMail(toAddress, html, mailSubject,
                    MailSenderAddress.Idp, MailSenderAddress.SyncfusionCloud, "");
            }
            catch (Exception e)
            {
                LogExtension.LogError(string.Empty, "Exception on Executemail updates - Error in getting mailid.", e,
                    System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Update profile picture by admin
        /// </summary>
        /// <param name="context">context.Request.Url to get the current URL</param>
        /// <param name="userId">userId</param>
        /// <param name="toAddress">toAddress</param>
        /// <param name="fullName">fullName</param>
        public bool UpdateProfilePictureByAdmin(ControllerContext context, Guid userId, string toAddress, string fullName, string adminName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(toAddress))
                {
                    return false;
                }
                var emailTemplatePath = GlobalAppSettings.GetEmailTemplatesPath(EmailTemplatePath.UpdateProfilePictureByAdminTemplate);
                 var emailTemplateModel = new EmailTemplateModel(TenantType.IdentityProvider)
                 {
                     BaseUrl = GlobalAppSettings.SystemSettings.BaseUrl,
                     IdPUrl = CloudAppConfig.IdPUrl,
                     OrganizationName = GlobalAppSettings.SystemSettings.OrganizationName,
                     FullName = fullName,
                     Admin = adminName
                     };
                 var html = TemplateEngine<EmailTemplateModel>.BuildHtmlUsingTemplate(emailTemplatePath, emailTemplateModel);
                var mailSubject = GlobalAppSettings.SystemSettings.OrganizationName + ": Your profile picture has been updated by System Administrator";

                // Uses the three-argument SendCustomMail overload, so the sender addresses the
                // other methods pass explicitly are not given here.
                GlobalAppSettings.SendCustomMail(toAddress, html, mailSubject);
            }
            catch (Exception e)
            {
                LogExtension.LogError(string.Empty, "Exception on Executemail updates - Error in getting mailid.", e,
                    System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Update profile picture by user
        /// </summary>
        /// <param name="context">context.Request.Url to get the current URL</param>
        /// <param name="userId">userId</param>
        /// <param name="toAddress">toAddress</param>
        /// <param name="fullName">fullName</param>
        public bool UpdateProfilePictureByUser(ControllerContext context, Guid userId, string toAddress, string fullName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(toAddress))
                {
                    return false;
                }

                // Admin is null for this user-made change, as in PasswordUpdateByUser.
                string admin = null;
                var emailTemplatePath = GlobalAppSettings.GetEmailTemplatesPath(EmailTemplatePath.UpdateProfilePictureByUserTemplate);               
                var emailTemplateModel = new EmailTemplateModel(TenantType.IdentityProvider)
                {
                    BaseUrl = GlobalAppSettings.SystemSettings.BaseUrl,
                    IdPUrl = CloudAppConfig.IdPUrl,
                    OrganizationName = GlobalAppSettings.SystemSettings.OrganizationName,
                    FullName = fullName,
                    Admin = admin,
                    CanShowCopyright = GlobalAppSettings.SystemSettings.IsEnableCopyrightInfo
                };
                // Uses the same logo substitution as PasswordUpdateByUser, with the same false
                // return if LoginLogo is null.
                emailTemplateModel.EmailLogoLink = GlobalAppSettings.SystemSettings.LoginLogo.Contains("login_logo.svg") ? emailTemplateModel.BaseUrl + "/content/images/boldid/email/images/login_logo.png" : GlobalAppSettings.SystemSettings.LoginLogo;
                var html = TemplateEngine<EmailTemplateModel>.BuildHtmlUsingTemplate(emailTemplatePath, emailTemplateModel);
                
                var mailSubject = GlobalAppSettings.SystemSettings.OrganizationName + ": Your profile picture has been updated ";
                
                GlobalAppSettings.SendCustomMail(toAddress, html, mailSubject,
                        MailSenderAddress.Idp, MailSenderAddress.SyncfusionCloud, "");
            }
            catch (Exception e)
            {
                LogExtension.LogError(string.Empty, "Exception on Executemail updates - Error in getting mailid.", e,
                    System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Notify User Account Close Requested
        /// </summary>
        /// <param name="userDetail">userDetail</param>
        public void NotifyUserAccountCloseRequested(User userDetail)
        {
            try
            {
                // Start and completion are logged as info around the send, so the log shows when a
                // notification was attempted.
                LogExtension.LogInfo(string.Empty, "Started notifying user account delete request",
                    System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);

                var emailTemplatePath = GlobalAppSettings.GetEmailTemplatesPath(EmailTemplatePath.UserAccountCloseRequestedTemplate);
                // Only the display name and the base, IdP and organization fields are set; a null
                // userDetail throws here and is caught below.
                var emailTemplateModel = new EmailTemplateModel(TenantType.IdentityProvider)
                 {
                     BaseUrl = GlobalAppSettings.SystemSettings.BaseUrl,
                     IdPUrl = CloudAppConfig.IdPUrl,
                     OrganizationName = GlobalAppSettings.SystemSettings.OrganizationName,
                     FullName = userDetail.DisplayName,
                     };
                var html = TemplateEngine<EmailTemplateModel>.BuildHtmlUsingTemplate(emailTemplatePath, emailTemplateModel);

                var mailSubject = GlobalAppSettings.SystemSettings.OrganizationName + ": User account delete request ";
                
                // The recipient comes from userDetail.Email without a blank check. Any failure is
                // logged, and the method returns normally, so callers get no signal of it.
                GlobalAppSettings.SendCustomMail(userDetail.Email, html, mailSubject,
                    MailSenderAddress.Idp, MailSenderAddress.SyncfusionCloud, "");
            }
            catch (Exception e)
            {
                LogExtension.LogError(string.Empty, "Exception while notifying user account delete request",
                    e, System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);
            }
            // Completion is logged even after an error was caught, so a failed send leaves both an
            // error entry and a completed entry.
            LogExtension.LogInfo(string.Empty, "Completed notifying user account delete request",
                System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);
        }

        /// <summary>
        /// Notifies the user if the user account close request is cancelled.
        /// </summary>
        /// <param name="userDetail">userDetail</param>
        public void NotifyUserAccountCloseCancelled(User userDetail)
        {
            try
            {
                LogExtension.LogInfo(string.Empty, "Started notifying user account delete cancel request",
                    System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);

                // Mirrors NotifyUserAccountCloseRequested with the cancel template and subject;
                // errors are likewise logged and never rethrown.
                var emailTemplatePath = GlobalAppSettings.GetEmailTemplatesPath(EmailTemplatePath.UserAccountCloseCancelledTemplate);

                var emailTemplateModel = new EmailTemplateModel(TenantType.IdentityProvider)
                 {
                     BaseUrl = GlobalAppSettings.SystemSettings.BaseUrl,
                     IdPUrl = CloudAppConfig.IdPUrl,
                     OrganizationName = GlobalAppSettings.SystemSettings.OrganizationName,
                     FullName = userDetail.DisplayName,
                 };
                var html = TemplateEngine<EmailTemplateModel>.BuildHtmlUsingTemplate(emailTemplatePath, emailTemplateModel);

                var mailSubject = GlobalAppSettings.SystemSettings.OrganizationName + ": User account cancel delete request ";
                
                GlobalAppSettings.SendCustomMail(userDetail.Email, html, mailSubject,
                    MailSenderAddress.Idp, MailSenderAddress.SyncfusionCloud, "");
            }
            catch (Exception e)
            {
                LogExtension.LogError(string.Empty, "Exception while notifying user account delete cancel request",
                    e, System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);
            }
            // As in the request notice, this entry is written whether or not the send succeeded.
            LogExtension.LogInfo(string.Empty, "Completed notifying user account delete cancel request",
                System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);
        }
    }
}
