/*
 * Adds a Save extension that writes a MailMessage to a file in MIME form. It does this by invoking
 * the framework's internal mail writer through reflection, because MailMessage has no public save
 * method. An optional X-Unsent: 1 header is written first, so a mail client can open the file as
 * an unsent draft.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Reflection;

namespace MIRONO.Infrastructure.Helpers
{
    public static class MailUtility
    {
        public static void Save(this MailMessage message, string filename, bool addUnsentHeader = true)
        {
            using (var filestream = File.Open(filename, FileMode.Create))
            {
                if (addUnsentHeader)
                {
                    // The writer is left undisposed, because disposing it would close the file
                    // stream the mail writer still needs.
                    var binaryWriter = new BinaryWriter(filestream);
                    binaryWriter.Write(Encoding.UTF8.GetBytes("X-Unsent: 1" + Environment.NewLine));
                }

                var assembly = typeof(SmtpClient).Assembly;
                // These lookups rely on non-public members of System.Net.Mail, so their names and
                // signatures must match the running framework.
                var mailWriterType = assembly.GetType("System.Net.Mail.MailWriter");

                var mailWriterContructor = mailWriterType.GetConstructor(
                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new[] { typeof(Stream) }, null);

                var mailWriter = mailWriterContructor.Invoke(new object[] { filestream });

                var sendMethod = typeof(MailMessage).GetMethod("Send", BindingFlags.Instance | BindingFlags.NonPublic);
                // The writer and two true flags are passed to fill the internal three-parameter
                // Send.
                sendMethod.Invoke(message, BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new[] { mailWriter, true, true }, null);

                // Closing the mail writer finishes the MIME output before the using block disposes
                // the file stream.
                var closeMethod = mailWriter.GetType().GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic);
                closeMethod.Invoke(mailWriter, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { }, null);
            }
        }
    }
}
