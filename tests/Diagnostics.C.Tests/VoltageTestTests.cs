/*
 * Checks the voltage diagnostic against a mocked monitoring service in two ways. One run lets
 * stubbed readings, limits and status flags decide its result. The other shows the instrument
 * descriptor and the utility flag deciding whether the provider offers the test at all. Each test
 * sets the descriptor before composing, and the assertions read private fields by name, so
 * renaming _voltages, _VoltageErrorChannel or _hasUnderVoltageErrors breaks them.
 */
using System.Linq;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class VoltageTestTests
    {
        [Fact]
        public void Run_FailsTheBoardWhenAChannelLeavesItsLimitsOrAnOverloadIsSet()
        {
            var harness = new DiagnosticHarness();
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.XFe96);
            var program = new ProgramHarness(harness);
            var test = program.Compose<VoltageTest.VoltageTest>();
            harness.Monitoring.Setup(m => m.CheckUnderVoltageStatus()).Returns(new bool[6]);
            // Index 1 is set, so the overload message is expected; the six false entries above
            // leave _hasUnderVoltageErrors false.
            harness.Monitoring.Setup(m => m.CheckOverloadVoltageStatus()).Returns(new[] { false, true, false });
            // Channel i reads 100 * i within 100 * i +- 50; channel 5 has 600 to 700, channel 7 has no limits (0 and 0).
            harness.Monitoring.Setup(m => m.GetVoltage(It.IsAny<int>())).Returns<int>(i => 100.0 * i);
            // Channel 5 reads 500, below its 600 floor, and is the only expected error; channel 7
            // reads 700 against limits of 0 and 0 and still passes, so limits that are both zero
            // mean no check for that channel.
            harness.Monitoring.Setup(m => m.GetVoltageMinimum(It.IsAny<int>())).Returns<int>(i => i == 5 ? 600 : i == 7 ? 0 : 100.0 * i - 50);
            harness.Monitoring.Setup(m => m.GetVoltageMaximum(It.IsAny<int>())).Returns<int>(i => i == 5 ? 700 : i == 7 ? 0 : 100.0 * i + 50);

            Assert.Equal(TestResult.Failed, program.Run(test));

            // Compared exactly: the overload message comes first, joined to the voltage message by
            // "\n\r".
            Assert.Equal("Board has overloadvoltage errors.\n\rBoard has volatge errors.", test.ResultDescription);
            Assert.Equal(Enumerable.Range(0, 16).Select(i => 100.0 * i), DiagnosticHarness.Field<double[]>(test, "_voltages"));
            Assert.Equal(Enumerable.Range(0, 16).Select(i => i == 5), DiagnosticHarness.Field<bool[]>(test, "_VoltageErrorChannel"));
            Assert.False(DiagnosticHarness.Field<bool>(test, "_hasUnderVoltageErrors"));
            Assert.Equal(TestResult.Failed, harness.TestLog.Single().Result);
            // One reading per channel, for channels 0 to 15.
            harness.Monitoring.Verify(m => m.GetVoltage(It.IsAny<int>()), Times.Exactly(16));
            Assert.False(harness.Monitoring.Object.Busy);
        }

        [Fact]
        public void GetAvailableTests_ListsTheTestOnlyForItsInstrumentsAndKeepsTheXFpOutOfTheUtility()
        {
            var harness = new DiagnosticHarness();
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.XFp);
            var program = new ProgramHarness(harness);
            var test = program.Compose<VoltageTest.VoltageTest>();

            // With RunFromUtility set, the XFp is offered no voltage test, even when showAllTests
            // asks for every test.
            program.Provider.RunFromUtility = true;
            Assert.Empty(program.Provider.GetAvailableTests(harness.Instrument, showAllTests: true));
            program.Provider.RunFromUtility = false;
            Assert.Same(test, program.Provider.GetAvailableTests(harness.Instrument, showAllTests: true).Single());
            // Not released: the plain list leaves it out.
            Assert.Empty(program.Provider.GetAvailableTests(harness.Instrument));

            // The descriptor changes after composing, so the provider must read it on each call;
            // this instrument gets nothing even with showAllTests.
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.INST_24_2_4);
            Assert.Empty(program.Provider.GetAvailableTests(harness.Instrument, showAllTests: true));
        }
    }
}
