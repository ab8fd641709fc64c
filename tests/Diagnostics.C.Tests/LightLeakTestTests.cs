/*
 * Runs the light-leak diagnostic on a mocked four-well instrument, with each column of the plate
 * as a channel. Measure sets up the controller so that calibration fills in LED values for each
 * analyte and a measurement adds one tick of given corrected emissions to the current assay. The
 * test then judges each well against the plate average. The failing-run test traces those numbers
 * for O2 and pH and checks the prompts for loading the unspotted cartridge. The aborting test
 * makes calibration fail and checks that no measurement is taken and that the operator is asked to
 * remove the cartridge.
 */
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class LightLeakTestTests
    {
        // A plate of two rows and two columns, each column a channel.
        readonly DiagnosticHarness harness = new DiagnosticHarness(4, 2, 2, 2);
        readonly ProgramHarness program;
        readonly LightLeakTest.LightLeakTest test;

        public LightLeakTestTests()
        {
            // The instrument type makes a new XfeAssay, which the test puts in place as the
            // controller's current assay that the Assay property reads.
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.EO800);
            var instrument = new Mock<IInstrumentType>();
            instrument.Setup(i => i.CreateAssay()).Returns(new XfeAssay());
            harness.Controller.SetupGet(c => c.InstrumentType).Returns(instrument.Object);
            harness.Barcode.SetupGet(b => b.CurrentCartridgeBarcode).Returns("C12345678901");
            program = new ProgramHarness(harness);
            test = program.Compose<LightLeakTest.LightLeakTest>();
        }

        XfeAssay Assay { get { return (XfeAssay)harness.Controller.Object.CurrentAssay; } }

        /// <summary>The calibration's LED values, then one tick of corrected emissions read through the unspotted cartridge.</summary>
        void Measure(Dictionary<string, double[]> emissions)
        {
            // All eleven flags are matched with any value; returning false lets the run go on to
            // measurement, whereas the aborting test makes it return true.
            harness.Controller.Setup(c => c.DoCalibration(It.IsAny<IList<string>>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(),
                    It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>()))
                .Callback(() =>
                {
                    foreach (string analyte in emissions.Keys)
                        Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte] = new AnalyteCalibration
                        {
                            LedValues = new List<List<int>> { new List<int> { 1000, 1000 }, new List<int> { 1000, 1000 } }
                        };
                })
                .Returns(false);
            harness.Controller.Setup(c => c.DoMeasure(It.IsAny<IList<string>>(), It.IsAny<int>())).Callback(() =>
            {
                // Each call to DoMeasure adds one tick holding the emissions given for each
                // analyte.
                var tick = new PlateTickDataSet();
                foreach (var analyte in emissions)
                    tick.AnalyteDataSetsByAnalyteName[analyte.Key] = new AnalyteDataSet { CorrectedEmissionValues = analyte.Value.ToList() };
                Assay.AssayDataSet.PlateTickDataSets.Add(tick);
            }).Returns(false);
        }

        [Fact]
        public void Run_FailsAWellWhoseEmissionIsOverTwiceThePlateAverage()
        {
            // The wells are in row order: A1 100, A2 120, B1 80, B2 100 for O2, and pH has B2 at
            // 500.
            Measure(new Dictionary<string, double[]> { { "O2", new[] { 100.0, 120, 80, 100 } }, { "pH", new[] { 100.0, 100, 100, 500 } } });

            Assert.Equal(TestResult.Failed, program.Run(test));

            LightLeakTest.LightLeakData o2 = test.TestData["O2"][0];
            // The plate average is 400 / 4 = 100 for O2, and the high limit is twice that.
            Assert.Equal(100, o2.Average);
            Assert.Equal(10, o2.LowLimit, 9);
            Assert.Equal(200, o2.HighLimit);
            // Column 1 (A1 and B1) averages (100 + 80) / 2 = 90, and column 2 (A2 and B2) averages
            // (120 + 100) / 2 = 110.
            Assert.Equal(new List<double> { 90, 110 }, o2.ChAverage);
            Assert.Equal(new List<double> { 1 - 100 / 90.0, 1 - 100 / 110.0 }, o2.ChDiff);
            // Each well's deviation from the average is given as a percentage: 120 is 20 above
            // 100, and 80 is 20 below.
            Assert.Equal(new List<double> { 0, 20, -20, 0 }, o2.PrctDiffData);
            Assert.All(o2.DataPass, Assert.True);
            LightLeakTest.LightLeakData ph = test.TestData["pH"][0];
            Assert.Equal(200, ph.Average);
            // The pH average is (100 + 100 + 100 + 500) / 4 = 200, so B2 at 500 is over the high
            // limit of 400 and is the only failing well.
            Assert.Equal(new List<bool> { true, true, true, false }, ph.DataPass);
            Assert.All(test.TestData["pH"][1].DataPass, Assert.True);
            Assert.Equal("C12345678901", DiagnosticHarness.Field<string>(test, "_cartridgeBarcode"));
            // The unspotted cartridge is loaded without its barcode while the detection is off.
            harness.Controller.Verify(c => c.DoLoadCartridge(false, false, false, true, false,
                "Please replace the cartridge and the calibrant plate by an unspotted cartridge on a supporting plate. Make sure to remove the lid. Press OK when it is done.",
                ClientAttentionRequest.LoadUnspottedCartridge_LightLeak, false, true, true, "", false));
            harness.Controller.VerifySet(c => c.UseCartridgeDetection = false);
            // The measurement asks for one tick.
            harness.Controller.Verify(c => c.DoMeasure(It.IsAny<IList<string>>(), 1));
        }

        [Fact]
        public void Run_AbortsWhenTheCalibrationFailsAndHasTheCartridgeRemoved()
        {
            Measure(new Dictionary<string, double[]>());
            // This setup is made after Measure's own, so Moq uses it for every DoCalibration call,
            // and calibration reports failure.
            harness.Controller.Setup(c => c.DoCalibration(It.IsAny<IList<string>>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(),
                It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>())).Returns(true);

            Assert.Equal(TestResult.Aborted, program.Run(test));

            Assert.Equal("The calibration was not successful.", test.ResultDescription);
            harness.Controller.Verify(c => c.DoMeasure(It.IsAny<IList<string>>(), It.IsAny<int>()), Times.Never());
            // The removal prompt is issued twice during the aborted run.
            harness.Controller.Verify(c => c.DoStripCartridge(false, true, true,
                "Please remove the cartridge and the calibrant plate from the thermal tray. Press OK when it is done.",
                ClientAttentionRequest.Eject, false, true, false), Times.Exactly(2));
            // No tick was measured, so no analyte has light-leak data.
            Assert.Empty(test.TestData);
        }
    }
}
