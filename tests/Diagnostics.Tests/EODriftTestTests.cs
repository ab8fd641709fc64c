/*
 * Checks the EO drift test, which autozeroes through calibration, switches the LEDs off, samples
 * the high-gain PIN diode of every channel in bursts, averages them per sample and fits a drift
 * slope per channel against a limit. The shared Compose step stubs the calibration reply,
 * initializes the test and shrinks its sampling parameters so a run takes only a few seconds. The
 * facts then shape the diode readings or make one step fail, and they read private result fields
 * by name to check the fitted slopes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class EODriftTestTests
    {
        /// <summary>
        /// DoCalibration returning true means failure, as the calibrationFails fact shows, so the
        /// default false lets the run go on to the capture.
        /// </summary>
        static EODriftTest.EODriftTest Compose(DiagnosticHarness harness, bool calibrationFails = false)
        {
            var test = harness.Compose<EODriftTest.EODriftTest>();
            harness.Controller.Setup(c => c.DoCalibration(It.IsAny<IList<string>>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(),
                    It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>()))
                .Returns(calibrationFails);
            test.InitializeTest(harness.Controller.Object, false);
            // Four samples of three reads, one second apart (the instrument needs 30 s at least).
            DiagnosticHarness.SetParameter(test, "NumberOfSamples", 4, 1);
            DiagnosticHarness.SetParameter(test, "SampleSpacing", 0, 0);
            DiagnosticHarness.SetParameter(test, "NumSamplesPerBurst", 3, 1);
            return test;
        }

        [Fact]
        public void Run_FitsTheDriftOfEachChannelAndFailsTheChannelThatDriftsPastTheLimit()
        {
            var harness = new DiagnosticHarness();
            // The stopwatch starts at the first diode read, so the rising channel reads 10000 at
            // that moment. Over four samples one second apart it reaches about 10300.
            var clock = new Stopwatch();
            // O2 channel 1 rises 100 counts a second; the other channels hold still.
            harness.EO.Setup(e => e.GetHighGainPINDiodeData(It.IsAny<BoardAddress>(), It.IsAny<int>()))
                .Returns<BoardAddress, int>((board, channel) =>
                {
                    if (!clock.IsRunning) clock.Start();
                    return board == BoardAddress.BA_1 && channel == 0 ? 10000 + (long)Math.Round(100 * clock.Elapsed.TotalSeconds) : 10000;
                });
            var test = Compose(harness);

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("AdvancedMeasurementTestM", harness.OrderId);
            Assert.Equal("Test Failed.", test.ResultDescription);
            harness.Controller.Verify(c => c.DoCalibration(It.IsAny<IList<string>>(), true, false, false, false, false, false, false, false, false, false));
            var slopes = DiagnosticHarness.Field<Dictionary<string, List<double>>>(test, "_ResultData");
            // The fit uses real elapsed time, so the check is a range rather than an exact value.
            // A rise of 100 counts a second is expected to show as a slope near -100.
            Assert.InRange(slopes["O2"][0], -103, -97);
            Assert.Equal(0, slopes["O2"][1], 6);
            Assert.Equal(0, slopes["pH"][0], 6);
            // One averaged entry per sample, because NumberOfSamples is 4.
            Assert.Equal(4, DiagnosticHarness.Field<Dictionary<string, List<double[]>>>(test, "_AverageTestData")["pH"].Count);
        }

        [Fact]
        public void Run_AbortsWhenTheAutozeroDoesNotSucceed()
        {
            var harness = new DiagnosticHarness();
            var test = Compose(harness, calibrationFails: true);

            Assert.Equal(TestResult.Aborted, harness.Run(test));

            Assert.Equal("The calibration was not successful.", test.ResultDescription);
            harness.EO.Verify(e => e.GetHighGainPINDiodeData(It.IsAny<BoardAddress>(), It.IsAny<int>()), Times.Never());
        }

        [Fact]
        public void Run_AbortsWhenTheLEDsCannotBeSwitchedOff()
        {
            var harness = new DiagnosticHarness();
            harness.EO.Setup(e => e.AllLEDOff(It.IsAny<string>(), It.IsAny<bool>())).Throws(new InvalidOperationException("No reply"));
            var test = Compose(harness);

            Assert.Equal(TestResult.Aborted, harness.Run(test));

            Assert.Equal("Exception was thrown during LED-off or motor move", test.ResultDescription);
        }

        [Fact]
        public void AbortTest_DuringTheCaptureEndsTheRunAborted()
        {
            var harness = new DiagnosticHarness();
            // Declared first and assigned after Compose so that the mock's lambda can call
            // AbortTest on the composed test.
            EODriftTest.EODriftTest test = null;
            harness.EO.Setup(e => e.GetHighGainPINDiodeData(It.IsAny<BoardAddress>(), It.IsAny<int>()))
                .Returns(() => { test.AbortTest(); return 10000; });
            test = Compose(harness);

            Assert.Equal(TestResult.Aborted, harness.Run(test));

            Assert.Equal("Test Aborted", test.ResultDescription);
            // The abort raised by the first read stops the capture, so no second read is made.
            harness.EO.Verify(e => e.GetHighGainPINDiodeData(It.IsAny<BoardAddress>(), It.IsAny<int>()), Times.Once());
        }
    }
}
