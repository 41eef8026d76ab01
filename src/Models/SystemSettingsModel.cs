using Syncfusion.Server.Base;

namespace Syncfusion.Server.IdentityProvider.Models
{
    public class SystemSettingsModel
    {
        /// <summary>
        /// "success" when a mail server and a sender address are configured.
        /// </summary>
        public static string MailSettingsExist()
        {
            var settings = GlobalAppSettings.SystemSettings;
            return !string.IsNullOrWhiteSpace(settings.MailHost) && !string.IsNullOrWhiteSpace(settings.MailSenderAddress) ? "success" : "failure";
        }
    }
}
