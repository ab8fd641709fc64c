/*
 * Tests the calibration diagnostic in three cases. In the first, the stubbed calibration gives one
 * O2 LED far from the average and one pH well a bad status. In the second, the calibration reports
 * failure. In the third, a run has no user interaction and no cartridge. CalibrateOnRun writes the
 * calibration into whatever assay is current during DoCalibration, and the assertions read the
 * test's statistics and failure text from private fields by name.
 */
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class CalibrationTestTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness();
        readonly XfeAssay assay = new XfeAssay();

        public CalibrationTestTests()
        {
            var instrument = new Mock<IInstrumentType>();
            instrument.Setup(i => i.CreateAssay()).Returns(assay);
            harness.Controller.SetupGet(c => c.InstrumentType).Returns(instrument.Object);
            // An unconfigured calibration mock whose properties return their defaults.
            harness.Controller.SetupGet(c => c.CalibrationConfig).Returns(new Mock<IXFECalibrationConfiguration>().Object);
            harness.Barcode.SetupGet(b => b.CurrentCartridgeBarcode).Returns("C1234567890");
        }

        /// <summary>
        /// DoCalibration returns fails, and true is treated as a calibration error.
        /// </summary>
        void CalibrateOnRun(bool fails)
        {
            harness.Controller.Setup(c => c.DoCalibration(It.IsAny<IList<string>>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(),
                    It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>()))
                .Callback(() =>
                {
                    var target = (XfeAssay)harness.Controller.Object.CurrentAssay;
                    target.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"] = Calibration(new[] { 100, 100, 100, 400 }, CalibrationQuality.Good);
                    var pH = Calibration(new[] { 200, 200, 200, 200 }, CalibrationQuality.Good);
                    // Row 1, column 0 of pH is marked bad, so the failure text is expected to name
                    // it as pHR1C0BAD.
                    pH.LedStatusValues[1][0] = CalibrationQuality.Bad;
                    target.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"] = pH;
                })
                .Returns(fails);
        }

        /// <summary>A 2 x 2 calibration: the LED powers given, emissions on target, equal reference deltas.</summary>
        static AnalyteCalibration Calibration(int[] leds, CalibrationQuality quality)
        {
            // Every emission equals this target, so the average percentage off target comes out as
            // 0.
            var calibration = new AnalyteCalibration { TargetEmissionValue = 1000 };
            for (int row = 0; row < 2; row++)
            {
                calibration.LedValues.Add(new List<int> { leds[2 * row], leds[2 * row + 1] });
                calibration.CalibrationEmissionValues.Add(new List<double> { 1000, 1000 });
                calibration.IntialReferenceDeltaValues.Add(new List<int> { 50, 50 });
                calibration.LedStatusValues.Add(new List<CalibrationQuality> { quality, quality });
            }
            return calibration;
        }

        [Fact]
        public void Run_CalibratesTheLoadedCartridgeAndFailsTheWellsOutOfTheLimits()
        {
            CalibrateOnRun(false);
            var test = harness.Compose<CalibrationTest.CalibrationTest>();

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("ConsumableTest1", harness.OrderId);
            // The previous calibration is cleared before the new one runs.
            harness.Controller.Verify(c => c.ClearCalibration());
            harness.Controller.Verify(c => c.DoCalibration(It.IsAny<IList<string>>(), true, true, false, false, false, false, false, true, false, false));
            // The assay created for the run is left as the current assay.
            Assert.Same(assay, harness.Controller.Object.CurrentAssay);
            // O2 LED powers 100, 100, 100 and 400: average 175, sample deviation 150; 400 / 175 is past the limit of 2.
            Assert.Equal(175, DiagnosticHarness.Field<Dictionary<string, double>>(test, "_AverageLED")["O2"]);
            // For the sample deviation, the differences -75, -75, -75 and 225 square to a sum of
            // 67500; dividing by n - 1 = 3 gives 22500, whose root is 150.
            Assert.Equal(150, DiagnosticHarness.Field<Dictionary<string, double>>(test, "_StdDevLED")["O2"], 9);
            var ledTest = DiagnosticHarness.Field<Dictionary<string, List<bool>>>(test, "_LedAvgTest");
            Assert.Equal(new List<bool> { true, true, true, false }, ledTest["O2"]);
            // Every pH power is 200, equal to its average, so every pH well passes the LED check.
            Assert.True(ledTest["pH"].All(pass => pass));
            Assert.Equal(0, DiagnosticHarness.Field<Dictionary<string, double>>(test, "_AveragePrct")["O2"]);
            string failures = DiagnosticHarness.Field<string>(test, "failureDescription");
            // Row 1, column 1 holds the 400 LED that is flagged against the average.
            Assert.Contains("LEDO2R1C1DUFFAVG A", failures);
            Assert.Contains("pHR1C0BAD", failures);
            // All O2 statuses are good, so no bad-status entry appears for O2.
            Assert.DoesNotContain("O2R0C0BAD", failures);
        }

        [Fact]
        public void Run_AbortsAndUnloadsTheCartridgeWhenTheCalibrationFails()
        {
            CalibrateOnRun(true);
            var test = harness.Compose<CalibrationTest.CalibrationTest>();

            Assert.Equal(TestResult.Aborted, harness.Run(test));

            Assert.Equal("The calibration was not successful.", test.ResultDescription);
            // After the failed calibration, the cartridge is stripped with the cartridge-failure
            // prompt.
            harness.Controller.Verify(c => c.DoStripCartridge(false, true, true, It.IsAny<string>(), ClientAttentionRequest.CartridgeFailure, false, true, false));
        }

        [Fact]
        public void Run_WithoutUserInteractionAbortsWhenNoCartridgeIsLoaded()
        {
            var test = harness.Compose<CalibrationTest.CalibrationTest>();
            test.InitializeTest(harness.Controller.Object, false);
            // With no user interaction and no cartridge detected, the test aborts instead of
            // asking for a cartridge.
            Assert.True(test.ModifyParameter("UserInteraction", false));

            Assert.Equal(TestResult.Aborted, harness.Run(test));

            Assert.Equal("No Cartridge Loaded", test.ResultDescription);
            harness.Controller.Verify(c => c.DoLoadCartridge(It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(),
                It.IsAny<string>(), It.IsAny<ClientAttentionRequest>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<string>(), It.IsAny<bool>()), Times.Never());
        }
    }
}
