using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>The composed program's notification mail, sent to the mail server its settings name on this machine.</summary>
    public class NotificationTests
    {
        [Fact]
        public void AnAssayWithANotificationListMailsItFromTheSenderTheSettingsName()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            TheProgram.Run(MailsTheList, "SmtpHost=127.0.0.1", "SmtpPort=" + port, "SenderEmail=xfe@localhost");
        }

        private static void MailsTheList()
        {
            var server = new TcpListener(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["SmtpPort"]));
            server.Start();
            try
            {
                Task<List<string>> received = ReceiveOneMail(server);
                TheProgram.Start();
                // The user's choice to send notification mails, kept in the program's configuration.
                TheProgram.Get<IConfigurationService>().Set(ConfigurationSetting.SendNotificationEmails, "True");

                Assert.True(TheProgram.Get<IXfeNotificationService>().Send("Assay finished", "Done", new XfeAssay { Name = "Run 7", NotificationList = "lab@example.com" }, false));

                Assert.True(received.Wait(TimeSpan.FromSeconds(60)));
                Assert.Contains("MAIL FROM:<xfe@localhost>", received.Result);
                Assert.Contains("RCPT TO:<lab@example.com>", received.Result);
                Assert.Contains(received.Result, l => l.StartsWith("Subject: Assay finished"));
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>A mail server that takes one mail and returns the lines it was sent.</summary>
        private static async Task<List<string>> ReceiveOneMail(TcpListener server)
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
