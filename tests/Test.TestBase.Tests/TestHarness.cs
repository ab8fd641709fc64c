/*
 * Supplies the pieces the diagnostic-test tests share. WellCountTest is a minimal test that reads
 * the controller's well count and passes when it meets MinimumWells. TestHarness builds a mocked
 * instrument controller and the service exports that test parts import. One constructor joins a
 * single test directly. The other adds several tests as parts beside the program's test service
 * and locator and exposes that service as Provider. Both subscribe to background status events,
 * record every status, and set Waiting and Ended so a test can block until a run reaches those
 * points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Test.TestBase;

namespace Test.TestBase.Tests
{
    /// <summary>
    /// A diagnostic test built the way the program's tests are: it reads the instrument after
    /// BeginTest and lets CompleteTest() take the verdict from AnalyzeTestResults against its limit.
    /// </summary>
    public class WellCountTest : XFETestBase
    {
        /// <summary>
        /// Stays 0 until DoTest reads the instrument, so the abort tests use 0 to show a test never
        /// got that far.
        /// </summary>
        public int Reading;

        public WellCountTest()
        {
            Id = Guid.NewGuid();
            Name = "Well Count Test";
            // MinimumWells starts at 24; AnalyzeTestResults compares Reading against it.
            AddParameter("MinimumWells", 24, 24, 1, 96);
        }

        public override void DoTest(object Data)
        {
            // When BeginTest returns true, DoTest ends before reading the instrument and gives no
            // verdict.
            if (BeginTest(true))
                return;
            Reading = Controller.ControllerCommunication.NumberOfWells;
            // Checked after the read, so an abort during the read skips CompleteTest.
            if (CheckAbort())
                return;
            CompleteTest();
        }

        public override TestResult AnalyzeTestResults()
        {
            // With 96 wells and the default 24 this passes. A 48-well harness against a limit
            // raised to 96 fails.
            return Reading >= (int)GetParameter("MinimumWells").Value ? TestResult.Passed : TestResult.Failed;
        }
    }

    /// <summary>
    /// Joins a test to mocked services through MEF, as the program composes its parts, and
    /// stands in for the instrument with a mocked controller.
    /// </summary>
    public class TestHarness
    {
        /// <summary>
        /// Real aggregator, so the events the tests raise reach the subscription made in Services.
        /// </summary>
        public readonly EventAggregator Events = new EventAggregator();
        /// <summary>
        /// Its sub-controller getters return the four mocks below once Services has run.
        /// </summary>
        public readonly Mock<IInstrumentController> Controller = new Mock<IInstrumentController>();
        public readonly Mock<IControllerMotor> Motor = new Mock<IControllerMotor>();
        public readonly Mock<IControllerCommunication> Communication = new Mock<IControllerCommunication>();
        public readonly Mock<IControllerMonitoring> Monitoring = new Mock<IControllerMonitoring>();
        public readonly Mock<IControllerEO> EO = new Mock<IControllerEO>();
        /// <summary>
        /// Filled by the mocked test-log manager's callback with every entry a test adds.
        /// </summary>
        public readonly List<TestLogEntry> TestLog = new List<TestLogEntry>();
        public readonly List<TestStatusChangeEventType> Statuses = new List<TestStatusChangeEventType>();
        /// <summary>
        /// Set on Completed, Aborted or Chilled, the statuses that end a test.
        /// </summary>
        public readonly ManualResetEventSlim Ended = new ManualResetEventSlim(false);
        /// <summary>
        /// Set when a test reports Waiting, as the abort test needs before it aborts.
        /// </summary>
        public readonly ManualResetEventSlim Waiting = new ManualResetEventSlim(false);

        public TestHarness(XFETestBase test, int numberOfWells = 96)
        {
            // Services also sets up the controller mocks, so it must run before the test is
            // composed.
            var batch = Services(numberOfWells);
            // Only this form adds a mocked locator; the multi-test form gets the real one from its
            // catalog.
            batch.AddExportedValue(new Mock<IAppAndInstrumentLocator>().Object);
            var container = new CompositionContainer();
            container.Compose(batch);
            // SatisfyImportsOnce fills the test's imports without making it a container part, so
            // no service finds it as an exported test.
            container.SatisfyImportsOnce(test);
            // Adds the descriptor the mocked controller reports, so the test counts this
            // instrument as supported.
            test.InstrumentList.Add(InstrumentDescriptor.INST_96_2_4);
        }

        /// <summary>
        /// Joins the tests, each exported as ITestInterface, to the program's test service (048)
        /// and test locator (053) through MEF, as the program does.
        /// </summary>
        public TestHarness(int numberOfWells, params XFETestBase[] tests)
        {
            var batch = Services(numberOfWells);
            foreach (var test in tests)
                batch.AddPart(test);
            var container = new CompositionContainer(new TypeCatalog(typeof(TestServiceProvider), typeof(AppAndInstrumentLocator)));
            container.Compose(batch);
            // Resolved after composition, so the service sees the tests added above.
            Provider = container.GetExportedValue<ITestServiceProvider>();
        }

        public ITestServiceProvider Provider { get; private set; }

        CompositionBatch Services(int numberOfWells)
        {
            // Each fact can further set up these mocks, as the abort test overrides
            // TimeSinceConnection.
            Controller.SetupGet(c => c.ControllerMotor).Returns(Motor.Object);
            Controller.SetupGet(c => c.ControllerCommunication).Returns(Communication.Object);
            Controller.SetupGet(c => c.ControllerMonitoring).Returns(Monitoring.Object);
            Controller.SetupGet(c => c.ControllerEO).Returns(EO.Object);
            // SetupProperty lets Busy keep whatever value the code under test assigns.
            Monitoring.SetupProperty(m => m.Busy);
            Monitoring.Setup(m => m.GetSpecialProperty("HeartbeatLED")).Returns(true);
            // Every motor axis reports Home.
            Motor.Setup(m => m.GetMotorStatus(It.IsAny<MotorAxis>())).Returns(MotorStatus.Home);
            Communication.SetupGet(c => c.Connected).Returns(true);
            // The well count that WellCountTest reads; each harness passes its own, 96 by default.
            Communication.SetupGet(c => c.NumberOfWells).Returns(numberOfWells);
            Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.INST_96_2_4);
            // One hour by default; the abort test sets zero so that a test needing an hour of
            // connection stays waiting.
            Communication.Setup(c => c.TimeSinceConnection()).Returns(TimeSpan.FromHours(1));
            EO.Setup(e => e.GetAvailableAnalytes()).Returns(new List<string> { "O2", "pH" });

            var configuration = new Mock<IConfigurationService>();
            configuration.Setup(c => c.Get<bool>(ConfigurationSetting.ApplicationSimulationMode)).Returns(true);
            var testLog = new Mock<ITestLogFileManager>();
            // Copies each entry into TestLog.
            testLog.Setup(t => t.AddTestLogEntry(It.IsAny<TestLogEntry>())).Callback<TestLogEntry>(e => TestLog.Add(e));

            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue(configuration.Object);
            batch.AddExportedValue(testLog.Object);
            batch.AddExportedValue(new Mock<IXfeCartridgeService>().Object);
            batch.AddExportedValue(new Mock<IXfePlateService>().Object);
            batch.AddExportedValue(new Mock<IXfeExportService>().Object);
            // These two name WPF types, which Mono does not load, so the test gives them no service.
            batch.AddExportedValue<IXfeFileManager>(null);
            batch.AddExportedValue(new Mock<IAuditLogFileManager>().Object);
            batch.AddExportedValue(new Mock<ICalibrationDataFileManager>().Object);
            batch.AddExportedValue(new Mock<ICartridgeBarcodeCacheProvider>().Object);
            batch.AddExportedValue(new Mock<IPlateBarcodeCacheProvider>().Object);
            // Given no service, for the same reason as IXfeFileManager above.
            batch.AddExportedValue<IDialogService>(null);
            batch.AddExportedValue(new Mock<IXfeMetricsLogService>().Object);
            // Handled on the thread that raises the event, so Statuses is locked. The true
            // argument keeps the handler alive for the life of the aggregator.
            Events.GetEvent<TestStatusChangedEventBackground>().Subscribe(change =>
            {
                lock (Statuses)
                    Statuses.Add(change.Status);
                if (change.Status == TestStatusChangeEventType.Waiting)
                    Waiting.Set();
                if (change.Status == TestStatusChangeEventType.Completed ||
                    change.Status == TestStatusChangeEventType.Aborted ||
                    change.Status == TestStatusChangeEventType.Chilled)
                    Ended.Set();
            }, ThreadOption.PublisherThread, true);

            return batch;
        }
    }
}
