using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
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
            var configuration = TheProgram.Get<IConfigurationService>();
            configuration.Set(ConfigurationSetting.ServerAddress, "127.0.0.1", string.Empty);
            configuration.Set(ConfigurationSetting.PortNumber, ((IPEndPoint)server.LocalEndpoint).Port.ToString(), string.Empty);
            configuration.Set(ConfigurationSetting.EmailAddress, "xfe@localhost", string.Empty);
            if (!notificationMails) configuration.Set(ConfigurationSetting.SendNotificationEmails, "False", string.Empty);

            TheProgram.Get<IEventAggregator>().GetEvent<AssayStateChangeEvent>().Publish(new AssayStateChangeEventArgs
            {
                ChangeType = AssayStateChangeType.AssayStarted,
                Assay = new XfeAssay { Name = "Run 7", NotificationList = "lab@example.com" },
            });
            return received;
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
