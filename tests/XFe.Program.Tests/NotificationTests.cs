using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Modules.Preferences.ViewModel;
using MIRONO.Presentation.Shell.ViewModel;
using MIRONO.Widgets.StatusWidget.ViewModel;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>The composed program's notification mail, sent to the mail server the mail preferences name on this machine.</summary>
    public class NotificationTests
    {
        [Fact]
        public void AnAssayThatStartsMailsItsNotificationListFromThePreferencesSender() => TheProgram.Run(MailsTheList);

        [Fact]
        public void NoMailGoesOutWhenNotificationMailsAreOff() => TheProgram.Run(MailsNothing);

        [Fact]
        public void TheRunTestAssayScreenAndTheAboutPageMailTheirFilesToTheRecipientsOfTheInstallation() =>
            TheProgram.Run(MailsTheTestResults, "DiagnosticTestResultsEmail=service@example.com", "SupportEmail=support@example.com");

        private static void MailsTheList()
        {
            Task<List<string>> received = StartAndPublish(true);
            Assert.True(received.Wait(TimeSpan.FromSeconds(60)));
            List<string> mail = received.Result;
            Assert.Contains("MAIL FROM:<xfe@localhost>", mail);
            Assert.Equal(new[] { "RCPT TO:<lab@example.com>" }, mail.FindAll(l => l.StartsWith("RCPT")));
            Assert.Contains(mail, l => l.StartsWith("From: \"Run 7\" <xfe@localhost>") || l.StartsWith("From: Run 7 <xfe@localhost>"));
            Assert.Contains(mail, l => l.StartsWith("Subject: ") && !l.Contains("Key:"));
        }

        private static void MailsNothing() => Assert.False(StartAndPublish(false).Wait(TimeSpan.FromSeconds(5)));

        /// <summary>
        /// Starts the program with a mail server on this machine saved in the mail preferences (as the preferences page
        /// saves them), and publishes the start of an assay that has a notification list; the mail the server gets.
        /// </summary>
        private static Task<List<string>> StartAndPublish(bool notificationMails)
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Task<List<string>> received = ReceiveOneMail(server);
            TheProgram.Start();
            var configuration = MailPreferences(server);
            if (!notificationMails) configuration.Set(ConfigurationSetting.SendNotificationEmails, "False", string.Empty);

            TheProgram.Get<IEventAggregator>().GetEvent<AssayStateChangeEvent>().Publish(new AssayStateChangeEventArgs
            {
                ChangeType = AssayStateChangeType.AssayStarted,
                Assay = new XfeAssay { Name = "Run 7", NotificationList = "lab@example.com" },
            });
            return received;
        }

        /// <summary>The mail preferences as the preferences page saves them: the mail server on this machine, the sender.</summary>
        internal static IConfigurationService MailPreferences(TcpListener server)
        {
            var configuration = TheProgram.Get<IConfigurationService>();
            configuration.Set(ConfigurationSetting.ServerAddress, "127.0.0.1", string.Empty);
            configuration.Set(ConfigurationSetting.PortNumber, ((IPEndPoint)server.LocalEndpoint).Port.ToString(), string.Empty);
            configuration.Set(ConfigurationSetting.EmailAddress, "xfe@localhost", string.Empty);
            return configuration;
        }

        private static void MailsTheTestResults()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Task<List<string>> received = ReceiveOneMail(server);
            IXFEServiceProxy proxy = SimulatorRun.Connect(() => TheProgram.Get<HomeAboutViewModel>());
            MailPreferences(server);
            ShowsTheInstrument(proxy, received);
            MailsTheSupportFiles(server, proxy);
        }

        /// <summary>
        /// The sender saved on the Advanced page; the About page's files (the Help page opens it as a dialog), whose Mail
        /// zips the data folder's logs and data into C:\Temp\ and mails the zip from that sender to the support address.
        /// Under Mono the mail stops after its headers (Mono's SmtpClient can't write a mail with attachments and no body),
        /// so the zip is checked where it was written.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void MailsTheSupportFiles(TcpListener server, IXFEServiceProxy proxy)
        {
            // Under Mono C:\Temp\ is a path under the working folder (TheProgram's root) and the file opens read its backslashes
            // as slashes: the Windows drive's folder stands there as C:/Temp, where DotNetZip writes the zip before it renames
            // it to the name as given (C:\Temp\Diagnostic Report_..., a file of the working folder, opened by that name).
            Directory.CreateDirectory("C:/Temp");
            Task<List<string>> received = ReceiveOneMail(server);
            var advanced = PreferenceTests.Page<AdvancedOptionsViewModel>();
            advanced.FromAddress = "about@localhost";
            advanced.ServerAddress = "127.0.0.1";
            advanced.Port = ((IPEndPoint)server.LocalEndpoint).Port;
            advanced.SaveChanges();
            // The shell's window, which owns the dialog that the Mail button closes.
            System.Windows.Application.Current.MainWindow = new System.Windows.Window();
            TheProgram.Answers["LaunchDialog"] = (Func<object[], object>)(args => { ((AboutViewModel)args[0]).MailZipCommand.Execute(null); return null; });
            TheProgram.Get<HomeAboutViewModel>().ShowZipFilesCommand.Execute(null);
            Assert.True(received.Wait(TimeSpan.FromSeconds(60)), string.Join("; ", TheProgram.Dialogs));
            List<string> mail = received.Result;
            Assert.Equal(new[] { "MAIL FROM:<about@localhost>", "RCPT TO:<support@example.com>" }, mail.FindAll(l => l.StartsWith("MAIL") || l.StartsWith("RCPT")));
            Assert.Contains("Subject: Diagnostic Reports " + proxy.InstrumentSerial, mail);
            string name = @"C:\Temp\" + Path.GetFileName(Directory.GetFiles(".", "*Diagnostic Report_*_Desktop.zip").Single());
            using (var zip = Ionic.Zip.ZipFile.Read(File.OpenRead(name)))
                Assert.Contains(zip.EntryFileNames, n => n.EndsWith("XfeTrace.log"));
        }

        /// <summary>
        /// Once the instrument has connected, the About page (made with the shell's menu) is enabled, and the status widget says
        /// so; from the Run Test Assay's run it says Running, and Assay Cancelled as the user cancels the second.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowsTheInstrument(IXFEServiceProxy proxy, Task<List<string>> received)
        {
            Assert.True(TheProgram.Get<HomeAboutViewModel>().Enabled);
            StatusWidgetViewModel status = TheProgram.Widgets.OfType<StatusWidgetViewModel>().Single();
            Assert.Equal("Connected", status.Name);
            var shown = new List<string>();
            status.PropertyChanged += (s, e) => { if (e.PropertyName == "Name") lock (shown) shown.Add(status.Name); };
            SendsTheTestResults(proxy, received);
            Assert.Equal("Running", shown.First());
            Assert.Contains("Assay Cancelled", shown);
        }

        /// <summary>
        /// The About page's Run Test Assay opens its screen (a dialog until the screen closes it), which runs the instrument's
        /// test assay on the simulator (the user presses the positive button of each prompt the status widget shows and names the result); at the
        /// run's end the screen checks the result file and mails it with the system information, the audit log and the trace
        /// log to the installation's recipient (XFe.exe.config), and closes. A second test run, cancelled by the user, closes
        /// the screen at its end with no report.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SendsTheTestResults(IXFEServiceProxy proxy, Task<List<string>> received)
        {
            string result = "TestAssay.xflr";
            TheProgram.Answers["GetSaveFileName"] = (Func<object[], object>)(args => (string)args[0] == "Save Assay" ? Path.GetFullPath(result) : null);
            // The screen's closes: each prompt the user answers closes too.
            int prompts = 0;
            Func<int> closed = () => { lock (TheProgram.Dialogs) return TheProgram.Dialogs.Count(d => d == "CloseDialog()") - prompts; };
            Func<int> reports = () => { lock (TheProgram.Dialogs) return TheProgram.Dialogs.Count(d => d.StartsWith("GetSaveFileName(Diagnostic Report, Zip|*.zip")); };
            Action<RunTestAssayViewModel> user = null;
            TheProgram.Answers["LaunchDialog"] = (Func<object[], object>)(args =>
            {
                if (args[0] is RunTestAssayViewModel screen) user(screen);
                else if (args[0] is MessageBoxViewModel) { prompts++; TheProgram.Press(args); }
                return null;
            });
            var about = TheProgram.Get<HomeAboutViewModel>();

            bool wasRunning = false, isRunning = true;
            user = screen =>
            {
                screen.OperatorName = "J. Doe";
                screen.Notes = "After the service visit";
                screen.RunTestAssayCommand.Execute(null);
                wasRunning = screen.IsRunning;
                SimulatorRun.Until(() => closed() > 0, 300);
                isRunning = screen.IsRunning;
            };
            Assert.True(about.RunTestAssayCommand.CanExecute(null));
            about.RunTestAssayCommand.Execute(null);
            Assert.True(wasRunning, string.Join("; ", TheProgram.Dialogs));
            Assert.NotEqual(0, prompts);
            Assert.Equal(1, closed());
            Assert.False(isRunning);
            Assert.True(received.Wait(TimeSpan.FromSeconds(30)));
            List<string> mail = received.Result;
            Assert.Equal(new[] { "RCPT TO:<service@example.com>" }, mail.FindAll(l => l.StartsWith("RCPT")));
            Assert.Contains("Subject: J. Doe - Diagnostic Test", mail);
            // The body (quoted-printable) holds the check of the run's result file and the notes; the files go with it.
            string body = string.Join("\n", mail).Replace("=\n", string.Empty);
            Assert.Matches(@"<b>O2 Target:</b> \d+<br/><b>pH Target:</b> \d+<br/>\d+ Wells passed O2 calibration", body);
            // A 96-well test assay: every well counted, the failed ones by name.
            Match o2 = Regex.Match(body, @"(\d+) Wells passed O2 calibration<br/>(\d+) Wells failed O2 calibration<br/>(?:\t([A-H]\d\d(?:,[A-H]\d\d)*)<br/>)?");
            Assert.Equal(96, int.Parse(o2.Groups[1].Value) + int.Parse(o2.Groups[2].Value));
            Assert.Equal(int.Parse(o2.Groups[2].Value), o2.Groups[3].Success ? o2.Groups[3].Value.Split(',').Length : 0);
            Assert.Contains("<b>Instrument Serial Number:</b> " + proxy.InstrumentSerial, body);
            Assert.Contains("<strong>Notes:</strong> After the service visit", body);
            const string attachment = "content-disposition: attachment; filename=";
            Assert.Matches(@"^TestAssay\.xflr tmp\w+\.tmp\.txt AuditLog\.dat XfeTrace\.log$", string.Join(" ",
                mail.Where(l => l.StartsWith(attachment, StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(attachment.Length))));
            // The screen goes on to save its report.
            int saved = reports();
            Assert.NotEqual(0, saved);

            result = "Cancelled.xflr";
            user = screen =>
            {
                screen.OperatorName = "J. Doe";
                screen.RunTestAssayCommand.Execute(null);
                SimulatorRun.Until(() => proxy.IsProtocolRunning);
                TheProgram.Answers["Question"] = true;
                screen.CancelCommand.Execute(null);
                SimulatorRun.Until(() => closed() > 1, 300);
            };
            Assert.True(SimulatorRun.Until(() => about.RunTestAssayCommand.CanExecute(null)));
            about.RunTestAssayCommand.Execute(null);
            Assert.Equal(2, closed());
            Assert.Equal(saved, reports());
        }

        /// <summary>A mail server that takes one mail and returns the lines it was sent.</summary>
        internal static async Task<List<string>> ReceiveOneMail(TcpListener server)
        {
            var lines = new List<string>();
            using (TcpClient client = await server.AcceptTcpClientAsync())
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                writer.WriteLine("220 localhost");
                bool data = false;
                for (string line; (line = reader.ReadLine()) != null && !line.StartsWith("QUIT");)
                {
                    lines.Add(line);
                    if (data && line == ".") { data = false; writer.WriteLine("250 queued"); }
                    else if (!data) { data = line.StartsWith("DATA"); writer.WriteLine(data ? "354 go on" : "250 ok"); }
                }
                writer.WriteLine("221 bye");
            }
            return lines;
        }
    }
}
