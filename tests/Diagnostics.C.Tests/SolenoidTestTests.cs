/*
 * Runs the solenoid diagnostic on a mocked injection system and checks how long each port takes to
 * let the line pressure fall. The constructor's mock maps port indexes 0 to 3 to valves 1 to 4,
 * raises the pressure to 3 psi whenever the test waits for the compressor, and keeps
 * InjectionPressure as a real property starting at 5. Valves decides what opening each valve does
 * to the shared pressure field and records the valves opened. The facts cover all ports passing,
 * one blocked port failing and the compressor never reaching its target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class SolenoidTestTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness();
        readonly Mock<IControllerInjection> injection = new Mock<IControllerInjection>();
        readonly ProgramHarness program;
        readonly SolenoidTest.SolenoidTest test;
        /// <summary>
        /// The valves opened, in order, as recorded by the Valves mock.
        /// </summary>
        readonly List<int> opened = new List<int>();
        /// <summary>
        /// The line pressure the mock reports; it is written by the compressor and valve callbacks
        /// and read through Pressure.
        /// </summary>
        double pressure;

        /// <summary>
        /// The injection system: the compressor brings the line to 3 psi, an opened valve lets it
        /// fall to 0.1 psi except the blocked one, and opening all valves empties it.
        /// </summary>
        public SolenoidTestTests()
        {
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.EyeToElbowV2BiPlex);
            harness.Controller.SetupGet(c => c.Descriptor).Returns(InstrumentDescriptor.EyeToElbowV2Single);
            harness.Controller.SetupGet(c => c.ControllerInjection).Returns(injection.Object);
            // SetupProperty stores what the test writes, so the test can read back the value
            // restored after the run.
            injection.SetupProperty(i => i.InjectionPressure, 5.0);
            injection.Setup(i => i.MapPort(It.IsAny<int>())).Returns<int>(port => port + 1);
            injection.Setup(i => i.WaitForInjectionPressure()).Callback(() => pressure = 3.0).Returns(true);
            injection.SetupGet(i => i.Pressure).Returns(() => pressure);
            program = new ProgramHarness(harness);
            test = program.Compose<SolenoidTest.SolenoidTest>();
        }

        /// <summary>
        /// Only open calls (true) are set up; calls that close a valve match no setup and change
        /// nothing.
        /// </summary>
        void Valves(int blocked)
        {
            injection.Setup(i => i.SetValveStatus(It.IsAny<int>(), true)).Callback<int, bool>((valve, open) =>
            {
                // Valve -1 stands for all valves at once and empties the line.
                if (valve == -1)
                    pressure = 0;
                else
                {
                    opened.Add(valve);
                    if (valve != blocked)
                        pressure = 0.1;
                }
            });
        }

        [Fact]
        public void Run_PassesWhenEachPortLetsThePressureDropInTime()
        {
            // Valves are numbered 1 to 4, so a blocked value of 0 blocks none of them.
            Valves(blocked: 0);

            Assert.Equal(TestResult.Passed, program.Run(test));

            Assert.Equal("All 4 ports passed the test", test.ResultDescription);
            Assert.Equal(new[] { 1, 2, 3, 4 }, opened);
            // The compressor brings the line back to 3 psi before each port, once for each of the
            // four ports.
            Assert.Equal(new List<double> { 3, 3, 3, 3 }, DiagnosticHarness.Field<List<double>>(test, "_startPressure"));
            Assert.Equal(new List<double> { 0.1, 0.1, 0.1, 0.1 }, DiagnosticHarness.Field<List<double>>(test, "_finalPressure"));
            // On a V2 instrument the pressure must fall within 600 ms.
            Assert.Equal(600, (int)test.GetParameter("PressureDropTime").Value);
            Assert.All(DiagnosticHarness.Field<List<TimeSpan>>(test, "_timeToLowPressure"), t => Assert.True(t.TotalMilliseconds < 600));
            // The test lowers the target to 3 psi during the run and restores the earlier 5 psi
            // afterwards.
            injection.VerifySet(i => i.InjectionPressure = 3.0);
            Assert.Equal(5.0, injection.Object.InjectionPressure);
            injection.VerifySet(i => i.CompressorStatus = true, Times.Exactly(4));
            Assert.True(test.AvailableInUtility);
        }

        [Fact]
        public void Run_FailsAPortThatHoldsThePressurePastTheDropTime()
        {
            // Valve 2 is port index 1, which the result names Port B; its pressure stays at 3.
            Valves(blocked: 2);

            Assert.Equal(TestResult.Failed, program.Run(test));

            Assert.Equal("Port B Failed", test.ResultDescription);
            Assert.Equal(3.0, DiagnosticHarness.Field<List<double>>(test, "_finalPressure")[1]);
            Assert.True(DiagnosticHarness.Field<List<TimeSpan>>(test, "_timeToLowPressure")[1].TotalMilliseconds >= 600);
            Assert.Equal(5.0, injection.Object.InjectionPressure);
        }

        [Fact]
        public void Run_FailsWhenTheCompressorCannotReachTheTargetPressure()
        {
            Valves(blocked: 0);
            // The target is never reached, so no single valve is opened; all valves are opened at
            // once, the compressor is switched off and the injection pressure is put back.
            injection.Setup(i => i.WaitForInjectionPressure()).Throws(new TimeoutException());

            Assert.Equal(TestResult.Failed, program.Run(test));

            Assert.Equal("Target pressure not reached", test.ResultDescription);
            Assert.Empty(opened);
            injection.Verify(i => i.SetValveStatus(-1, true));
            injection.VerifySet(i => i.CompressorStatus = false);
            Assert.Equal(5.0, injection.Object.InjectionPressure);
        }
    }
}
