/*
 * Supplies the mail template file names, the model whose values fill template placeholders, and
 * sender names from appSettings with fixed fallbacks.
 */
using System;
using System.Configuration;

namespace Syncfusion.Server.Base.DataClasses
{
    /// <summary>File names of the mail templates under App_Data/EmailTemplates.</summary>
    public class EmailTemplatePath
    {
        /// <summary>
        /// Unlike the other template names, this is an instance property, so reading it needs an
        /// EmailTemplatePath object.
        /// </summary>
        public string ActivationCodeTemplate { get; } = "ActivationCode.html";

        public static string ForgotPasswordTemplate => "ForgotPassword.html";

        public static string ResendForgotPasswordTemplate => "ResendForgotPassword.html";

        public static string PasswordUpdateByUserTemplate => "PasswordUpdateByUser.html";

        public static string ProfileUpdateByUserTemplate => "ProfileUpdateByUser.html";

        public static string UpdateProfilePictureByAdminTemplate => "UpdateProfilePictureByAdmin.html";

        public static string UpdateProfilePictureByUserTemplate => "UpdateProfilePictureByUser.html";

        public static string UserAccountCloseRequestedTemplate => "UserAccountCloseRequested.html";

        public static string UserAccountCloseCancelledTemplate => "UserAccountCloseCancelled.html";
    }

    /// <summary>Values a mail template's {{Name}} placeholders are filled from.</summary>
    public class EmailTemplateModel
    {
        /// <summary>
        /// TenantType is fixed at construction and read-only. Every other member is set after
        /// creation and stays null, false or an empty Guid until assigned.
        /// </summary>
        public EmailTemplateModel(TenantType tenantType)
        {
            TenantType = tenantType;
        }

        public TenantType TenantType { get; }

        public string BaseUrl { get; set; }

        public string IdPUrl { get; set; }

        public string OrganizationName { get; set; }

        public string EmailLogoLink { get; set; }

        public bool CanShowCopyright { get; set; }

        public string MailHeaderContent { get; set; }

        public string ItemUrl { get; set; }

        public Guid UserId { get; set; }

        public string UserName { get; set; }

        public string DisplayName { get; set; }

        public string FullName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        /// <summary>
        /// The Previous* members hold the values from before a change, alongside the current
        /// FirstName, LastName and Mobile.
        /// </summary>
        public string PreviousFirstName { get; set; }

        public string PreviousLastName { get; set; }

        public string Mobile { get; set; }

        public string PreviousMobile { get; set; }

        public string ToEmailAddress { get; set; }

        public string Admin { get; set; }

        public string ResetPasswordCode { get; set; }

        public string ActivationUrl { get; set; }

        /// <summary>
        /// Held as a preformatted string rather than a DateTime, so its text is used as given.
        /// </summary>
        public string ActivationExpirationDate { get; set; }
    }

    /// <summary>Sender display names of the mails (appSettings MailSenderIdp / MailSenderCloud).</summary>
    public static class MailSenderAddress
    {
        /// <summary>
        /// The ?? fallback applies only when the key is absent. A key set to an empty string yields
        /// empty text, not the default; the same holds for MailSenderCloud.
        /// </summary>
        public static string Idp => ConfigurationManager.AppSettings["MailSenderIdp"] ?? "Identity Provider";

        public static string SyncfusionCloud => ConfigurationManager.AppSettings["MailSenderCloud"] ?? "Cloud Services";
    }
}
