/*
 * Runs the tray temperature diagnostic on a mocked 96-well instrument whose tray is set to 37 C,
 * with the environment offset by 1 C and an ambient reading of 25 C. Each fact sets only the tray
 * reading and checks the recorded readings and the verdict. A tray within tolerance passes at the
 * first reading. A tray at 12 C is failed as a disconnected thermistor. A tray 0.5 C off its
 * target keeps the test waiting until the run is aborted from outside.
 */
using System.Collections.Generic;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class TrayTemperatureTestTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness();
        readonly ProgramHarness program;
        readonly TrayTemperatureTest.TrayTemperatureTest test;

        /// <summary>A tray set to 37 C with an environment 1 C above it.</summary>
        public TrayTemperatureTestTests()
        {
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.ELUX);
            harness.Temperature.SetupGet(t => t.TrayHeaterSetTemperature).Returns(37.0);
            harness.Temperature.Setup(t => t.GetSpecialProperty("EnvHeaterOffset")).Returns(1.0);
            harness.Temperature.Setup(t => t.GetSpecialProperty("CurrentAmbientTemperature")).Returns(25.0);
            // The environment reads 39.5, 1.5 C from the 38 C of the tray set point plus its
            // offset and within the 4.0 C environment tolerance.
            harness.Temperature.SetupGet(t => t.DirectEnvTemperature).Returns(39.5);
            program = new ProgramHarness(harness);
            test = program.Compose<TrayTemperatureTest.TrayTemperatureTest>();
        }

        [Fact]
        public void Run_PassesWhenTheTrayEnvironmentAndAmbientAreInRangeAtOnce()
        {
            harness.Temperature.SetupGet(t => t.DirectSampleTrayTemperature).Returns(37.3);

            Assert.Equal(TestResult.Passed, program.Run(test));

            Assert.Equal("The temperature test passed.", test.ResultDescription);
            // One reading of each kind is recorded because everything is in range at once, so the
            // test ends after a single pass.
            Assert.Equal(new List<double> { 37.3 }, DiagnosticHarness.Field<List<double>>(test, "_temperatureData"));
            Assert.Equal(new List<double> { 39.5 }, DiagnosticHarness.Field<List<double>>(test, "_temperatureData2"));
            Assert.Equal(new List<double> { 25.0 }, DiagnosticHarness.Field<List<double>>(test, "_temperatureData3"));
            Assert.Equal(new List<bool> { true }, DiagnosticHarness.Field<List<bool>>(test, "_inRangeList"));
            // A 96-well instrument checks its environment against its own tolerance parameter.
            Assert.Equal(4.0, (double)test.GetParameter("EnvironmentalTemperatureTolerance").Value);
            // This instrument has no manifold tolerance parameter.
            Assert.Null(test.GetParameter("ManifoldTemperatureTolerance"));
        }

        [Fact]
        public void Run_FailsATrayThatReadsAsADisconnectedThermistor()
        {
            harness.Temperature.SetupGet(t => t.DirectSampleTrayTemperature).Returns(12.0);

            Assert.Equal(TestResult.Failed, program.Run(test));

            Assert.Equal("Possible Thermistor disconnection.", test.ResultDescription);
            // A reading this far below the set point gets its own message and fails without
            // waiting.
            Assert.Equal(new List<bool> { false }, DiagnosticHarness.Field<List<bool>>(test, "_inRangeList"));
        }

        [Fact]
        public void Run_WaitsForATrayOutOfToleranceUntilAborted()
        {
            // 0.5 C off the target, over the 0.4 C tolerance: the test reads again a minute later.
            harness.Temperature.SetupGet(t => t.DirectSampleTrayTemperature).Returns(36.5);
            // The run is started in the background because it does not end by itself while the
            // tray is out of tolerance.
            program.Provider.StartMultipleTest(harness.Instrument, new List<ITestInterface> { test });
            Assert.True(harness.Waiting.Wait(DiagnosticHarness.Timeout));

            program.Provider.AbortMultipleTest();
            Assert.True(program.RunEnded.Wait(DiagnosticHarness.Timeout));

            Assert.Equal(TestResult.Aborted, test.Result);
            // Only the first reading is recorded before the abort.
            Assert.Equal(new List<bool> { false }, DiagnosticHarness.Field<List<bool>>(test, "_inRangeList"));
            // The abort is passed on to the controller.
            harness.Controller.Verify(c => c.AbortAction());
        }
    }
}
