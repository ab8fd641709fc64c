using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Threading;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;
using Moq;
using Xfe.Services.Content;

namespace Xfe.Services.Content.Tests
{
    /// <summary>
    /// The content part as the program joins it: a MEF container over its assembly with the event
    /// aggregator and the services it imports (the configuration naming temporary folders), and the
    /// service locator over that container. The service starts its listeners when composed; the
    /// program is ready once the last listener (the web one) has asked whether it may download.
    /// The prompts the service raises are kept as the status widget would get them.
    /// </summary>
    internal sealed class ContentProgram : IDisposable
    {
        private readonly CompositionContainer _container;
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public string Drive => Folder("Drive");
        public string Templates => Folder("Templates");
        public string ReportGenerators => Folder("ReportGenerators");

        public EventAggregator Events { get; } = new EventAggregator();
        public Mock<IConfigurationService> Configuration { get; } = new Mock<IConfigurationService>();
        public Mock<IXFEServiceProxy> Instrument { get; } = new Mock<IXFEServiceProxy>();
        public Mock<IXfeExportService> Exports { get; } = new Mock<IXfeExportService>();
        public List<ClientAttentionToServiceRequestedEventArgs> Prompts { get; } = new List<ClientAttentionToServiceRequestedEventArgs>();
        public ManualResetEventSlim Prompted { get; } = new ManualResetEventSlim();
        public IXfeContentService Service { get; private set; }

        /// <param name="webEnabled">Whether downloading report generators is switched on.</param>
        /// <param name="reportGeneratorFolder">Whether a report generator folder is configured.</param>
        public ContentProgram(bool webEnabled = true, bool reportGeneratorFolder = true)
        {
            // The dialog service's signatures hold WPF windows.
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            var started = new ManualResetEventSlim();
            Configuration.Setup(c => c.Get<string>(ConfigurationSetting.AssayTemplateFolder)).Returns(Templates);
            Configuration.Setup(c => c.Get<string>(ConfigurationSetting.ReportGeneratorContentRootPath)).Returns(ReportGenerators);
            if (reportGeneratorFolder)
            {
                Configuration.Setup(c => c.Get<string>(ConfigurationSetting.ReportGeneratorFolder)).Returns(ReportGenerators);
            }
            Configuration.Setup(c => c.Get<bool>(ConfigurationSetting.ReportGeneratorContentServiceEnabled)).Returns(webEnabled).Callback(() => started.Set());
            Events.GetEvent<ClientAttentionToServiceRequestedEvent_BG>().Subscribe(e =>
            {
                lock (Prompts) Prompts.Add((ClientAttentionToServiceRequestedEventArgs)e);
                Prompted.Set();
            }, true);

            _container = new CompositionContainer(new AssemblyCatalog(typeof(XfeContentService).Assembly));
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue(Configuration.Object);
            batch.AddExportedValue(Instrument.Object);
            batch.AddExportedValue(new Mock<IDialogService>().Object);
            batch.AddExportedValue(Exports.Object);
            batch.AddExportedValue(Mock.Of<IXfePlateService>());
            batch.AddExportedValue(Mock.Of<IXfeCartridgeService>());
            batch.AddExportedValue(Mock.Of<ICatalogDataService>());
            _container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(_container));

            Service = _container.GetExportedValue<IXfeContentService>();
            // As the shell starts it once it is shown.
            Service.Start();
            started.Wait(10000);
        }

        /// <summary>Reports a drive arriving at the Drive folder, as the drive listener does.</summary>
        public void InsertDrive()
        {
            Events.GetEvent<DriveEvent>().Publish(new XfeDriveEventArgs { DriveName = Drive, EventType = DriveEventType.Added, DriveType = DriveType.Removable });
        }

        public string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

        public void Dispose()
        {
            Service.Stop();
            _container.Dispose();
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }
    }
}
