/*
 * Builds an HTML mail message with optional file attachments and saves it as an unsent .eml file
 * in the temp folder. It then opens that file through the shell, so the default mail client shows
 * it as a draft for the user to send.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;

namespace MIRONO.Infrastructure.Helpers
{
    public class MailHelper
    {
        public static void SendUsingDefaultClient(string from, string subject, string body, List<string> attachements)
        {

            // MailAddress throws when from is not a valid address.
            var message = new MailMessage
            {
                From = new MailAddress(from),
                Subject = subject,
                IsBodyHtml = true,
                Body = body
            };

            if (attachements != null)
                foreach (var attachement in attachements)
                {
                    message.Attachments.Add(new Attachment(attachement));
                }

            string file = Path.GetTempFileName() + ".eml";

            MailUtility.Save(message,file,true);
            
            // The shell chooses the program registered for .eml files.
            Process.Start(file);
        }
    }
}
