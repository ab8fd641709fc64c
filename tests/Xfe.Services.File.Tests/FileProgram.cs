/*
 * Composes the file service the way the application does, for tests. Each instance gets a unique
 * folder under one temporary root and mocks the assay and template folder settings. It builds a
 * MEF container over the file and compliance assemblies, exports the event aggregator,
 * configuration, dialog mock and mocked foreign services into it, and points the global service
 * locator at it. Tests reach services through Files or Get. Dispose closes any assays still open
 * before disposing the container. The static helpers build a minimal run assay and turn the
 * callback-based listings into a blocking call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using Moq;
using Xfe.Services.Compliance;
using Xfe.Services.File;

namespace Xfe.Services.File.Tests
{
    /// <summary>
    /// The file service as the program joins it: a MEF container over the file and compliance
    /// assemblies, with the event aggregator, the settings and the other parts' services it
    /// imports, and the service locator over that container. Its folders are under a temporary
    /// folder made for the test run (the appSettings name it as XFE_FILE_TESTS).
    /// </summary>
    internal sealed class FileProgram : IDisposable
    {
        /// <summary>
        /// Initialized once per AppDomain, before the first constructor uses it. This means the
        /// environment variable and shared folders exist before any container is composed.
        /// </summary>
        public static readonly string Root = MakeRoot();

        private readonly CompositionContainer _container;

        public FileProgram()
        {
            // A GUID folder per program keeps tests from seeing each other's files. The trailing
            // slash lets callers append subpaths by plain concatenation.
            Folder = Path.Combine(Root, Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(Folder + "Assays");
            Directory.CreateDirectory(Folder + "Templates");

            // Events, Configuration and Dialogs are created by their property initializers before
            // this body runs, so they can be set up and exported here.
            Configuration.Setup(c => c.Get<string>(ConfigurationSetting.PathToAssaySaveFolder)).Returns(Folder + "Assays/");
            Configuration.Setup(c => c.Get<string>(ConfigurationSetting.TemplatesDirectory)).Returns(Folder + "Templates/");

            _container = new CompositionContainer(new AggregateCatalog(
                new AssemblyCatalog(typeof(XfeFileManager).Assembly),
                new AssemblyCatalog(typeof(XfeComplianceService).Assembly)));
            // The batch supplies the imports that the two catalogs do not export. Mock.Of parts
            // answer every call with default values.
            var batch = new CompositionBatch();
            // The explicit type argument exports the EventAggregator under the IEventAggregator
            // contract rather than under its concrete type.
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue(Configuration.Object);
            batch.AddExportedValue(Dialogs.Object);
            batch.AddExportedValue(Mock.Of<IAppAndInstrumentLocator>());
            batch.AddExportedValue(Mock.Of<IXfePlateService>());
            batch.AddExportedValue(Mock.Of<IXfeCartridgeService>());
            batch.AddExportedValue(Mock.Of<IXfeAutomationService>());
            batch.AddExportedValue(Mock.Of<ICycloneDataService>());
            _container.Compose(batch);
            // The locator provider is global static state. Each new program replaces it, so parts
            // that resolve through ServiceLocator get the most recently built container.
            ServiceLocator.SetLocatorProvider(() => new ContainerLocator(_container));
        }

        /// <summary>This test's own folder, with Assays/ and Templates/ in it.</summary>
        public string Folder { get; }

        public EventAggregator Events { get; } = new EventAggregator();

        public Mock<IConfigurationService> Configuration { get; } = new Mock<IConfigurationService>();

        public Mock<IDialogService> Dialogs { get; } = new Mock<IDialogService>();

        /// <summary>
        /// Looked up from the container on every access.
        /// </summary>
        public IXfeFileManager Files => _container.GetExportedValue<IXfeFileManager>();

        /// <summary>Another service of the file part, as the container makes it.</summary>
        public T Get<T>() => _container.GetExportedValue<T>();

        public void Dispose()
        {
            // The keys are copied first because Close may remove entries from OpenAssays while the
            // loop runs.
            foreach (var open in Files.OpenAssays.Keys.ToList())
            {
                Files.Close(open);
            }

            // The container is disposed only after the assays are closed, so the file manager is
            // still alive for Close.
            _container.Dispose();
        }

        /// <summary>A run assay of a 1 x 3 plate with one measurement and one valid rate.</summary>
        public static XfeAssay MakeAssay(string projectName)
        {
            // The single rate span is what makes the assay count as run. A test that clears
            // RateSpans shows that such an assay is not cached as an analysis.
            var assay = new XfeAssay { Plate = new Plate("test", 1, 3), ProjectName = projectName };
            assay.Protocol.Instructions.Add(new MeasurementInstruction { InstructionName = "Measure", Position = 1 });
            assay.AssayDataSet.RateSpans.Add(new RateSpan(0, 2, false));
            return assay;
        }

        /// <summary>Waits for a file list that the service hands to its callback.</summary>
        public static List<IXfeAssayFileInfo> Await(Func<Action<List<IXfeAssayFileInfo>, Exception>, bool> start)
        {
            // Stays null unless the callback reports a list with no error.
            List<IXfeAssayFileInfo> files = null;
            using (var done = new ManualResetEventSlim())
            {
                // Start returns whether the listing began. A false result throws at once instead
                // of waiting out the timeout.
                Assert(start((list, error) =>
                {
                    files = error == null ? list : null;
                    done.Set();
                }));
                // Waits up to 30 seconds for the callback, then throws TimeoutException.
                if (!done.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException();
            }

            // A null here means the callback was handed an error.
            if (files == null) throw new InvalidOperationException("The listing failed.");
            return files;
        }

        private static void Assert(bool started)
        {
            if (!started) throw new InvalidOperationException("The listing did not start.");
        }

        private static string MakeRoot()
        {
            // Runs once, inside Root's initializer, before any folder or container is made.
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            var root = Path.Combine(Path.GetTempPath(), "xfe-file-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Data"));
            Directory.CreateDirectory(Path.Combine(root, "Runtime"));
            Directory.CreateDirectory(Path.Combine(root, "Assays"));
            // The environment variable names the root, with its Data, Runtime and Assays folders
            // already created.
            Environment.SetEnvironmentVariable("XFE_FILE_TESTS", root);
            // The whole root, including every program's folder, is deleted only when the AppDomain
            // unloads, not when a program is disposed.
            AppDomain.CurrentDomain.DomainUnload += (sender, args) => Directory.Delete(root, true);
            return root;
        }

        private sealed class ContainerLocator : ServiceLocatorImplBase
        {
            private readonly CompositionContainer _container;

            public ContainerLocator(CompositionContainer container) => _container = container;

            /// <summary>
            /// Single throws unless exactly one export matches, so a missing or duplicated part
            /// fails loudly.
            /// </summary>
            protected override object DoGetInstance(Type serviceType, string key) =>
                _container.GetExports(serviceType, null, key).Single().Value;

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) =>
                _container.GetExports(serviceType, null, null).Select(e => e.Value);
        }
    }
}
