/*
 * Checks the injection zero test, which removes any cartridge left in, reads a zero count from the
 * injection pressure sensor and passes when the count stays at or below a threshold. The facts run
 * it on the simulator, with a count just above the threshold, and with a cartridge that cannot be
 * removed.
 */
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class InjectionZeroTestTests
    {
        [Fact]
        public void Run_OnTheSimulatorPassesWithTheZeroCountOfThePressureSensor()
        {
            var harness = DiagnosticHarness.OnSimulator();
            var test = harness.Compose<InjectionZeroTest.InjectionZeroTest>();
            // Read from the simulator before the run, so the expected description uses the same
            // count.
            int zeroCount = (int)harness.Instrument.ControllerInjection.GetSpecialProperty("InjectionZeroTest");

            Assert.Equal(TestResult.Passed, harness.Run(test));

            Assert.Equal("OverallSystemTest4", harness.OrderId);
            // A passing run requires a count of 55 or less.
            Assert.InRange(zeroCount, int.MinValue, 55);
            Assert.Equal("Test Passed. The returned zero count = " + zeroCount, test.ResultDescription);
            Assert.False(harness.Instrument.ControllerMonitoring.Busy);
        }

        [Fact]
        public void Run_FailsAZeroCountAboveTheThreshold()
        {
            var harness = new DiagnosticHarness();
            var injection = new Mock<IControllerInjection>();
            // 56 is one above the largest count the passing fact allows.
            injection.Setup(i => i.GetSpecialProperty("InjectionZeroTest")).Returns(56);
            harness.Controller.SetupGet(c => c.ControllerInjection).Returns(injection.Object);
            var test = harness.Compose<InjectionZeroTest.InjectionZeroTest>();

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("Test Failed. The returned zero count = 56", test.ResultDescription);
            Assert.Equal(TestResult.Failed, harness.TestLog[0].Result);
        }

        [Fact]
        public void Run_AbortsWhenTheCartridgeLeftInCannotBeRemoved()
        {
            var harness = new DiagnosticHarness();
            var injection = new Mock<IControllerInjection>();
            harness.Controller.SetupGet(c => c.ControllerInjection).Returns(injection.Object);
            harness.Controller.SetupGet(c => c.CartridgeDetected).Returns(true);
            // The strip for manual cartridge removal returns true, which the test treats as an
            // unload error, and it stops before the count is read.
            harness.Controller.Setup(c => c.DoStripCartridge(false, true, true, It.IsAny<string>(), ClientAttentionRequest.ManualCartridgeRemoval, false, true, false)).Returns(true);
            var test = harness.Compose<InjectionZeroTest.InjectionZeroTest>();

            Assert.Equal(TestResult.Aborted, harness.Run(test));

            Assert.Equal("Error during Unload", test.ResultDescription);
            injection.Verify(i => i.GetSpecialProperty(It.IsAny<string>()), Times.Never());
        }
    }
}
