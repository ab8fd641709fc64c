/*
 * Drives the probe-cleaning routine of a mocked 96-well instrument through the operator's plate
 * checks, the mixing and the final eject. The constructor composes and initializes the test once
 * per fact. The first fact zeroes the three waits and lets the barcode reader read, in turn, no
 * barcode, the wrong cleaning plate and the right one, so the plate is loaded three times before
 * cleaning goes ahead. The second fact starts the test on a background run, aborts it while the
 * plate is on the tray and checks how the plate is removed.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class ProbesCleanerTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness();
        readonly ProgramHarness program;
        readonly ProbesCleaner.ProbesCleaner test;

        public ProbesCleanerTests()
        {
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.XF200_Instrument);
            program = new ProgramHarness(harness);
            test = program.Compose<ProbesCleaner.ProbesCleaner>();
            test.InitializeTest(harness.Instrument, false);
        }

        [Fact]
        public void Run_CleansOnceTheOperatorHasPutTheCleaningPlateOfThe96WellInstrument()
        {
            // No wait of whole minutes: the three waits last one check each.
            DiagnosticHarness.SetParameter(test, "InitialWaitTime", 0, 0);
            DiagnosticHarness.SetParameter(test, "MixTime", 0, 0);
            DiagnosticHarness.SetParameter(test, "FinalWaitTime", 0, 0);
            // The barcode reads nothing, then an XF24 cleaning plate, then the XF96 one.
            var plates = new Queue<string>(new[] { "", "G", "E" });
            harness.Barcode.Setup(b => b.GetPlateType(It.IsAny<string>())).Returns(() => plates.Dequeue());

            Assert.Equal(TestResult.Passed, program.Run(test));

            Assert.Equal("Cleaning completed", test.ResultDescription);
            // The queue is empty, so the barcode was read exactly three times; a fourth read would
            // have thrown.
            Assert.Empty(plates);
            harness.Controller.Verify(c => c.DoLoadPlate(false, "Please put the cleaning plate on the tray. Press OK to Continue.", ClientAttentionRequest.ConUnloadTray2, false), Times.Exactly(3));
            harness.Controller.Verify(c => c.WaitForUserAction("No plate barcode decoded.", false, ClientAttentionRequest.ConCleanProbeInstruction, "", true));
            harness.Controller.Verify(c => c.WaitForUserAction("This is not a cleaning plate.", false, ClientAttentionRequest.ConCleanProbeInstruction2, "", true));
            // Agitation starts once, only after the accepted plate.
            harness.Motor.VerifySet(m => m.AgitateStatus = true, Times.Once());
            harness.Controller.Verify(c => c.DoEjectPlate(false, "Please remove the cleaning plate from the tray.", ClientAttentionRequest.ConCleanProbeInstruction3));
        }

        [Fact]
        public void AbortMultipleTest_InTheWaitHasTheOperatorRemoveTheCleaningPlate()
        {
            // The plate is accepted at once, and the waits keep their initialized values, so the
            // run stays in a wait while the abort is sent.
            harness.Barcode.Setup(b => b.GetPlateType(It.IsAny<string>())).Returns("E");
            program.Provider.StartMultipleTest(harness.Instrument, new List<ITestInterface> { test });
            // The abort is sent only once the harness reports that the run is waiting.
            Assert.True(harness.Waiting.Wait(DiagnosticHarness.Timeout));

            program.Provider.AbortMultipleTest();
            Assert.True(program.RunEnded.Wait(DiagnosticHarness.Timeout));

            Assert.Equal(TestResult.Aborted, test.Result);
            // After the abort the tray moves to unload, the operator is asked to remove the plate,
            // and the tray moves to eject.
            harness.Motor.VerifySet(m => m.XMotorPosition = MotorPosition.Unload);
            harness.Controller.Verify(c => c.WaitForUserAction("Please remove the cleaning plate from the tray.", false, ClientAttentionRequest.ConCleanProbeInstruction3, "", true));
            harness.Motor.VerifySet(m => m.XMotorPosition = MotorPosition.Eject);
            harness.Motor.VerifySet(m => m.AgitateStatus = true, Times.Never());
            // The normal eject path is not taken on an abort, and mixing never started.
            harness.Controller.Verify(c => c.DoEjectPlate(It.IsAny<bool>(), It.IsAny<string>(), It.IsAny<ClientAttentionRequest>()), Times.Never());
        }
    }
}
