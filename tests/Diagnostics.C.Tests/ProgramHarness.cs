using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Test.TestBase;
using Xunit;

namespace Diagnostics.Tests
{
    /// <summary>
    /// Finds a diagnostic test as the program does, through its test locator (053) and the test
    /// service (048) that lists and starts the tests, composed through MEF with the part over the
    /// services and instrument of a DiagnosticHarness.
    /// </summary>
    public class ProgramHarness
    {
        public readonly DiagnosticHarness Harness;
        public readonly ManualResetEventSlim RunEnded = new ManualResetEventSlim(false);
        public readonly List<TestNeedUserAction> Requests = new List<TestNeedUserAction>();
        public ITestServiceProvider Provider;

        public ProgramHarness(DiagnosticHarness harness)
        {
            Harness = harness;
        }

        /// <summary>Composes the part's assembly with the program's test locator and test service, and returns its test of type T.</summary>
        public T Compose<T>() where T : class, ITestInterface
        {
            var configuration = new Mock<IConfigurationService>();
            configuration.Setup(c => c.Get<bool>(ConfigurationSetting.ApplicationSimulationMode)).Returns(true);
            var testLog = new Mock<ITestLogFileManager>();
            testLog.Setup(t => t.AddTestLogEntry(It.IsAny<TestLogEntry>())).Callback<TestLogEntry>(e => Harness.TestLog.Add(e));

            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Harness.Events);
            batch.AddExportedValue(configuration.Object);
            batch.AddExportedValue(testLog.Object);
            batch.AddExportedValue(new Mock<IXfeCartridgeService>().Object);
            batch.AddExportedValue(new Mock<IXfePlateService>().Object);
            batch.AddExportedValue(new Mock<IXfeExportService>().Object);
            // These two name WPF types, which Mono does not load, so the test gives them no service.
            batch.AddExportedValue<IXfeFileManager>(null);
            batch.AddExportedValue<IDialogService>(null);
            batch.AddExportedValue(new Mock<IAuditLogFileManager>().Object);
            batch.AddExportedValue(new Mock<ICalibrationDataFileManager>().Object);
            batch.AddExportedValue(new Mock<ICartridgeBarcodeCacheProvider>().Object);
            batch.AddExportedValue(new Mock<IPlateBarcodeCacheProvider>().Object);
            batch.AddExportedValue(new Mock<IXfeMetricsLogService>().Object);
            var container = new CompositionContainer(new AggregateCatalog(new AssemblyCatalog(typeof(T).Assembly),
                new TypeCatalog(typeof(TestServiceProvider), typeof(AppAndInstrumentLocator))));
            container.Compose(batch);
            Provider = container.GetExportedValue<ITestServiceProvider>();
            T test = container.GetExportedValue<IAppAndInstrumentLocator>().Tests.OfType<T>().Single();

            Harness.Events.GetEvent<TestStatusChangedEventBackground>().Subscribe(change =>
            {
                lock (Harness.Statuses)
                    Harness.Statuses.Add(change.Status);
                if (change.Status == TestStatusChangeEventType.Waiting)
                    Harness.Waiting.Set();
                if (change.Status == TestStatusChangeEventType.Completed ||
                    change.Status == TestStatusChangeEventType.Aborted ||
                    change.Status == TestStatusChangeEventType.Chilled)
                    Harness.Ended.Set();
                if (change.Status == TestStatusChangeEventType.MultiEnd)
                    RunEnded.Set();
            }, ThreadOption.PublisherThread, true);
            Harness.Events.GetEvent<TestProgressEventBackground>().Subscribe(p =>
            {
                lock (Harness.Progress)
                    Harness.Progress.Add(p.ActionName);
            }, ThreadOption.PublisherThread, true);
            Harness.Events.GetEvent<TestNeedUserActionEvent>().Subscribe(r =>
            {
                lock (Requests)
                    Requests.Add(r);
            }, ThreadOption.PublisherThread, true);
            return test;
        }

        /// <summary>Runs the test as the diagnostic pages do, a run of one test, and waits for the run's end.</summary>
        public TestResult Run(ITestInterface test, bool fromUtility = false)
        {
            Provider.RunFromUtility = fromUtility;
            Provider.StartMultipleTest(Harness.Instrument, new List<ITestInterface> { test });
            Assert.True(RunEnded.Wait(DiagnosticHarness.Timeout));
            return test.CurrentTestResult;
        }
    }
}
