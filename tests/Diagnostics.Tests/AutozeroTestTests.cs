/*
 * Exercises the autozero diagnostic in three ways. A run calibrates against the test's own offset
 * and dark targets and gathers the offset-search events. An abort during the wait before the
 * second autozero must restore the instrument's targets. A direct CompleteTest judges each
 * channel's offset and dark signal against limits. The constructor's calibration mock supplies the
 * instrument's own targets, 40000 and 900, and results are inspected through private fields read
 * by name.
 */
using System.Collections.Generic;
using System.Linq;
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
    public class AutozeroTestTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness();
        /// <summary>
        /// The single assay the instrument type creates; the test is expected to leave it as the
        /// current assay after calibrating.
        /// </summary>
        readonly XfeAssay assay = new XfeAssay();

        public AutozeroTestTests()
        {
            var instrument = new Mock<IInstrumentType>();
            instrument.Setup(i => i.CreateAssay()).Returns(assay);
            harness.Controller.SetupGet(c => c.InstrumentType).Returns(instrument.Object);
            var calibration = new Mock<IXFECalibrationConfiguration>();
            calibration.SetupGet(c => c.AutozeroDefault).Returns(40000);
            calibration.SetupGet(c => c.DarkTarget).Returns(900);
            harness.Controller.SetupGet(c => c.CalibrationConfig).Returns(calibration.Object);
        }

        /// <summary>What an autozero leaves in the assay: each channel's offset and dark signal.</summary>
        void Calibrate(XfeAssay target, string analyte, int[] offsets, int[] darks)
        {
            // Replaces any earlier calibration for the analyte, so one call sets all of its
            // channels.
            target.AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte] =
                new AnalyteCalibration { OffsetValues = new List<int>(offsets), DarkValues = new List<int>(darks) };
        }

        [Fact]
        public void Run_AutozeroesAgainstTheTestTargetsThenWaitsForTheSecondRun()
        {
            var test = harness.Compose<AutozeroTest.AutozeroTest>();
            // The callback runs inside DoCalibration, so the events reach the test while it
            // calibrates, and the values land in whatever assay is current at that moment.
            harness.Controller.Setup(c => c.DoCalibration(It.IsAny<IList<string>>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(),
                    It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>()))
                .Callback(() =>
                {
                    var search = harness.Events.GetEvent<CalibrationOffsetSearchEvent_BG>();
                    search.Publish(new CalibrationOffsetSearchEventData { Analyte = "O2", Channel = 1, Offset = 45000, Emission = 1400 });
                    search.Publish(new CalibrationOffsetSearchEventData { Analyte = "O2", Channel = 1, Offset = 45600, Emission = 1010 });
                    // Channel 0 lands exactly on the test's targets of 45500 and 1000.
                    Calibrate((XfeAssay)harness.Controller.Object.CurrentAssay, "O2", new[] { 45500, 45600 }, new[] { 1000, 1010 });
                })
                .Returns(false);
            harness.Temperature.SetupGet(t => t.CurrentSampleTrayTemperature).Returns(36.9);
            test.InitializeTest(harness.Controller.Object, false);

            Assert.True(test.StartTest(false));
            // Waiting is signaled once the first autozero is done and the test idles before the
            // second.
            Assert.True(harness.Waiting.Wait(DiagnosticHarness.Timeout));

            Assert.Equal("MeasurementSystemTestD", harness.OrderId);
            // The test's own targets replace the instrument's before it calibrates.
            harness.Controller.Verify(c => c.SetAutozeroParameters(45500, 1000));
            harness.Controller.Verify(c => c.DoCalibration(It.IsAny<IList<string>>(), true, false, false, false, false, false, false, true, true, false));
            Assert.Same(assay, harness.Controller.Object.CurrentAssay);
            var search = DiagnosticHarness.Field<Dictionary<string, List<CalibrationOffsetSearchData>>>(test, "_data");
            // Both searched offsets of channel 1 are kept; they are sorted because their order is
            // not part of the check.
            Assert.Equal(new[] { 45000L, 45600L }, search["O2"][1].Offsets.OrderBy(o => o));
            // The tray temperature read during the first autozero is stored as Temp1.
            Assert.Equal(36.9, DiagnosticHarness.Field<double>(test, "Temp1"));

            // The second autozero comes ten minutes later; an abort in the wait puts the instrument's own targets back.
            test.AbortTest();
            Assert.True(harness.Ended.Wait(DiagnosticHarness.Timeout));
            Assert.Equal(TestResult.Aborted, test.Result);
            // These are the calibration config's defaults set up in the constructor.
            harness.Controller.Verify(c => c.SetAutozeroParameters(40000, 900));
            // Exactly once: the abort prevents the second autozero.
            harness.Controller.Verify(c => c.DoCalibration(It.IsAny<IList<string>>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(),
                It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>()), Times.Once());
        }

        [Fact]
        public void CompleteTest_FailsAChannelWhoseOffsetOrDarkSignalIsOutOfLimits()
        {
            var test = harness.Compose<AutozeroTest.AutozeroTest>();
            test.InitializeTest(harness.Controller.Object, false);
            // Limits outside the utility: offsets within 2000 of 45500, dark signals within 50 of 1000.
            Calibrate(assay, "O2", new[] { 45600, 43600 }, new[] { 1010, 990 });
            // In pH, channel 0's dark is 60 above target, past 50, and channel 1's offset is 2100
            // above, past 2000, so both fail.
            Calibrate(assay, "pH", new[] { 45500, 47600 }, new[] { 1060, 1000 });

            // Called without a run, so only the limit checks on the assay's stored calibrations
            // are exercised.
            test.CompleteTest();

            Assert.Equal(TestResult.Failed, test.Result);
            Assert.Equal("Some channels failed the Autozero Test.", test.ResultDescription);
            Assert.Equal(new List<int> { 100, -1900 }, DiagnosticHarness.Field<Dictionary<string, List<int>>>(test, "_OffsetDelta")["O2"]);
            Assert.Equal(new List<int> { 60, 0 }, DiagnosticHarness.Field<Dictionary<string, List<int>>>(test, "_TargetDelta")["pH"]);
            var success = DiagnosticHarness.Field<Dictionary<string, List<bool>>>(test, "_Success");
            Assert.Equal(new List<bool> { true, true }, success["O2"]);
            Assert.Equal(new List<bool> { false, false }, success["pH"]);
        }
    }
}
