using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CommonServiceLocator;
using Controller.XFe_96Sim;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Test.TestBase;
using XFECore;
using Xunit;

namespace Diagnostics.Tests
{
    /// <summary>
    /// Finds a diagnostic test the way the program does, as an ITestInterface export of its part
    /// with its order metadata, composed through MEF over mocked services, and runs it against the
    /// instrument simulator or, for the conditions the simulator does not make, a mocked controller.
    /// </summary>
    public class DiagnosticHarness
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        public readonly EventAggregator Events = new EventAggregator();
        public readonly Mock<IInstrumentController> Controller = new Mock<IInstrumentController>();
        public readonly Mock<IControllerMotor> Motor = new Mock<IControllerMotor>();
        public readonly Mock<IControllerCommunication> Communication = new Mock<IControllerCommunication>();
        public readonly Mock<IControllerMonitoring> Monitoring = new Mock<IControllerMonitoring>();
        public readonly Mock<IControllerEO> EO = new Mock<IControllerEO>();
        public readonly Mock<IControllerBarcode> Barcode = new Mock<IControllerBarcode>();
        public readonly Mock<IControllerTemperature> Temperature = new Mock<IControllerTemperature>();
        public readonly List<TestLogEntry> TestLog = new List<TestLogEntry>();
        public readonly List<TestStatusChangeEventType> Statuses = new List<TestStatusChangeEventType>();
        public readonly List<string> Progress = new List<string>();
        public readonly ManualResetEventSlim Ended = new ManualResetEventSlim(false);
        public readonly ManualResetEventSlim Waiting = new ManualResetEventSlim(false);
        public string OrderId;
        /// <summary>The instrument the test runs against: the mocked controller, or the simulator.</summary>
        public IInstrumentController Instrument;

        static DiagnosticHarness()
        {
            // The program's data folder (App.config) lies under a folder of this run.
            string root = Path.Combine(Path.GetTempPath(), "Diagnostics.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("DIAGNOSTICS_TESTS", root);
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        public DiagnosticHarness(int numberOfWells = 96, int rows = 2, int columns = 2, int channels = 2, params string[] analytes)
        {
            List<string> available = analytes.Length > 0 ? analytes.ToList() : new List<string> { "O2", "pH" };
            Controller.SetupGet(c => c.ControllerMotor).Returns(Motor.Object);
            Controller.SetupGet(c => c.ControllerCommunication).Returns(Communication.Object);
            Controller.SetupGet(c => c.ControllerMonitoring).Returns(Monitoring.Object);
            Controller.SetupGet(c => c.ControllerEO).Returns(EO.Object);
            Controller.SetupGet(c => c.ControllerBarcode).Returns(Barcode.Object);
            Controller.SetupGet(c => c.ControllerTemperature).Returns(Temperature.Object);
            Controller.SetupProperty(c => c.CurrentAssay);
            Monitoring.SetupProperty(m => m.Busy);
            Monitoring.Setup(m => m.GetSpecialProperty("HeartbeatLED")).Returns(true);
            Motor.Setup(m => m.GetMotorStatus(It.IsAny<MotorAxis>())).Returns(MotorStatus.Home);
            Communication.SetupGet(c => c.Connected).Returns(true);
            Communication.SetupGet(c => c.NumberOfWells).Returns(numberOfWells);
            Communication.Setup(c => c.TimeSinceConnection()).Returns(TimeSpan.FromHours(1));
            EO.Setup(e => e.GetAvailableAnalytes()).Returns(() => new List<string>(available));
            EO.SetupGet(e => e.NumWellsPerAnalyte).Returns(numberOfWells);
            EO.SetupGet(e => e.NumRowsPerAnalyte).Returns(rows);
            EO.SetupGet(e => e.NumColumnsPerAnalyte).Returns(columns);
            EO.SetupGet(e => e.NumChannelsPerAnalyte).Returns(channels);
            EO.Setup(e => e.MapBoard(It.IsAny<string>())).Returns<string>(a => (BoardAddress)(available.IndexOf(a) + 1));
            EO.Setup(e => e.MapChannelOnBoard(It.IsAny<string>(), It.IsAny<int>())).Returns<string, int>((a, c) => c);
            EO.Setup(e => e.MapAnalyteOnBoard(It.IsAny<string>(), It.IsAny<int>(), It.IsAny<int>()))
                .Returns<string, int, int>((a, r, c) => new XfePoint2D(r, c));
            Instrument = Controller.Object;
        }

        /// <summary>
        /// The XFe96 simulator (017), connected as the program connects its controller, with an
        /// operator who answers every request of the instrument with OK.
        /// </summary>
        public static DiagnosticHarness OnSimulator()
        {
            var harness = new DiagnosticHarness();
            var configuration = new Mock<IConfigurationService>();
            configuration.SetupGet(c => c.InstrumentConfigurationData).Returns(new XfeConfigurationData());
            var locator = new Mock<IServiceLocator>();
            locator.Setup(l => l.GetInstance(typeof(IConfigurationService))).Returns(configuration.Object);
            ServiceLocator.SetLocatorProvider(() => locator.Object);
            // The XFe96 calibration settings with the configuration's defaults.
            var calibration = new CXFECalibrationConfiguration("Std Calib 96_2", 2, new List<string> { "O2", "pH" }, new List<long> { 15000, 15000 });
            var instrument = new Mock<IInstrumentType>();
            instrument.SetupGet(i => i.NumberOfWells).Returns(96);
            instrument.Setup(i => i.CreateAssay()).Returns(() => new XfeAssay());

            var simulator = new ControllerXFe_96Sim();
            simulator.InitController(calibration, configuration.Object, new Mock<IXfeCartridgeService>().Object,
                new Mock<IXfePlateService>().Object, new Mock<ICartridgeBarcodeCacheProvider>().Object, new Mock<IPlateBarcodeCacheProvider>().Object,
                new Mock<IAppAndInstrumentLocator>().Object, new Mock<ICalibrationDataFileManager>().Object, harness.Events, null,
                new Mock<IAuditLogFileManager>().Object, new Mock<ITestServiceProvider>().Object);
            Assert.True(simulator.Connect(instrument.Object));
            // The assay the program has open.
            simulator.CurrentAssay = new XfeAssay();
            harness.Events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(request => simulator.ContinueAction(), ThreadOption.BackgroundThread, true);
            harness.Instrument = simulator;
            return harness;
        }

        /// <summary>
        /// The program's MEF container over the catalog, with the services a test imports: the
        /// harness's events and test log, and mocks of the others. The test's progress is recorded.
        /// </summary>
        public CompositionContainer Container(ComposablePartCatalog catalog)
        {
            var configuration = new Mock<IConfigurationService>();
            configuration.Setup(c => c.Get<bool>(ConfigurationSetting.ApplicationSimulationMode)).Returns(true);
            var testLog = new Mock<ITestLogFileManager>();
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
            batch.AddExportedValue<IDialogService>(null);
            batch.AddExportedValue(new Mock<IAuditLogFileManager>().Object);
            batch.AddExportedValue(new Mock<ICalibrationDataFileManager>().Object);
            batch.AddExportedValue(new Mock<ICartridgeBarcodeCacheProvider>().Object);
            batch.AddExportedValue(new Mock<IPlateBarcodeCacheProvider>().Object);
            batch.AddExportedValue(new Mock<IXfeMetricsLogService>().Object);
            var container = new CompositionContainer(catalog);
            container.Compose(batch);

            Events.GetEvent<TestProgressEventBackground>().Subscribe(p =>
            {
                lock (Progress)
                    Progress.Add(p.ActionName);
            }, ThreadOption.PublisherThread, true);
            return container;
        }

        /// <summary>Composes the part's assembly with the services and returns its exported test of type T.</summary>
        public T Compose<T>() where T : class
        {
            CompositionContainer container = Container(new AssemblyCatalog(typeof(T).Assembly));
            container.ComposeExportedValue(new Mock<IAppAndInstrumentLocator>().Object);

            var export = container.GetExports<ITestInterface, IExportOrderMap>().Single(e => e.Value is T);
            OrderId = export.Metadata.ID;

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
            return (T)export.Value;
        }

        /// <summary>Starts the test as the diagnostic pages do and waits for its verdict.</summary>
        public TestResult Run(ITestInterface test, bool fromUtility = false)
        {
            test.InitializeTest(Instrument, fromUtility);
            Assert.True(test.StartTest(fromUtility));
            Assert.True(Ended.Wait(Timeout));
            // An abort is announced before the test's thread has put the settings back.
            var thread = (Thread)typeof(XFETestBase).GetField("_RunThreadProtocol", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(test);
            thread?.Join(Timeout);
            return test.CurrentTestResult;
        }

        /// <summary>Replaces a parameter, for the waits that the operator cannot make shorter than a test should last.</summary>
        public static void SetParameter(ITestInterface test, string name, object value, object min)
        {
            int index = test.TestParameters.FindIndex(p => p.Name == name);
            TestParameter old = test.TestParameters[index];
            test.TestParameters[index] = new TestParameter(name, value, old.Default, min, old.Maximum, old.UnitName, false);
        }

        /// <summary>Reads a figure the test keeps for its report, which needs the instrument's template.</summary>
        public static TField Field<TField>(object test, string name)
        {
            return (TField)test.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(test);
        }
    }
}
