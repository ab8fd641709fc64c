/*
 * Starts a local web listener that answers one request with a few bytes, then composes the remote
 * monitoring service from its assembly with an event aggregator and starts a session. Every
 * progress step the session reports is recorded until an error or connected step arrives, within
 * thirty seconds. The test then checks the order of the steps, leaving out any number of download
 * steps, and checks that the served bytes were saved under the local application data folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Mirono.Service.RemoteMonitoring;
using Xunit;

namespace Mirono.Service.RemoteMonitoring.Tests
{
    public class RemoteMonitoringTests
    {
        [Fact]
        public void StartSession_FetchesTheClientFromTheSettingsAddressAndReportsThatItCouldNotStart()
        {
            byte[] client = Encoding.ASCII.GetBytes("not a program");
            // The saved client is expected at this path, and it is compared and then deleted once
            // the session has ended.
            string target = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\XfeRemoteMonitoringTest";
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            var steps = new List<ProgressStep>();
            // Set by the progress callback on the first error or connected step; this is what the
            // bounded wait below blocks on.
            var ended = new ManualResetEventSlim();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://localhost:8767/XfeRemoteMonitoring/");
                server.Start();
                // BeginGetContext accepts a single request only, so a second fetch by the service
                // would get no answer.
                server.BeginGetContext(result =>
                {
                    HttpListenerContext context = server.EndGetContext(result);
                    context.Response.ContentLength64 = client.Length;
                    context.Response.OutputStream.Write(client, 0, client.Length);
                    context.Response.Close();
                }, null);

                var container = new CompositionContainer(new AssemblyCatalog(typeof(RemoteMonitoringService).Assembly));
                container.ComposeExportedValue<IEventAggregator>(new EventAggregator());
                IRemoteMonitoringService service = container.GetExportedValue<IRemoteMonitoringService>();
                service.StartSession((step, value, text) =>
                {
                    // The callback may be raised on a thread other than the test's, so additions
                    // to the list are locked.
                    lock (steps) steps.Add(step);
                    if (step == ProgressStep.RmTvError || step == ProgressStep.RmTvConnected) ended.Set();
                });

                // A false result here means neither an error nor a connected step arrived within
                // thirty seconds.
                Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
            }

            // The fetched file is not a program that starts here, so the session ends in an error.
            Assert.Equal(new[] { ProgressStep.RmNegotiatingSession, ProgressStep.RmTvStarting, ProgressStep.RmTvError },
                steps.Where(s => s != ProgressStep.RmTvDownload).ToArray());
            Assert.Equal(client, File.ReadAllBytes(target));
            // Deleting the file means the next run starts without a saved client.
            File.Delete(target);
        }
    }
}
