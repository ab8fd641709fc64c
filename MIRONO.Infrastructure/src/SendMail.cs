/*
 * Sends e-mail using SMTP settings read from the configuration service on every use, so changed
 * preferences apply to the next message without a restart. The four-argument Send builds a message
 * from the configured sender and hands it to the other Send. That method checks that a server and
 * a sender are set, builds an SmtpClient for this one message, and reports the outcome as a bool
 * instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using CommonServiceLocator;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure
{
    /// <summary>
    /// Sends mail through the SMTP server that the mail preferences keep in the program's configuration
    /// (ServerAddress, PortNumber, UseSecureSocketLayer, EmailAddress and SenderPassword, the password stored encrypted).
    /// </summary>
    public static class SendMail
    {
        /// <summary>
        /// Resolves the configuration service through the service locator on each call; no value is
        /// cached.
        /// </summary>
        private static string Setting(ConfigurationSetting setting) =>
            ServiceLocator.Current.GetInstance<IConfigurationService>().Get<string>(setting);

        public static bool IsConfigured =>
            !string.IsNullOrWhiteSpace(Setting(ConfigurationSetting.ServerAddress)) && !string.IsNullOrWhiteSpace(Setting(ConfigurationSetting.EmailAddress));

        public static bool Send(string to, string subject, string body, string attachmentPath)
        {
            // Disposing the message also disposes its attachments, which releases the attached
            // file once sending is done.
            using (MailMessage message = new MailMessage(Setting(ConfigurationSetting.EmailAddress), to, subject, body))
            {
                // A path to a file that doesn't exist is skipped without notice, and the mail goes
                // out without it.
                if (!string.IsNullOrEmpty(attachmentPath) && File.Exists(attachmentPath))
                {
                    message.Attachments.Add(new Attachment(attachmentPath));
                }
                return Send(message);
            }
        }

        public static bool Send(MailMessage message)
        {
            if (!IsConfigured)
            {
                TraceHelper.WriteWarning("SendMail; no mail server is configured, message '{0}' not sent", message.Subject);
                return false;
            }
            try
            {
                int port;
                // A port setting that is empty or not a number falls back to 25; "587" gives 587,
                // "abc" gives 25.
                using (SmtpClient client = new SmtpClient(Setting(ConfigurationSetting.ServerAddress), int.TryParse(Setting(ConfigurationSetting.PortNumber), out port) ? port : 25))
                {
                    // Only the text "true", in any case, turns SSL on; anything else, such as "1"
                    // or "yes", leaves it off.
                    client.EnableSsl = string.Equals(Setting(ConfigurationSetting.UseSecureSocketLayer), "true", StringComparison.OrdinalIgnoreCase);
                    string password = Setting(ConfigurationSetting.SenderPassword);
                    if (!string.IsNullOrEmpty(password))
                    {
                        // The stored password is decrypted just before use. Without a password, no
                        // credentials are set.
                        client.Credentials = new NetworkCredential(Setting(ConfigurationSetting.EmailAddress), RijndaelSecurity.Decrypt(password));
                    }
                    // A message built elsewhere without a sender gets the configured address.
                    if (message.From == null)
                    {
                        message.From = new MailAddress(Setting(ConfigurationSetting.EmailAddress));
                    }
                    client.Send(message);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, whether in decryption, connecting or sending, goes to the exception
                // handler and turns into false.
                ExceptionHelper.HandleException(ex, "SendMail");
                return false;
            }
        }
    }
}
