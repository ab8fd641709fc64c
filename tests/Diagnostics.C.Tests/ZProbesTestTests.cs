/*
 * Drives the Z-probe diagnostic on a 24-well layout with mocked motor, optics and controller. It
 * checks which heights the test reads at and how the stubbed high- and low-gain readings land per
 * well. It also checks that a failed calibration stops the test before any reading. The
 * constructor gives every test an Everest descriptor, a cartridge barcode, a cartridge Z height of
 * 12000 and an already initialized test, so each test only sets parameters and reading stubs
 * before calling Run.
 */
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class ZProbesTestTests
    {
        // An XFe24 layout of 4 rows and 6 columns, with one analyte.
        readonly DiagnosticHarness harness = new DiagnosticHarness(24, 4, 6, 6, "O2");
        readonly ProgramHarness program;
        readonly ZProbesTest.ZProbesTest test;

        public ZProbesTestTests()
        {
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.Everest);
            var instrument = new Mock<IInstrumentType>();
            instrument.Setup(i => i.CreateAssay()).Returns(new XfeAssay());
            harness.Controller.SetupGet(c => c.InstrumentType).Returns(instrument.Object);
            harness.Barcode.SetupGet(b => b.CurrentCartridgeBarcode).Returns("C12345678901");
            // This cartridge height is the first position the test is expected to record in
            // _Positions.
            harness.Motor.Setup(m => m.GetMotorPositionValue(MotorAxis.Z, MotorPosition.CARTPOS)).Returns(12000);
            program = new ProgramHarness(harness);
            test = program.Compose<ZProbesTest.ZProbesTest>();
            // Initialized once here, before any test calls SetParameter on this instance.
            test.InitializeTest(harness.Instrument, false);
        }

        [Fact]
        public void Run_RecordsTheDarkAndLitReadingsOfEachWellAtTheCartridgeHeight()
        {
            // Readings at the cartridge height only: each height costs 0.8 s a lit column.
            DiagnosticHarness.SetParameter(test, "MaximumDistance", -1, -1);
            // The first read is dark (a value a row); then column c lit reads 1000 + 10 c + row.
            int highReads = 0;
            harness.EO.Setup(e => e.ReadHighGains("O2")).Returns(() =>
            {
                // The post-increment makes the first call -1, the dark read, and the next six
                // calls columns 0 to 5.
                int column = highReads++ - 1;
                return Enumerable.Range(0, 4).Select(row => column < 0 ? 1L + row : 1000L + 10 * column + row).ToList();
            });
            harness.EO.Setup(e => e.ReadLowGains("O2")).Returns(() => new List<long> { 7, 7, 7, 7 });

            Assert.Equal(TestResult.Passed, program.Run(test));

            Assert.Equal(new List<long> { 12000 }, DiagnosticHarness.Field<List<long>>(test, "_Positions"));
            ZProbesTest.AlTestData data = DiagnosticHarness.Field<Dictionary<string, List<ZProbesTest.AlTestData>>>(test, "_AlTestData")["O2"].Single();
            // Well w sits in row w / 6, so the dark reads give 1 for wells 0 to 5, up to 4 for
            // wells 18 to 23.
            Assert.Equal(Enumerable.Range(0, 24).Select(well => 1L + well / 6), data.DarkData);
            // Well 8 is row 1, column 2.
            Assert.Equal(1021, data.Data.Single()[8]);
            // Wells run row by row, with column w % 6: well 8 gives 1000 + 10 * 2 + 1 = 1021, as
            // asserted above.
            Assert.Equal(Enumerable.Range(0, 24).Select(well => 1000L + 10 * (well % 6) + well / 6), data.Data.Single());
            Assert.All(data.RefData.Single(), r => Assert.Equal(7, r));
            // One dark read plus one read per lit column: 1 + 6 = 7.
            Assert.Equal(7, highReads);
            // Column 5 is the last lit column, so its LED must have been switched on.
            harness.Controller.Verify(c => c.SetAcqLEDStatus("O2", 5, true));
            harness.Monitoring.VerifySet(m => m.GripperStatus = true);
            harness.Controller.Verify(c => c.DoCalibration(It.IsAny<IList<string>>(), true, true, false, false, false, false, false, true, false, false));
        }

        [Fact]
        public void Run_MovesTheProbesToEachHeightItReadsAt()
        {
            // Heights 12000 (the cartridge's) and 11000.
            DiagnosticHarness.SetParameter(test, "MaximumDistance", 1000, 1000);
            // A step of 2000 exceeds the 1000 allowed, yet a second reading at 12000 - 1000 =
            // 11000 is expected, so the last height stops at the maximum distance.
            DiagnosticHarness.SetParameter(test, "StepSize", 2000, 500);
            harness.EO.Setup(e => e.ReadHighGains("O2")).Returns(() => new List<long> { 1, 1, 1, 1 });
            harness.EO.Setup(e => e.ReadLowGains("O2")).Returns(() => new List<long> { 7, 7, 7, 7 });

            Assert.Equal(TestResult.Passed, program.Run(test));

            Assert.Equal(new List<long> { 12000, 11000 }, DiagnosticHarness.Field<List<long>>(test, "_Positions"));
            harness.Motor.Verify(m => m.MoveMotorNumSteps(MotorAxis.Z, It.IsAny<long>(), It.IsAny<long>(), 11000), Times.Once());
        }

        [Fact]
        public void Run_AbortsWhenTheCalibrationFailsBeforeAnyReading()
        {
            // A true return from DoCalibration is treated as an error by the test.
            harness.Controller.Setup(c => c.DoCalibration(It.IsAny<IList<string>>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(),
                It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>())).Returns(true);

            Assert.Equal(TestResult.Aborted, program.Run(test));

            Assert.Equal("The calibration returned an error", test.ResultDescription);
            // Stopping before the first reading means the optics are never read.
            harness.EO.Verify(e => e.ReadHighGains(It.IsAny<string>()), Times.Never());
            // The cartridge is still stripped on abort, with a prompt to clear the thermal tray.
            harness.Controller.Verify(c => c.DoStripCartridge(false, true, true,
                "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.",
                ClientAttentionRequest.MotorClientAttentionPressOK, false, true, false));
        }
    }
}
