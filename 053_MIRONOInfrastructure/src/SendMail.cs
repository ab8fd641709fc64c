using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Infrastructure
{
    /// <summary>
    /// Sends mail through the SMTP server that the program settings name (SmtpHost, SmtpPort,
    /// SmtpUseSsl, SenderEmail and SenderPassword, the password stored encrypted).
    /// </summary>
    public static class SendMail
    {
        public static bool IsConfigured =>
            !string.IsNullOrWhiteSpace(ProgramSettings.GetSetting("SmtpHost")) && !string.IsNullOrWhiteSpace(ProgramSettings.GetSetting("SenderEmail"));

        public static bool Send(string to, string subject, string body, string attachmentPath)
        {
            using (MailMessage message = new MailMessage(ProgramSettings.GetSetting("SenderEmail"), to, subject, body))
            {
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
                using (SmtpClient client = new SmtpClient(ProgramSettings.GetSetting("SmtpHost"), int.TryParse(ProgramSettings.GetSetting("SmtpPort"), out port) ? port : 25))
                {
                    client.EnableSsl = string.Equals(ProgramSettings.GetSetting("SmtpUseSsl"), "true", StringComparison.OrdinalIgnoreCase);
                    string password = ProgramSettings.GetSetting("SenderPassword");
                    if (!string.IsNullOrEmpty(password))
                    {
                        client.Credentials = new NetworkCredential(ProgramSettings.GetSetting("SenderEmail"), RijndaelSecurity.Decrypt(password));
                    }
                    if (message.From == null)
                    {
                        message.From = new MailAddress(ProgramSettings.GetSetting("SenderEmail"));
                    }
                    client.Send(message);
                }
                return true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex, "SendMail");
                return false;
            }
        }
    }
}
