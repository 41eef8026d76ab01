/*
 * Sends HTML mail over SMTP using host, port, SSL and credential settings read from SystemSettings
 * at each call. It also builds paths to mail templates under the App_Data folder. A new
 * MailMessage and SmtpClient are created and disposed per call, so no connection is kept between
 * mails.
 */
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace Syncfusion.Server.Base
{
    public partial class GlobalAppSettings
    {
        /// <summary>Sends an HTML mail with the SMTP settings of SystemSettings. senderName names the sending
        /// service (Sender header), senderDisplay the From display name; cc is a comma-separated list and
        /// attachment an optional file path.</summary>
        public static void SendCustomMail(string toAddress, string body, string subject, string senderName = null, string senderDisplay = null, string cc = null, object attachment = null)
        {
            // Read once so that every mail field comes from the same settings object even if
            // settings are reloaded meanwhile.
            var settings = SystemSettings;
            using (var message = new MailMessage())
            using (var client = new SmtpClient(settings.MailHost, settings.MailPort))
            {
                // From always uses the configured sender address; only its display name varies,
                // falling back to MailSenderName when senderDisplay is blank.
                message.From = new MailAddress(settings.MailSenderAddress, string.IsNullOrWhiteSpace(senderDisplay) ? settings.MailSenderName : senderDisplay);
                if (!string.IsNullOrWhiteSpace(senderName))
                {
                    message.Sender = new MailAddress(settings.MailSenderAddress, senderName);
                }
                // MailAddressCollection.Add accepts a comma-separated list, so toAddress and cc
                // may each name several recipients; an empty toAddress throws.
                message.To.Add(toAddress);
                if (!string.IsNullOrWhiteSpace(cc))
                {
                    message.CC.Add(cc);
                }
                // A non-string attachment object is ignored; a path to a missing file throws when
                // the Attachment is built.
                if (attachment is string file && file.Length > 0)
                {
                    message.Attachments.Add(new Attachment(file));
                }
                message.Subject = subject;
                message.Body = body;
                message.IsBodyHtml = true;
                message.BodyEncoding = Encoding.UTF8;
                message.SubjectEncoding = Encoding.UTF8;
                client.EnableSsl = settings.MailEnableSsl;
                // Without a user name no credentials are set, and the client sends
                // unauthenticated.
                if (!string.IsNullOrEmpty(settings.MailUserName))
                {
                    client.Credentials = new NetworkCredential(settings.MailUserName, settings.MailPassword);
                }
                // SMTP failures surface to the caller as exceptions; nothing here catches them.
                client.Send(message);
            }
        }

        public static string GetEmailTemplatesPath(string templateName)
        {
            // For example, "x.html" gives <App_Data folder>EmailTemplates plus the separator and
            // x.html.
            return Path.Combine(GetAppDataFolderPath(), "EmailTemplates", templateName);
        }
    }
}
