/*
 * Checks the LED drift diagnostic against one row of eight O2 LEDs whose low-gain readings change
 * linearly with real elapsed time. Harness builds the mocks, and Compose shortens the run through
 * its parameters. Each test runs the diagnostic and inspects the fitted slopes read from a private
 * field, the result, and the calls that put LED powers and reference gains back. Time comes from a
 * Stopwatch, so slopes are checked within a range rather than exactly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class LEDDriftTestTests
    {
        /// <summary>One row of eight O2 LEDs; column 2 dims and column 5 brightens by the given rate (bits a second).</summary>
        static DiagnosticHarness Harness(double dimming, double brightening)
        {
            var harness = new DiagnosticHarness(8, 1, 8, 8, "O2");
            var clock = new Stopwatch();
            // Channel c reports gain 10 + c, so the restores can be checked by value: channel 7
            // gets 17 and channel 0 gets 10.
            harness.EO.Setup(e => e.GetReferenceGain(BoardAddress.BA_1, It.IsAny<int>())).Returns<BoardAddress, int>((b, c) => 10 + c);
            harness.EO.Setup(e => e.GetLEDValue(BoardAddress.BA_1, 0, It.IsAny<int>())).Returns(3000L);
            harness.EO.Setup(e => e.ReadLowGains("O2")).Returns(() =>
            {
                // The clock starts at the first read, so that read is at t = 0 and returns 50000
                // in every column.
                if (!clock.IsRunning) clock.Start();
                double t = clock.Elapsed.TotalSeconds;
                var values = Enumerable.Repeat(50000L, 8).ToList();
                // Rounded to whole counts: a dimming rate of 100 at t = 1.0 s gives 49900.
                values[2] -= (long)Math.Round(dimming * t);
                values[5] += (long)Math.Round(brightening * t);
                return values;
            });
            return harness;
        }

        static LEDDriftTest.LEDDriftTest Compose(DiagnosticHarness harness)
        {
            var test = harness.Compose<LEDDriftTest.LEDDriftTest>();
            test.InitializeTest(harness.Controller.Object, false);
            // Four bursts of two reads, one second apart, without the LED warm-up dwell.
            DiagnosticHarness.SetParameter(test, "NumberOfSamples", 4, 1);
            DiagnosticHarness.SetParameter(test, "SampleSpacing", 0, 0);
            DiagnosticHarness.SetParameter(test, "NumSamplesPerBurst", 2, 1);
            DiagnosticHarness.SetParameter(test, "WaitTime", 0, 0);
            return test;
        }

        [Fact]
        public void Run_FitsEachLEDAndFailsTheOneThatDims()
        {
            var harness = Harness(100, 100);
            var test = Compose(harness);

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("AdvancedMeasurementTestT", harness.OrderId);
            Assert.Equal("Test Failed.", test.ResultDescription);
            List<double> slopes = DiagnosticHarness.Field<Dictionary<string, List<LEDDriftTest.RowData>>>(test, "_RowDatas")["O2"][0].Slope;
            // A dimming LED fits a positive slope here and a brightening one a negative slope; the
            // band of 3 either side absorbs jitter in the real delays between bursts.
            Assert.InRange(slopes[2], 97, 103);
            Assert.InRange(slopes[5], -103, -97);
            Assert.Equal(0, slopes[0], 6);
            harness.EO.Verify(e => e.SetLEDValue(BoardAddress.BA_1, 0, 3, 2000));
            harness.Controller.Verify(c => c.SetAcqLEDStatus("O2", 0, false));
            // The LED powers and gains found before the test are put back.
            harness.EO.Verify(e => e.SetLEDValue(BoardAddress.BA_1, 0, 3, 3000));
            harness.EO.Verify(e => e.SetReferenceGain(BoardAddress.BA_1, 7, 17, false));
        }

        [Fact]
        public void Run_FailsAnLEDThatBrightensFast()
        {
            // Only column 5 changes here, so brightening alone is enough to fail the run.
            var harness = Harness(0, 100);
            var test = Compose(harness);

            Assert.Equal(TestResult.Failed, harness.Run(test));
            Assert.Equal("Test Failed.", test.ResultDescription);
        }

        [Fact]
        public void AbortTest_DuringTheCaptureEndsAbortedWithTheSettingsPutBack()
        {
            var harness = Harness(0, 0);
            LEDDriftTest.LEDDriftTest test = null;
            // This later setup replaces the one made in Harness for the same call. The closure
            // reads test only when a read happens, by which time Compose has assigned it, so the
            // first read aborts in the middle of the capture.
            harness.EO.Setup(e => e.ReadLowGains("O2")).Returns(() => { test.AbortTest(); return Enumerable.Repeat(50000L, 8).ToList(); });
            test = Compose(harness);

            Assert.Equal(TestResult.Aborted, harness.Run(test));

            harness.Controller.Verify(c => c.SetAcqLEDStatus("O2", 0, false));
            // Even after an abort, the gain and power read before the run are written back.
            harness.EO.Verify(e => e.SetReferenceGain(BoardAddress.BA_1, 0, 10, false));
            harness.EO.Verify(e => e.SetLEDValue(BoardAddress.BA_1, 0, 0, 3000));
        }
    }
}
