/*
 * Runs the noise diagnostic on a mocked 96-well instrument with two O2 channels and checks the
 * standard deviation of each channel's high-gain and reference readings. The constructor
 * initializes the test and then cuts its sampling to three readings a millisecond apart. Readings
 * makes each mocked diode return the next value given for its channel, one per sample. The passing
 * test traces the resulting deviations and the calibration call. The failing test shows a flat
 * channel failing, then aborts a second run partway through its sampling.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class NoiseTestTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness(96, 2, 2, 2, "O2");
        readonly ProgramHarness program;
        readonly NoiseTest.NoiseTest test;

        public NoiseTestTests()
        {
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.ThermorackF);
            var instrument = new Mock<IInstrumentType>();
            instrument.Setup(i => i.CreateAssay()).Returns(new XfeAssay());
            harness.Controller.SetupGet(c => c.InstrumentType).Returns(instrument.Object);
            program = new ProgramHarness(harness);
            test = program.Compose<NoiseTest.NoiseTest>();
            // The sampling parameters are changed only after InitializeTest has run.
            test.InitializeTest(harness.Instrument, false);
            // Three samples a millisecond apart in place of the hundred at 40 ms of a real run.
            DiagnosticHarness.SetParameter(test, "NumSamples", 3, 1);
            DiagnosticHarness.SetParameter(test, "TimeInterval", 1, 1);
        }

        /// <summary>Each channel's readings, in the order the test takes its samples.</summary>
        void Readings(Dictionary<int, long[]> highGain, Dictionary<int, long[]> reference)
        {
            // Each channel keeps its own read position, so the two channels step through their
            // arrays independently; a fourth read would run past the array and throw.
            var next = new Dictionary<int, int> { { 0, 0 }, { 1, 0 } };
            var nextRef = new Dictionary<int, int> { { 0, 0 }, { 1, 0 } };
            harness.EO.Setup(e => e.GetHighGainPINDiodeData(BoardAddress.BA_1, It.IsAny<int>())).Returns<BoardAddress, int>((b, ch) => highGain[ch][next[ch]++]);
            harness.EO.Setup(e => e.GetReferencePINDiodeData(BoardAddress.BA_1, It.IsAny<int>())).Returns<BoardAddress, int>((b, ch) => reference[ch][nextRef[ch]++]);
        }

        [Fact]
        public void Run_PassesWhenEachChannelsNoiseIsWithinItsLimits()
        {
            Readings(new Dictionary<int, long[]> { { 0, new long[] { 10, 12, 14 } }, { 1, new long[] { 20, 21, 22 } } },
                     new Dictionary<int, long[]> { { 0, new long[] { 5, 5, 5 } }, { 1, new long[] { 5, 6, 7 } } });

            Assert.Equal(TestResult.Passed, program.Run(test));

            // Channel 0 reads 10, 12, 14 around a mean of 12, a sample standard deviation of
            // sqrt(8 / 2) = 2; channel 1 reads 20, 21, 22, giving 1.
            Assert.Equal(new List<double> { 2, 1 }, DiagnosticHarness.Field<Dictionary<string, List<double>>>(test, "_StdDev")["O2"]);
            // The reference readings of channel 0 are flat at 5 and give 0, and those of channel 1
            // (5, 6, 7) give 1.
            Assert.Equal(new List<double> { 0, 1 }, DiagnosticHarness.Field<Dictionary<string, List<double>>>(test, "_StdDevRef")["O2"]);
            // Index 1 of the stored data is the second sample, listed channel by channel: 12 for
            // channel 0 and 21 for channel 1.
            Assert.Equal(new List<int> { 12, 21 }, DiagnosticHarness.Field<Dictionary<string, List<List<int>>>>(test, "_testData")["O2"][1]);
            harness.EO.Verify(e => e.AllLEDOff(string.Empty, false));
            // The calibration reads the controller's current assay: the test sets the instrument's new assay first.
            Assert.IsType<XfeAssay>(harness.Controller.Object.CurrentAssay);
            // Calibration is asked for O2 alone, with the flags as shown.
            harness.Controller.Verify(c => c.DoCalibration(It.Is<IList<string>>(a => a.Count == 1 && a[0] == "O2"), true, true, false, false, false, false, true, true, false, false));
            Assert.False(test.AvailableInUtility);
        }

        [Fact]
        public void Run_FailsAChannelWhoseNoiseIsBelowTheMinimumAndStopsOnAnAbort()
        {
            // Channel 1 reads flat, a noise of 0 under the limit of 0.5 counts.
            Readings(new Dictionary<int, long[]> { { 0, new long[] { 10, 12, 14 } }, { 1, new long[] { 20, 20, 20 } } },
                     new Dictionary<int, long[]> { { 0, new long[] { 5, 5, 5 } }, { 1, new long[] { 5, 5, 5 } } });

            Assert.Equal(TestResult.Failed, program.Run(test));
            Assert.Equal(new List<double> { 2, 0 }, DiagnosticHarness.Field<Dictionary<string, List<double>>>(test, "_StdDev")["O2"]);

            // A second run aborted at its second sample ends without a verdict on the data.
            program.RunEnded.Reset();
            int samples = 0;
            // With a constant reference and a counter on the high-gain reads, the abort lands on
            // the second sample.
            harness.EO.Setup(e => e.GetReferencePINDiodeData(BoardAddress.BA_1, It.IsAny<int>())).Returns(5);
            harness.EO.Setup(e => e.GetHighGainPINDiodeData(BoardAddress.BA_1, It.IsAny<int>())).Returns(() =>
            {
                if (++samples == 2)
                    test.AbortTest();
                return 10;
            });
            Assert.Equal(TestResult.Aborted, program.Run(test));
            Assert.Equal("Test Aborted", test.ResultDescription);
            // The run stops as soon as it is aborted, so no third read takes place.
            Assert.Equal(2, samples);
            // The second run leaves the deviations empty, so the results of the first run are not
            // carried into it.
            Assert.Empty(DiagnosticHarness.Field<Dictionary<string, List<double>>>(test, "_StdDev"));
        }
    }
}
