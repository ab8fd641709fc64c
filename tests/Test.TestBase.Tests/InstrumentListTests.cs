/*
 * Runs the program's real test service and test locator, found through MEF, over the assemblies of
 * the diagnostic test parts, with the XFe96 simulator connected under a mocked configuration. The
 * constructor works in a set order. It registers the types through MonoWpfTypes, installs a
 * service locator that returns the configuration, connects the simulator, and only then composes
 * the catalog, so the parts find their imports. The facts check which tests the service lists for
 * the simulator, and that CheckTestsList drops a test whose instrument list leaves the simulator
 * out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using CommonServiceLocator;
using Controller.XFe_96Sim;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using XFECore;
using Xunit;

namespace Test.TestBase.Tests
{
    /// <summary>
    /// The program's test service (048) and test locator (053) over the diagnostic test parts, with
    /// the XFe96 simulator (017) connected as the program connects it.
    /// </summary>
    public class InstrumentListTests
    {
        // The parts whose lists name the eight models; 034 and 035 list three and five of them.
        static readonly Type[] EightModelTests =
        {
            typeof(BarcodeTest.BarcodeTest), typeof(CalibrationTest.CalibrationTest), typeof(Test.CommTest.CommTest),
            typeof(EODriftTest.EODriftTest), typeof(LEDDriftTest.LEDDriftTest), typeof(AutozeroTest.AutozeroTest),
            typeof(GripperTest.GripperTest), typeof(HighGainRiseTimeTest.HighGainRiseTimeTestt),
            typeof(HoldingPressureTest.HoldingPressureTest), typeof(InjectionTest.InjectionTest),
            typeof(LEDAndFiberTest.LEDAndFiberTest), typeof(LEDNoiseTest.LEDNoiseTest), typeof(LEDReferenceTest.LEDReferenceTest),
            typeof(LightLeakTest.LightLeakTest), typeof(NoiseTest.NoiseTest), typeof(ProbesCleaner.ProbesCleaner),
            typeof(SolenoidTest.SolenoidTest), typeof(TrayTemperatureTest.TrayTemperatureTest), typeof(VoltageTest.VoltageTest),
            typeof(ZProbesTest.ZProbesTest),
        };

        /// <summary>
        /// One aggregator is given to both the simulator and the composed parts, so events raised
        /// by either reach the other.
        /// </summary>
        readonly EventAggregator _events = new EventAggregator();
        /// <summary>
        /// Constructed here, but initialized and connected only in the constructor.
        /// </summary>
        readonly ControllerXFe_96Sim _simulator = new ControllerXFe_96Sim();
        readonly ITestServiceProvider _provider;
        readonly IAppAndInstrumentLocator _locator;

        public InstrumentListTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            var configuration = new Mock<IConfigurationService>();
            configuration.SetupGet(c => c.InstrumentConfigurationData).Returns(new XfeConfigurationData());
            configuration.Setup(c => c.Get<bool>(ConfigurationSetting.ApplicationSimulationMode)).Returns(true);
            var serviceLocator = new Mock<IServiceLocator>();
            serviceLocator.Setup(l => l.GetInstance(typeof(IConfigurationService))).Returns(configuration.Object);
            // ServiceLocator is static, so anything that resolves IConfigurationService through
            // it, rather than through MEF, gets this same mock.
            ServiceLocator.SetLocatorProvider(() => serviceLocator.Object);

            // The XFe96 instrument type (056) that the program connects the simulator with.
            var instrument = new Mock<IInstrumentType>();
            // The mocked instrument type gives the simulator its device id, its 96 wells and a
            // factory for new XfeAssay objects.
            instrument.SetupGet(i => i.Device).Returns(InstrumentTypeID.Xfe96);
            instrument.SetupGet(i => i.NumberOfWells).Returns(96);
            instrument.Setup(i => i.CreateAssay()).Returns(() => new XfeAssay());
            // Calibration configuration over the two analytes, O2 and pH, that InitController
            // takes before the simulator can connect.
            var calibration = new CXFECalibrationConfiguration("Std Calib 96_2", 2, new List<string> { "O2", "pH" }, new List<long> { 15000, 15000 });
            // The simulator gets mocks of its own and null for one argument; it shares only the
            // event aggregator with the composed parts.
            _simulator.InitController(calibration, configuration.Object, new Mock<IXfeCartridgeService>().Object,
                new Mock<IXfePlateService>().Object, new Mock<ICartridgeBarcodeCacheProvider>().Object, new Mock<IPlateBarcodeCacheProvider>().Object,
                new Mock<IAppAndInstrumentLocator>().Object, new Mock<ICalibrationDataFileManager>().Object, _events, null,
                new Mock<IAuditLogFileManager>().Object, new Mock<ITestServiceProvider>().Object);
            // Connect must succeed before any fact reads InstrumentDescriptor or lists tests
            // against the simulator.
            Assert.True(_simulator.Connect(instrument.Object));
            // Gives the simulator an assay, so code that reads CurrentAssay finds one.
            _simulator.CurrentAssay = new XfeAssay();

            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(_events);
            batch.AddExportedValue(configuration.Object);
            batch.AddExportedValue(new Mock<ITestLogFileManager>().Object);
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
            // The catalog holds the two service types and the assemblies of the listed test types,
            // so the locator can only find tests from those assemblies.
            var catalog = new AggregateCatalog(new TypeCatalog(typeof(TestServiceProvider), typeof(AppAndInstrumentLocator)));
            // InjectionZeroTest and LCDTest are loaded too, but they are not in EightModelTests,
            // so the listing must leave them out.
            foreach (Type part in EightModelTests.Concat(new[] { typeof(InjectionZeroTest.InjectionZeroTest), typeof(LCDTest.LCDTest) }))
                catalog.Catalogs.Add(new AssemblyCatalog(part.Assembly));
            var container = new CompositionContainer(catalog);
            // Composing the batch supplies the exported values that the catalog's parts import.
            container.Compose(batch);
            _provider = container.GetExportedValue<ITestServiceProvider>();
            _locator = container.GetExportedValue<IAppAndInstrumentLocator>();
        }

        [Fact]
        public void GetAvailableTests_ListsTheTestsWhoseListsNameTheXFe96()
        {
            // The simulator must report the descriptor that the eight listed tests name.
            Assert.Equal(InstrumentDescriptor.INST_96_2_4, _simulator.ControllerCommunication.InstrumentDescriptor);

            // showAllTests includes unreleased tests, so only instrument support decides this
            // list.
            var listed = _provider.GetAvailableTests(_simulator, showAllTests: true);

            // Compared by full type name after sorting, so the order the service returns does not
            // matter.
            Assert.Equal(EightModelTests.Select(t => t.FullName).OrderBy(n => n), listed.Select(t => t.GetType().FullName).OrderBy(n => n));
        }

        [Fact]
        public void ATestWhoseListLeavesTheInstrumentOut_IsLeftOutOfTheTestsToRun()
        {
            ITestInterface lcd = _locator.Tests.OfType<LCDTest.LCDTest>().Single();
            ITestInterface voltage = _locator.Tests.OfType<VoltageTest.VoltageTest>().Single();

            // CheckTestsList keeps only the voltage test; IsTestCompatible must agree with that
            // decision for each of the two tests.
            Assert.Equal(new[] { voltage }, _provider.CheckTestsList(_simulator, new List<ITestInterface> { lcd, voltage }));
            Assert.False(lcd.IsTestCompatible());
            Assert.True(voltage.IsTestCompatible());
        }
    }
}
