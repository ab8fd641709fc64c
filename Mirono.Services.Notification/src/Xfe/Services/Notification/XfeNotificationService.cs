/*
 * Sends HTML notification emails through SendMail on a background task. One path sends assay
 * notices to the assay's own notification list; the other sends diagnostic reports to a fixed
 * diagnostics address. Send and SendDiagnostics check that SendMail is configured, start SendAsync
 * or SendDiagnosticAsync on a task and return at once, so the caller never sees delivery failures.
 * Both worker methods build the recipient list the same way, fill an HTML template from resources,
 * embed the logo resource as a linked image, and hand the finished message to SendMessage. The
 * configuration service is injected through MEF or, if still unset at first use, fetched from the
 * service locator.
 */
using System;
using System.ComponentModel.Composition;
using System.Drawing;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading.Tasks;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Services.Notification.Properties;

namespace Xfe.Services.Notification
{
    /// <summary>
    /// Exported as a shared part, so every MEF importer gets the same instance; each send builds
    /// its own message, so no per-message state lives on the instance.
    /// </summary>
    [Export(typeof(IXfeNotificationService)), PartCreationPolicy(CreationPolicy.Shared)]
    public class XfeNotificationService : IXfeNotificationService
    {
        /// <summary>
        /// Stays null until MEF imports a value or the getter's first use fills it from the service
        /// locator.
        /// </summary>
        private IConfigurationService _configurationService;
        [Import]
        protected IConfigurationService ConfigurationService
        {
            get
            {
                // If no import has set the field, the service is resolved from
                // ServiceLocator.Current on first read and cached, so later reads reuse that
                // instance.
                return _configurationService ??
                       (_configurationService = ServiceLocator.Current.GetInstance<IConfigurationService>());
            }
            set { _configurationService = value; }
        }

        /// <summary>
        /// Read only by SendDiagnosticAsync, to find the audit log file it attaches.
        /// </summary>
        [Import]
        protected IAuditLogFileManager AuditLogFileManager { get; set; }

        /// <summary>
        /// Returns false only when SendMail is not configured; otherwise it returns true as soon as
        /// the task is queued, before the message is built, so true does not mean the email went
        /// out.
        /// </summary>
        public bool Send(string subject, string body, IXfeAssay assay, bool attachAssay = true)
        {
            try
            {
                if (SendMail.IsConfigured == false)
                    return false;

                // The task is neither awaited nor stored, so SendAsync runs independently and
                // handles its own exceptions.
                Task.Factory.StartNew(() => SendAsync(subject, body, assay, attachAssay));
            }
            catch (Exception ex)
            {
                // Only failures while checking configuration or queueing the task land here, and
                // the method still returns true afterwards.
                ExceptionHelper.HandleException(ex);
            }
            return true;
        }

        /// <summary>
        /// Uses the same configuration gate and background task as Send; the subject argument
        /// arrives in SendDiagnosticAsync as operatorName and becomes the prefix of the mail
        /// subject.
        /// </summary>
        public bool SendDiagnostics(string subject, string serial, string body, string results, string assayPath, string sysInfo)
        {
            try
            {
                if (SendMail.IsConfigured == false)
                    return false;

                Task.Factory.StartNew(() => SendDiagnosticAsync(subject, serial, body, results, assayPath, sysInfo));
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return true;
        }

        /// <summary>
        /// Runs on the task started by Send and does nothing when notification emails are turned
        /// off in configuration, when assay is null, or when its NotificationList is blank.
        /// </summary>
        public void SendAsync(string subject, string body, IXfeAssay assay, bool attachAssay)
        {
            if (ConfigurationService.Get<bool>(ConfigurationSetting.SendNotificationEmails) == false)
                return;

            string tempAssayFileName = "";
            try
            {
                TraceHelper.WriteInfo("SendAsync; Send Notification message: {0}", subject);
                // This early return is silent apart from the trace line above; no error is logged.
                if (assay == null || string.IsNullOrWhiteSpace(assay.NotificationList))
                {
                    return;
                }

                string toAddress = assay.NotificationList;
                string fromAddress = ConfigurationService.Get<string>(ConfigurationSetting.EmailAddress);

                if (string.IsNullOrWhiteSpace(fromAddress))
                {
                    // A blank configured sender is replaced with a fixed literal; anything
                    // MailAddress throws for the sender string is caught by the outer handler and
                    // the message is not sent.
                    fromAddress = "XFe";
                }

                TraceHelper.WriteInfo("SendAsync; Sending message {0} to: {1} from: {2}", subject, toAddress, fromAddress);
                using (var message = new MailMessage())
                {
                    // The assay name is used as the sender's display name, so recipients can see
                    // which assay the notice is about.
                    message.From = new MailAddress(fromAddress,assay.Name);
                    foreach (string to in toAddress.Split(';'))
                    {
                        var sanitizedTo = to.Replace(";", "");
                        if (!string.IsNullOrWhiteSpace(sanitizedTo))
                        {
                            if (RegexHelper.IsValidEmailAddress(sanitizedTo))
                            {
                                message.To.Add(sanitizedTo);
                            }
                            else
                            {
                                // A bad entry is logged and skipped rather than aborting, so the
                                // rest of the list still gets the message.
                                TraceHelper.WriteError("SendAsync; Invalid email address: " + sanitizedTo);
                            }
                        }
                    }
                    message.Subject = subject;
                    message.IsBodyHtml = true;
                    // An attachment is only attempted when the caller asked for one and the assay
                    // has a file name.
                    if (attachAssay && string.IsNullOrWhiteSpace(assay.FileName) == false)
                    {
                        TraceHelper.WriteInfo("SendAsync; Attaching assay");
                        // Only the file name part is kept; the save folder setting is joined to it
                        // by plain concatenation, so that setting must end with a path separator.
                        var fileName = Path.GetFileName(assay.FileName);

                        // The assay is cast to XfeAssay here. Both branches name the result file
                        // as the file manager saves it, always .xflr, whatever the O2 calculation
                        // method.
                        if ((assay as XfeAssay).AssayDataSet.O2DataModifiers.O2CalculationMethod !=
                            O2CalculationMethod.FRCSPartial)
                        {
                            // The result file is expected in the assays directory under the
                            // assay's file name with the extension changed, e.g. "Run1.asy"
                            // becomes "<AssaysDirectory>Run1.xflr".
                            tempAssayFileName = ConfigurationService.Get<string>(ConfigurationSetting.PathToAssaySaveFolder) +
                                                Path.ChangeExtension(fileName, ".xflr");
                        }
                        else
                        {
                            tempAssayFileName = ConfigurationService.Get<string>(ConfigurationSetting.PathToAssaySaveFolder) +
                                                Path.ChangeExtension(fileName, ".xflr");
                        }

                        // Attachment opens the file here; if the .xflr file is missing this
                        // throws, and the outer catch abandons the whole notification.
                        Attachment attachment = new Attachment(tempAssayFileName);
                        message.Attachments.Add(attachment);
                    }


                    // The view, bitmap, stream and linked resource are all disposed as soon as
                    // SendMessage returns, which is why the send happens inside these using
                    // blocks.
                    using (var htmlView = AlternateView.CreateAlternateViewFromString(GetHtmlBody(assay, body),
                            new ContentType("text/html")))
                    {
                        // The logo resource is copied into a new Bitmap and converted to bytes
                        // with ImageConverter so it can be streamed into a LinkedResource.
                        using (var bitmap = new System.Drawing.Bitmap(Resources.logo))
                        {
                            var convertor = new ImageConverter();
                            using (var imageStream = new MemoryStream((byte[])convertor.ConvertTo(bitmap, typeof(byte[]))))
                            using (
                                var logo = new LinkedResource(imageStream, "image/png") { ContentId = "logo" })
                            {
                                SendMessage(message, htmlView, logo);
                            }
                        }
                    }
                }
             }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Runs on the task started by SendDiagnostics and, unlike SendAsync, does not check the
        /// SendNotificationEmails setting. Recipients come from
        /// XfeSettings.DiagnosticTestResultsEmail and are filtered the same way. Each of the four
        /// attachments is added in its own try, so a missing or unreadable file is reported and
        /// skipped while the message still goes out with the rest.
        /// </summary>
        public void SendDiagnosticAsync(string operatorName, string serial, string notes, string results, string assayPath, string sysInfo)
        {
            string tempAssayFileName = "";
            try
            {
                TraceHelper.WriteInfo("SendDiagnosticAsync; Send Diagnostics");
                string toAddress = XfeSettings.DiagnosticTestResultsEmail;
                string fromAddress = ConfigurationService.Get<string>(ConfigurationSetting.EmailAddress);

                if (string.IsNullOrWhiteSpace(fromAddress))
                {
                    fromAddress = "XFe";
                }

                TraceHelper.WriteInfo("SendDiagnosticAsync; Sending dianostics to: {0} from: {1}", toAddress, fromAddress);
                using (var message = new MailMessage())
                {
                    message.From = new MailAddress(fromAddress, "XFe Diagnostic Test");
                    foreach (string to in toAddress.Split(';'))
                    {
                        var sanitizedTo = to.Replace(";", "");
                        if (!string.IsNullOrWhiteSpace(sanitizedTo))
                        {
                            if (RegexHelper.IsValidEmailAddress(sanitizedTo))
                            {
                                message.To.Add(sanitizedTo);
                            }
                            else
                            {
                                TraceHelper.WriteError("SendDiagnosticAsync; Invalid email address: " + sanitizedTo);
                            }
                        }
                    }
                    // With operatorName "Lab A" the subject reads "Lab A - Diagnostic Test".
                    message.Subject = operatorName + " - Diagnostic Test";
                    message.IsBodyHtml = true;

                    try
                    {
                        TraceHelper.WriteInfo("SendDiagnosticAsync; Attaching assay");
                        message.Attachments.Add(new Attachment(assayPath));
                    }
                    catch (Exception e)
                    {
                        ExceptionHelper.HandleException(e);
                    }

                    try
                    {
                        TraceHelper.WriteInfo("SendDiagnosticAsync; Attaching system information");
                        message.Attachments.Add(new Attachment(sysInfo));
                    }
                    catch (Exception e)
                    {
                        ExceptionHelper.HandleException(e);    
                    }

                    try
                    {
                        TraceHelper.WriteInfo("SendDiagnosticAsync; Attaching Audit Log");
                        message.Attachments.Add(new Attachment(AuditLogFileManager.LogFilePath));
                    }
                    catch(Exception e)
                    {
                        ExceptionHelper.HandleException(e);
                    }

                    try
                    {
                        TraceHelper.WriteInfo("SendDiagnosticAsync; Attaching Log File");
                        // Tracing is stopped before its log file is opened as an attachment, so
                        // the WriteInfo line above is already in the file; Initialize restarts
                        // tracing after the file has been attached.
                        TraceHelper.Stop();
                        message.Attachments.Add(new Attachment(TraceHelper.LogFileName));
                        TraceHelper.Initialize();
                    }
                    catch (Exception e)
                    {
                        ExceptionHelper.HandleException(e);
                    }

                    using (var htmlView = AlternateView.CreateAlternateViewFromString(GetDiagnosticBody(serial, results, notes),
                            new ContentType("text/html")))
                    {
                        using (var bitmap = new System.Drawing.Bitmap(Resources.logo))
                        {
                            var convertor = new ImageConverter();
                            using (var imageStream = new MemoryStream((byte[])convertor.ConvertTo(bitmap, typeof(byte[]))))
                            using (
                                var logo = new LinkedResource(imageStream, "image/png") { ContentId = "logo" })
                            {
                                SendMessage(message, htmlView, logo);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                ExceptionHelper.HandleException(ex);
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(tempAssayFileName))
                {
                    File.Delete(tempAssayFileName);
                }
            }
        }

        /// <summary>
        /// Argument {0} is the body plus " at " and the local time, then come name, project name
        /// and number, the Windows user, last run time and offset, creator, creation time and
        /// offset, plater, plating date and offset, machine name, instrument serial, plate barcode
        /// and cartridge barcode, ending at {16}. A null plating date or offset becomes an empty
        /// string.
        /// </summary>
        private static string GetHtmlBody(IXfeAssay assay, string body)
        {
            return string.Format(Resources.xfe, body + " at " + DateTime.Now, assay.Name, assay.ProjectName,
                assay.ProjectNumber, Environment.UserName, assay.LastRunOn, assay.LastRunOnOffset.ToString(),
                assay.CreatedBy, assay.CreatedOn, assay.CreatedOnOffset.ToString(), assay.PlatedBy,
                assay.PlatedOn?.ToShortDateString() ?? "", assay.PlatedOnOffset?.ToString() ?? "", Environment.MachineName,
                assay.InstrumentSerialNumber, assay.PlateBarcode, assay.CartridgeBarcode);
        }

        /// <summary>
        /// Gathers runtime facts for the Diagnostics template, with results as {0} and the serial
        /// and notes last as {11} and {12}.
        /// </summary>
        private static string GetDiagnosticBody(string serial, string results, string notes)
        {
            string availableMemory, usedMemory;
            ExceptionHelper.GetMemoryStatus(out availableMemory, out usedMemory);
            // GetEntryAssembly returns null when the process was started from unmanaged code; the
            // calling assembly is used then.
            var opener = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetCallingAssembly();
            var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(opener.Location);
            // Builds a build stamp from the assembly file's last write time with no zero padding
            // and no separator between month and day; month 1, day 12, hour 9, minute 5 gives "
            // (112_9_5)".
            string fileWriteTime = string.Format(" ({0}{1}_{2}_{3})", File.GetLastWriteTime(version.FileName).Month, File.GetLastWriteTime(version.FileName).Day, File.GetLastWriteTime(version.FileName).Hour, File.GetLastWriteTime(version.FileName).Minute);

            // Process run time is passed as a double of minutes and formatted by the template's
            // placeholder.
            return string.Format(Resources.Diagnostics, results,
                System.Windows.Forms.SystemInformation.ComputerName,
                System.Windows.Forms.Application.ProductName + " Version: " + System.Windows.Forms.Application.ProductVersion + fileWriteTime,
                System.Windows.Forms.SystemInformation.UserName,
                Environment.OSVersion, System.Globalization.CultureInfo.CurrentCulture.Name,
                System.Windows.Forms.SystemInformation.PrimaryMonitorSize, ExceptionHelper.GetSystemUpTime(),
                (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalMinutes, availableMemory, usedMemory,
                serial, notes);
        }

        /// <summary>
        /// Reads the text between braces in link, looks up that property on the assay by
        /// reflection, and returns it as text, using the "g" pattern for DateTime values. Returns
        /// null when nothing matches, when the value is null, or when any step throws.
        /// </summary>
        protected virtual string GetProperty(IXfeAssay assay, string link)
        {
            string result = null;

            try
            {
                // The lookbehind and lookahead drop the braces, and the greedy .* runs to the last
                // '}': "{Name}" gives "Name", but "{A}{B}" gives "A}{B".
                string[] property = RegexHelper.GetAllMatches(link, @"(?<=\{).*(?=\})");

                if (property != null && property.Length > 0)
                {
                    object value = ReflectionHelper.GetPropertyValue(assay, property[0]);

                    if (value != null)
                    {
                        if (value is DateTime)
                        {
                            result = ((DateTime)value).ToString("g");
                        }
                        else
                        {
                            result = value.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return result;
        }

        /// <summary>
        /// Calling this always throws NotSupportedException.
        /// </summary>
        public void SendError(string subject, string body, IXfeAssay xfeAssay = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Links the logo into the HTML view and adds the view to the message before handing it to
        /// SendMail; the caller still owns the view and logo and disposes them afterwards.
        /// </summary>
        private static void SendMessage(MailMessage message, AlternateView htmlView, LinkedResource logo)
        {
            htmlView.LinkedResources.Add(logo);
            message.IsBodyHtml = true;
            message.AlternateViews.Add(htmlView);
            TraceHelper.WriteDebug("SendMessage; Sending note");
            SendMail.Send(message);
        }
    }
}
