using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Microsoft.Practices.Prism.Events;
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
    /// The diagnostic tests that no page lists (exported without order metadata) reach the program
    /// through the test locator (053), and the test service (048) runs them: composes the part with
    /// both over the harness's services and instrument.
    /// </summary>
    public class TestServiceRun
    {
        public readonly DiagnosticHarness Harness;
        public ITestServiceProvider Provider;

        public TestServiceRun(DiagnosticHarness harness)
        {
            Harness = harness;
        }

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
                if (change.Id == test.TestId && (change.Status == TestStatusChangeEventType.Completed ||
                    change.Status == TestStatusChangeEventType.Aborted || change.Status == TestStatusChangeEventType.Chilled))
                    Harness.Ended.Set();
            }, ThreadOption.PublisherThread, true);
            Harness.Events.GetEvent<TestProgressEventBackground>().Subscribe(p =>
            {
                lock (Harness.Progress)
                    Harness.Progress.Add(p.ActionName);
            }, ThreadOption.PublisherThread, true);
            return test;
        }

        /// <summary>Runs the test as the utility starts a list of tests, and waits for its verdict.</summary>
        public TestResult Run(ITestInterface test, bool fromUtility = false)
        {
            Provider.RunFromUtility = fromUtility;
            Provider.StartMultipleTest(Harness.Instrument, new List<ITestInterface> { test });
            Assert.True(Harness.Ended.Wait(DiagnosticHarness.Timeout));
            return test.CurrentTestResult;
        }

        /// <summary>Answers every question the test asks with the answer the operator gives.</summary>
        public static void Answer(DiagnosticHarness harness, ITestInterface test, System.Func<TestNeedUserAction, TestAnswer> answer)
        {
            harness.Events.GetEvent<TestNeedUserActionEvent>().Subscribe(request => test.ContinueTest(answer(request)), ThreadOption.PublisherThread, true);
        }
    }
}
