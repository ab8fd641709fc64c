using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xfe.Services.Notification;
using Xunit;

namespace Mirono.Services.Notification.Tests
{
    public class NotificationTests
    {
        /// <summary>Takes one mail on the port of the settings and returns the commands and the message it was given.</summary>
        static async Task<List<string>> ReceiveOneMail(TcpListener listener)
        {
            var lines = new List<string>();
            using (TcpClient client = await listener.AcceptTcpClientAsync())
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                writer.WriteLine("220 localhost");
                bool data = false;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                    if (data)
                    {
                        if (line == ".") { data = false; writer.WriteLine("250 queued"); }
                    }
                    else if (line.StartsWith("DATA")) { data = true; writer.WriteLine("354 go on"); }
                    else if (line.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
                    else writer.WriteLine("250 ok");
                }
            }
            return lines;
        }

        static IXfeNotificationService Compose(bool sendNotificationEmails)
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            MIRONO.Infrastructure.Diagnostics.TraceHelper.Initialize();
            var configuration = new Mock<IConfigurationService>();
            configuration.Setup(c => c.Get<bool>(ConfigurationSetting.SendNotificationEmails)).Returns(sendNotificationEmails);
            var container = new CompositionContainer(new AssemblyCatalog(typeof(XfeNotificationService).Assembly));
            container.ComposeExportedValue(configuration.Object);
            container.ComposeExportedValue(new Mock<IAuditLogFileManager>().Object);
            return container.GetExportedValue<IXfeNotificationService>();
        }

        [Fact]
        public void Send_MailsTheAssaysValidNotificationAddressesFromTheAssay()
        {
            var listener = new TcpListener(IPAddress.Loopback, 8768);
            listener.Start();
            try
            {
                Task<List<string>> received = ReceiveOneMail(listener);
                var assay = new XfeAssay { Name = "Run 7", NotificationList = "lab@example.com; not an address" };

                Compose(true).Send("Assay finished", "All measurements are done.", assay, false);

                Assert.True(received.Wait(TimeSpan.FromSeconds(30)));
                List<string> lines = received.Result;
                Assert.Contains("MAIL FROM:<xfe@localhost>", lines);
                Assert.Equal(new[] { "RCPT TO:<lab@example.com>" }, lines.FindAll(l => l.StartsWith("RCPT")));
                Assert.Contains(lines, l => l.StartsWith("Subject: Assay finished"));
                Assert.Contains(lines, l => l.StartsWith("From: \"Run 7\" <xfe@localhost>") || l.StartsWith("From: Run 7 <xfe@localhost>"));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void Send_SendsNothingWhenNotificationMailsAreOff()
        {
            var listener = new TcpListener(IPAddress.Loopback, 8768);
            listener.Start();
            try
            {
                Task<TcpClient> connection = listener.AcceptTcpClientAsync();

                Compose(false).Send("Assay finished", "", new XfeAssay { NotificationList = "lab@example.com" }, false);

                Assert.False(connection.Wait(TimeSpan.FromSeconds(1)));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
