/*
 * Checks the holding pressure test. It closes the valves, runs the compressor up to a target
 * pressure, stops it and samples the line pressure for a wait time. It fails when the loss is
 * above the allowed amount, then vents and puts the instrument's injection pressure back. The
 * injection mock logs each valve, compressor and pressure-wait step into steps, so the facts can
 * check the order of operations as well as the verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class HoldingPressureTestTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness();
        readonly Mock<IControllerInjection> injection = new Mock<IControllerInjection>();
        readonly List<string> steps = new List<string>();

        public HoldingPressureTestTests()
        {
            harness.Controller.SetupGet(c => c.ControllerInjection).Returns(injection.Object);
            // Starts at 3.0 so the facts can see it put back after the test sets its own target.
            injection.SetupProperty(i => i.InjectionPressure, 3.0);
            injection.SetupSet(i => i.CompressorStatus = It.IsAny<bool>()).Callback<bool>(on => steps.Add("compressor " + on));
            injection.Setup(i => i.SetValveStatus(-1, It.IsAny<bool>())).Callback<int, bool>((v, open) => steps.Add("valves " + open));
            // Logs the target in force at the moment of the wait. "pressure at 6" shows that the
            // test raised it from 3 before waiting.
            injection.Setup(i => i.WaitForInjectionPressure()).Callback(() => steps.Add("pressure at " + injection.Object.InjectionPressure)).Returns(true);
        }

        HoldingPressureTest.HoldingPressureTest Compose()
        {
            var test = harness.Compose<HoldingPressureTest.HoldingPressureTest>();
            test.InitializeTest(harness.Instrument, false);
            Assert.True(test.ModifyParameter("WaitTime", 500));
            return test;
        }

        [Fact]
        public void Run_FailsWhenTheClosedLinesLoseMorePressureThanAllowed()
        {
            // 6 PSI when the compressor stops, 5.2 PSI from then on: a loss of 0.8 against 0.5 allowed.
            int reads = 0;
            // Only the first read gives 6.0. The stored readings hold just the later 5.2 values,
            // so that first read is kept apart, and 6.0 minus 5.2 gives the 0.8 loss.
            injection.SetupGet(i => i.Pressure).Returns(() => reads++ == 0 ? 6.0 : 5.2);
            var test = Compose();

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("OverallSystemTest3", harness.OrderId);
            Assert.Equal("Holding Pressure Test (6 PSI)", test.TestName);
            Assert.Equal("The test failed. The pressure loss was " + Math.Round(0.8, 2), test.ResultDescription);
            // Reads the stored loss by field name, with a tolerance for floating-point rounding.
            Assert.Equal(0.8, DiagnosticHarness.Field<double>(test, "<_pressureLoss>k__BackingField"), 9);
            List<double> readings = DiagnosticHarness.Field<List<double>>(test, "_pressureData");
            Assert.True(readings.Count >= 3 && readings.All(p => p == 5.2));
            // Lines closed, pressurized to the target, held, then opened to vent and closed again; the setting is put back.
            Assert.Equal(new[] { "valves False", "compressor True", "pressure at 6", "compressor False", "valves True", "valves False" }, steps);
            Assert.Equal(3.0, injection.Object.InjectionPressure);
        }

        [Fact]
        public void Run_FailsWhenTheTargetPressureIsNotReached()
        {
            injection.Setup(i => i.WaitForInjectionPressure()).Throws(new TimeoutException("no pressure"));
            var test = Compose();

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("Target pressure not reached - no pressure", test.ResultDescription);
            // After the verdict, the setting is put back and the compressor stopped.
            Assert.True(SpinWait.SpinUntil(() => steps.Count == 3, 2000));
            Assert.Equal(new[] { "valves False", "compressor True", "compressor False" }, steps);
            Assert.Equal(3.0, injection.Object.InjectionPressure);
            // The failed wait stops the run before any pressure is read.
            injection.VerifyGet(i => i.Pressure, Times.Never());
        }
    }
}
