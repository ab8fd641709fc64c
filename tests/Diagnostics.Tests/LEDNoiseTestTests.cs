/*
 * Checks the LED noise diagnostic over O2 and pH, each with two rows of LEDs that are read one row
 * at a time. The acquisition mock records in litRow the row last switched for each analyte and
 * logs every switch. The low-gain mock uses litRow to return two wells' readings, one of which
 * swings only in O2 row 0. The tests check the per-row standard deviations, the order in which
 * rows are switched, and the restoring of gains and LED powers, also after an abort.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class LEDNoiseTestTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness();
        /// <summary>
        /// Last row switched on or off for each analyte; the ReadLowGains mock looks it up and
        /// throws KeyNotFoundException for an analyte not yet switched.
        /// </summary>
        readonly Dictionary<string, int> litRow = new Dictionary<string, int>();
        readonly List<string> acquisition = new List<string>();
        /// <summary>
        /// Advanced only on O2 row 0 reads, because &amp;&amp; stops before reads++ otherwise; the
        /// read that sees it at 1, the second such read, returns 1100.
        /// </summary>
        int reads;

        public LEDNoiseTestTests()
        {
            harness.Controller.Setup(c => c.SetAcqLEDStatus(It.IsAny<string>(), It.IsAny<int>(), It.IsAny<bool>()))
                .Callback<string, int, bool>((analyte, row, on) => { litRow[analyte] = row; acquisition.Add(analyte + row + (on ? " on" : " off")); });
            // The gain 7 and power 1234 found before the run are the values the restores are
            // checked against.
            harness.EO.Setup(e => e.GetReferenceGain(It.IsAny<BoardAddress>(), It.IsAny<int>())).Returns(7);
            harness.EO.Setup(e => e.GetLEDValue(It.IsAny<BoardAddress>(), It.IsAny<int>(), It.IsAny<int>())).Returns(1234);
            // Low gains of the two wells of the lit row: O2 A2 swings by 100 counts, the others hold still.
            harness.EO.Setup(e => e.ReadLowGains(It.IsAny<string>())).Returns<string>(analyte =>
                new List<long> { 1000, analyte == "O2" && litRow[analyte] == 0 && reads++ == 1 ? 1100 : 1000 });
        }

        LEDNoiseTest.LEDNoiseTest Compose()
        {
            var test = harness.Compose<LEDNoiseTest.LEDNoiseTest>();
            test.InitializeTest(harness.Instrument, false);
            // Three samples per row give the readings 1000, 1100 and 1000 for the swinging well.
            Assert.True(test.ModifyParameter("NumSamples", 3));
            DiagnosticHarness.SetParameter(test, "TimeInterval", 0, 0);
            DiagnosticHarness.SetParameter(test, "WaitTime", 0, 0);
            return test;
        }

        [Fact]
        public void Run_FailsTheLEDWhoseReadingsSpreadPastTheMaximumNoise()
        {
            var test = Compose();

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("AdvancedMeasurementTestU", harness.OrderId);
            Assert.Equal("Test Failed.", test.ResultDescription);
            // Readings 1000, 1100 and 1000: a standard deviation of 57.7 counts, past the 40 allowed outside the utility.
            var noise = DiagnosticHarness.Field<Dictionary<string, List<LEDNoiseData>>>(test, "_NoiseData");
            Assert.Equal(0, noise["O2"][0].StdDev[0]);
            // 100 / √3 is the sample standard deviation: mean 1033.3, squared deviations summing
            // to 6666.7, divided by n − 1 = 2 gives 3333.3, whose root is 57.7.
            Assert.Equal(100 / System.Math.Sqrt(3), noise["O2"][0].StdDev[1], 9);
            Assert.Equal(new List<double> { 0, 0 }, noise["O2"][1].StdDev);
            Assert.Equal(new List<double> { 0, 0 }, noise["pH"][0].StdDev);
            Assert.Equal(3, noise["pH"][1].Data.Count);
            // Rows are lit one at a time, each turned off before the next, with every O2 row
            // before any pH row.
            Assert.Equal(new[] { "O20 on", "O20 off", "O21 on", "O21 off", "pH0 on", "pH0 off", "pH1 on", "pH1 off" }, acquisition);
            // Each analyte's LEDs at its own power during the run, then the gains and powers found are put back.
            harness.EO.Verify(e => e.SetLEDValue(BoardAddress.BA_1, 1, 1, 2000));
            harness.EO.Verify(e => e.SetLEDValue(BoardAddress.BA_2, 1, 1, 5000));
            harness.EO.Verify(e => e.SetLEDValue(It.IsAny<BoardAddress>(), It.IsAny<int>(), It.IsAny<int>(), 1234), Times.Exactly(8));
            harness.EO.Verify(e => e.SetReferenceGain(It.IsAny<BoardAddress>(), It.IsAny<int>(), 7, true), Times.Exactly(4));
        }

        [Fact]
        public void AbortTest_DuringTheCaptureTurnsTheRowOffAndPutsTheSettingsBack()
        {
            LEDNoiseTest.LEDNoiseTest test = null;
            harness.EO.Setup(e => e.ReadLowGains("O2")).Returns(() => { test.AbortTest(); return new List<long> { 1000, 1000 }; });
            test = Compose();

            Assert.Equal(TestResult.Aborted, harness.Run(test));

            Assert.Equal("Test Aborted", test.ResultDescription);
            // The off switch and the gain restores are awaited for up to two seconds instead of
            // being checked as soon as Run returns.
            Assert.True(SpinWait.SpinUntil(() => acquisition.Count == 2, 2000));
            Assert.Equal(new[] { "O20 on", "O20 off" }, acquisition);
            Assert.True(SpinWait.SpinUntil(() => harness.EO.Invocations.Count(i => i.Method.Name == "SetReferenceGain") == 4, 2000));
            // The abort raised in the first read stops any further read.
            harness.EO.Verify(e => e.ReadLowGains(It.IsAny<string>()), Times.Once());
        }
    }
}
