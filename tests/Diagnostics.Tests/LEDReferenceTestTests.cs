/*
 * Checks the LED reference diagnostic on a 2 x 2 O2 board run through TestServiceRun. The
 * SetLEDStatus mock keeps the LED last turned on in lit, and the reference diode mock answers from
 * it, so every reading depends on which LED is lit when it is taken. The first test reads per-well
 * readings, per-column averages and pass flags from private fields. The second aborts from inside
 * a diode read.
 */
using System;
using System.Collections.Generic;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class LEDReferenceTestTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness(96, 2, 2, 2, "O2");
        readonly TestServiceRun service;
        readonly LEDReferenceTest.LEDReferenceTest test;
        /// <summary>
        /// Row and column of the LED last turned on; any off call clears it, whichever LED that
        /// call names.
        /// </summary>
        Tuple<int, int> lit;

        /// <summary>The O2 board of a 2 x 2 unit: 32768 counts with every LED off, 40000 under a lit LED but B2's, which gives 33000.</summary>
        public LEDReferenceTestTests()
        {
            service = new TestServiceRun(harness);
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.Falco);
            harness.EO.Setup(e => e.GetLEDValue(BoardAddress.BA_1, It.IsAny<int>(), It.IsAny<int>())).Returns(1234);
            harness.EO.Setup(e => e.SetLEDStatus(BoardAddress.BA_1, It.IsAny<int>(), It.IsAny<int>(), It.IsAny<bool>()))
                .Callback<BoardAddress, int, int, bool>((b, row, column, on) => lit = on ? Tuple.Create(row, column) : null);
            // Tuple.Equals compares by value, so only a lit row 1, column 1 gives 33000.
            harness.EO.Setup(e => e.GetReferencePINDiodeData(BoardAddress.BA_1, It.IsAny<int>()))
                .Returns(() => lit == null ? 32768L : lit.Equals(Tuple.Create(1, 1)) ? 33000L : 40000L);
            test = service.Compose<LEDReferenceTest.LEDReferenceTest>();
            test.InitializeTest(harness.Instrument, false);
            DiagnosticHarness.SetParameter(test, "WaitTime", 0, 0);
        }

        [Fact]
        public void Run_FailsTheWellWhoseReferenceBarelyRisesWithItsLED()
        {
            Assert.Equal(TestResult.Failed, service.Run(test));

            Assert.Equal("Some O2 wells have a ON reference outside the valid range. Some O2 wells have a reference delta outside the valid range. " +
                "Some O2 wells have a reference delta average outside the valid range. ", test.ResultDescription);
            // Wells A1, A2, B1, B2: B2 reads 33000 against at least 33500, a rise of 232 against at least 1000,
            // and half its column's average rise (3732) is 1866.
            Assert.Equal(new List<int> { 32768, 32768, 32768, 32768 }, DiagnosticHarness.Field<Dictionary<string, List<int>>>(test, "_OffReferences")["O2"]);
            Assert.Equal(new List<int> { 40000, 40000, 40000, 33000 }, DiagnosticHarness.Field<Dictionary<string, List<int>>>(test, "_ONReferences")["O2"]);
            // Per-column averages over the wells listed A1, A2, B1, B2: column 1 rises 7232 in
            // both wells, and column 2 averages (7232 + 232) / 2 = 3732.
            Assert.Equal(new List<int> { 7232, 3732 }, DiagnosticHarness.Field<Dictionary<string, List<int>>>(test, "_DeltaAverage")["O2"]);
            // Lit readings average the same way: (40000 + 33000) / 2 = 36500 for the second
            // column.
            Assert.Equal(new List<int> { 40000, 36500 }, DiagnosticHarness.Field<Dictionary<string, List<int>>>(test, "_OnAverage")["O2"]);
            Assert.Equal(new List<bool> { true, true, true, false }, DiagnosticHarness.Field<Dictionary<string, List<bool>>>(test, "_ONReferencesPass")["O2"]);
            Assert.Equal(new List<bool> { true, true, true, false }, DiagnosticHarness.Field<Dictionary<string, List<bool>>>(test, "_DeltaReferencesPass")["O2"]);
            Assert.Equal(new List<bool> { true, true, true, false }, DiagnosticHarness.Field<Dictionary<string, List<bool>>>(test, "_AverageReferencesPass")["O2"]);
            // Every well reads 32768 with its LED off, so no off check fails.
            Assert.Equal(new List<bool> { true, true, true, true }, DiagnosticHarness.Field<Dictionary<string, List<bool>>>(test, "_OffReferencesPass")["O2"]);
            // The O2 reference gain 8 on each channel, each LED at 2000 while lit, then back to its own power.
            harness.EO.Verify(e => e.SetReferenceGain(BoardAddress.BA_1, 0, 8, false));
            harness.EO.Verify(e => e.SetReferenceGain(BoardAddress.BA_1, 1, 8, false));
            // Each of the four LEDs is set to 2000 once and restored to 1234 once.
            harness.EO.Verify(e => e.SetLEDValue(BoardAddress.BA_1, It.IsAny<int>(), It.IsAny<int>(), 2000), Times.Exactly(4));
            harness.EO.Verify(e => e.SetLEDValue(BoardAddress.BA_1, It.IsAny<int>(), It.IsAny<int>(), 1234), Times.Exactly(4));
            // Every LED is off when the run ends.
            Assert.Null(lit);
        }

        [Fact]
        public void AbortTest_StopsAfterTheWellBeingReadWithItsLEDOff()
        {
            // Replaces the diode mock: the first read taken with an LED lit aborts the test, and
            // every read returns the off value.
            harness.EO.Setup(e => e.GetReferencePINDiodeData(BoardAddress.BA_1, It.IsAny<int>()))
                .Returns(() => { if (lit != null) test.AbortTest(); return 32768L; });

            Assert.Equal(TestResult.Aborted, service.Run(test));

            Assert.Equal("Test Aborted", test.ResultDescription);
            // Only two diode reads happen in all, so no well is read after AbortTest is called.
            harness.EO.Verify(e => e.GetReferencePINDiodeData(BoardAddress.BA_1, It.IsAny<int>()), Times.Exactly(2));
            // The LED being read gets its own power back after the abort and is left off.
            harness.EO.Verify(e => e.SetLEDValue(BoardAddress.BA_1, 0, 0, 1234));
            Assert.Null(lit);
        }
    }
}
