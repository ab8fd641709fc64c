/*
 * Checks the high-gain rise time test. It autozeroes, then for each O2 channel of board 1 in turn
 * starts a rise-time capture, waits for the board and transfers the samples. It then scores each
 * channel's settling, rise time, overshoot and drift against limits. The fixture records the
 * channel of each StartRiseTimeTest call in started, so the data mock can return a different step
 * response depending on the channel started most recently. Compose stubs the calibration,
 * initializes the test and sets 210 samples one tick apart. The facts then vary the firmware
 * revision, the calibration reply or the board status, and read result fields by name.
 */
using System.Collections.Generic;
using System.Linq;
using HighGainRiseTimeTest;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class HighGainRiseTimeTestTests
    {
        /// <summary>
        /// Also the count that the board mocks report as left and transferred, so the capture and
        /// the transfer always agree.
        /// </summary>
        const int Samples = 210;
        readonly DiagnosticHarness harness;
        readonly List<int> started = new List<int>();

        /// <summary>The O2 board of a unit with the given number of channels, each giving its own step response.</summary>
        public HighGainRiseTimeTestTests()
        {
            harness = new DiagnosticHarness(96, 2, 2, 2, "O2");
            harness.Monitoring.SetupGet(m => m.XFECommunication).Returns(harness.Communication.Object);
            harness.Communication.Setup(c => c.GetEOFirmwareRevision(BoardAddress.EO1)).Returns(0.9);
            // Only starts on board 1 with 1 as the second argument are recorded, and each record
            // is the channel started.
            harness.EO.Setup(e => e.StartRiseTimeTest(BoardAddress.BA_1, 1, It.IsAny<int>())).Callback<BoardAddress, int, int>((b, t, channel) => started.Add(channel));
            // Three zero bytes as the default status. The busy fact replaces this reply.
            harness.EO.Setup(e => e.GetArgusBoardStatus(BoardAddress.BA_1)).Returns(new byte[3]);
            harness.EO.Setup(e => e.GetRiseTimeTestSamplesLeftToTransfer(BoardAddress.BA_1)).Returns(Samples);
            harness.EO.Setup(e => e.GetRiseTimeTestSamplesTransfered(BoardAddress.BA_1)).Returns(Samples);
        }

        /// <summary>A 1000-count ramp over the first ten samples up to 50000, then rising by the given counts a sample.</summary>
        static List<long> Step(int driftPerSample)
        {
            // Trace: sample 0 is 40000, sample 9 is 49000 and sample 10 is 50000. With a drift of
            // 10, sample 20 is 50100 and sample 209 is 51990.
            return Enumerable.Range(0, Samples).Select(s => s < 10 ? 40000L + 1000 * s : 50000L + driftPerSample * (s - 10)).ToList();
        }

        HighGainRiseTimeTestt Compose(bool calibrationFails = false)
        {
            // Only the call with the first flag set is stubbed, and true means the autozero
            // failed.
            harness.Controller.Setup(c => c.DoCalibration(It.IsAny<IList<string>>(), true, false, false, false, false, false, false, false, false, false))
                .Returns(calibrationFails);
            var test = harness.Compose<HighGainRiseTimeTestt>();
            test.InitializeTest(harness.Instrument, false);
            // 210 samples one tick (5 ms) apart: the analysis needs the first 200 and a few after.
            Assert.True(test.ModifyParameter("NumberOfSamples", Samples));
            Assert.True(test.ModifyParameter("NumTicksBetweenSamples", 1));
            return test;
        }

        [Fact]
        public void Run_FitsEachChannelsStepAndFailsTheChannelThatDrifts()
        {
            // Channel 0 gets a flat step, and channel 1 gets a step drifting 10 counts a sample.
            harness.EO.Setup(e => e.GetRiseTimeTestData(BoardAddress.BA_1, Samples)).Returns(() => Step(started.Last() == 0 ? 0 : 10));
            var test = Compose();

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("MeasurementSystemTestH", harness.OrderId);
            Assert.Equal("Test Failed.", test.ResultDescription);
            harness.EO.Verify(e => e.SetRiseTimeTestDelta(BoardAddress.BA_1, 20000));
            harness.EO.Verify(e => e.SetRiseTimeTestSampleSize(BoardAddress.BA_1, Samples));
            // Channels are expected to be started one at a time, 0 then 1.
            Assert.Equal(new List<int> { 0, 1 }, started);
            harness.EO.Verify(e => e.SynchronizeTimeEO(BoardAddress.Broadcast));
            // Channel 1 rises 10 counts every 5 ms: 2000 counts/s against a limit of 20; its line gives 71900 midway between 2 s and 20 s.
            var slopes = DiagnosticHarness.Field<Dictionary<string, List<double>>>(test, "_driftSlope")["O2"];
            Assert.Equal(0, slopes[0], 6);
            Assert.Equal(2000, slopes[1], 6);
            var medians = DiagnosticHarness.Field<Dictionary<string, List<double>>>(test, "_driftMedian")["O2"];
            Assert.Equal(50000, medians[0], 6);
            Assert.Equal(71900, medians[1], 6);
            Assert.Equal(new List<bool> { true, false }, DiagnosticHarness.Field<Dictionary<string, List<bool>>>(test, "_driftTestResults")["O2"]);
            Assert.Equal(new List<bool> { true, false }, DiagnosticHarness.Field<Dictionary<string, List<bool>>>(test, "_overallSettlingTestResults")["O2"]);
            // Channel 0 settles at sample 15 on its 9-sample average; its last sample under 49990 is the 10th: 0.05 s.
            Assert.Equal(50000, DiagnosticHarness.Field<Dictionary<string, List<double>>>(test, "_MovAvgValBaseOnZeroDerv")["O2"][0], 6);
            Assert.Equal(0.05, DiagnosticHarness.Field<Dictionary<string, List<double>>>(test, "_RiseTimeBasedOnMovAvg")["O2"][0], 9);
            // A flat step never rises above 50000 after the ramp, so no overshoot is expected.
            Assert.Equal(0, DiagnosticHarness.Field<Dictionary<string, List<double>>>(test, "_MeasuredOvershoot")["O2"][0], 6);
        }

        [Fact]
        public void Run_RefusesAnEOFirmwareOlderThanTheTest()
        {
            // 0.6 is below the 0.9 the fixture gives, and the run is expected to stop before any
            // autozero.
            harness.Communication.Setup(c => c.GetEOFirmwareRevision(BoardAddress.EO1)).Returns(0.6);
            var test = Compose();

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("The EO Firmware does not support this test", test.ResultDescription);
            harness.Controller.Verify(c => c.DoCalibration(It.IsAny<IList<string>>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(),
                It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<bool>()), Times.Never());
        }

        [Fact]
        public void Run_AbortsWhenTheAutozeroDoesNotSucceed()
        {
            var test = Compose(calibrationFails: true);

            Assert.Equal(TestResult.Aborted, harness.Run(test));

            Assert.Equal("The calibration was not successful.", test.ResultDescription);
            harness.EO.Verify(e => e.StartRiseTimeTest(It.IsAny<BoardAddress>(), It.IsAny<int>(), It.IsAny<int>()), Times.Never());
        }

        [Fact]
        public void Run_FailsWhenABoardStaysBusyAndGivesNoData()
        {
            // One channel per analyte leaves a single capture to wait on.
            harness.EO.SetupGet(e => e.NumChannelsPerAnalyte).Returns(1);
            harness.EO.Setup(e => e.GetArgusBoardStatus(BoardAddress.BA_1)).Returns(new byte[] { 0, 0, 1 });
            // The status now carries a set byte and BitStatus reports true, which together keep
            // the board reporting busy, so the test never asks for data.
            harness.Monitoring.Setup(m => m.BitStatus(0, 1)).Returns(true);
            var test = Compose();

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("Invalid number of data", test.ResultDescription);
            harness.EO.Verify(e => e.GetRiseTimeTestData(It.IsAny<BoardAddress>(), It.IsAny<int>()), Times.Never());
        }
    }
}
