/*
 * Checks the communication test, which reads the main board revision, each EO board revision in
 * turn and the barcode connection, then gives one pass, fail or abort with a description joined
 * from the per-board results. Each fact builds a mocked harness through the shared helper, changes
 * one reply, runs the test through the harness and checks the result, the description and which
 * board reads were or were not made. One fact runs on the simulator instead and builds its
 * expected text from the simulator's own replies.
 */
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using Moq;
using Test.CommTest;
using Xunit;

namespace Diagnostics.Tests
{
    public class CommTestTests
    {
        /// <summary>
        /// Gives every board a non-zero revision so a default run gets an answer from each. A fact
        /// then overrides just the reply it needs, because a later Moq setup for the same call
        /// wins.
        /// </summary>
        static DiagnosticHarness Harness(int wells)
        {
            var harness = new DiagnosticHarness(wells);
            harness.EO.SetupGet(e => e.NumEOBoards).Returns(2);
            harness.Communication.SetupGet(c => c.FirmwareRevision).Returns(3.2);
            harness.Communication.Setup(c => c.GetEOFirmwareRevision(BoardAddress.BA_1)).Returns(1.5);
            harness.Communication.Setup(c => c.GetEOFirmwareRevision(BoardAddress.BA_2)).Returns(1.6);
            harness.Barcode.Setup(b => b.CheckConnection()).Returns(true);
            return harness;
        }

        [Fact]
        public void Run_ReadsEveryBoardAndFailsOnTheEOBoardThatDoesNotAnswer()
        {
            var harness = Harness(96);
            // A revision of 0.0 is what the test is expected to report as "Not responding", so
            // board 2 fails while board 1 still reports its 1.5.
            harness.Communication.Setup(c => c.GetEOFirmwareRevision(BoardAddress.BA_2)).Returns(0.0);
            var test = harness.Compose<CommTest>();

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("OverallSystemTest0", harness.OrderId);
            Assert.Equal("Main Board OK Rev: 3.2 - EO Board 1 OK Rev: 1.5 - EO Board 2 Not responding.", test.ResultDescription);
            Assert.Equal(TestResult.Failed, harness.TestLog[0].Result);
            // The barcode step still shows in the progress, although the description ends at the
            // failing board.
            Assert.Contains("Barcode Test", harness.Progress);
        }

        [Fact]
        public void Run_OnTheSimulatorPassesWithTheRevisionOfEveryBoard()
        {
            var harness = DiagnosticHarness.OnSimulator();
            var test = harness.Compose<CommTest>();
            var instrument = harness.Instrument;

            Assert.Equal(TestResult.Passed, harness.Run(test));

            Assert.Equal(2, instrument.ControllerEO.NumEOBoards);
            Assert.Equal("Main Board OK Rev: " + instrument.ControllerCommunication.FirmwareRevision +
                " - EO Board 1 OK Rev: " + instrument.ControllerCommunication.GetEOFirmwareRevision(BoardAddress.BA_1) +
                " - EO Board 2 OK Rev: " + instrument.ControllerCommunication.GetEOFirmwareRevision(BoardAddress.BA_2) +
                " - Barcode OK", test.ResultDescription);
            Assert.False(instrument.ControllerMonitoring.Busy);
        }

        [Fact]
        public void Run_OnAnEightWellUnitStopsAtAMotorBoardThatDoesNotAnswer()
        {
            var harness = Harness(8);
            // Stubbed with a non-zero value so that the motor board, which reads 0.0 on the X
            // axis, is the one left not answering.
            harness.Monitoring.Setup(m => m.GetSpecialProperty("MainBootBlockRevision")).Returns(2.0);
            harness.Motor.Setup(m => m.GetSpecialProperty("MotorBoardRevision", MotorAxis.X)).Returns(0.0);
            var test = harness.Compose<CommTest>();

            Assert.Equal(TestResult.Failed, harness.Run(test));

            Assert.Equal("Main Board OK Rev: 3.2 - Motor Board Not responding.", test.ResultDescription);
            // Stopping at the motor board means no EO board is ever queried.
            harness.Communication.Verify(c => c.GetEOFirmwareRevision(It.IsAny<BoardAddress>()), Times.Never());
        }

        [Fact]
        public void AbortTest_BetweenTheBoardsEndsTheRunAborted()
        {
            var harness = Harness(96);
            var test = harness.Compose<CommTest>();
            // The abort is raised from inside the main board read, so it lands after the first
            // board and before any EO board, while the read itself still returns 3.2.
            harness.Communication.SetupGet(c => c.FirmwareRevision).Returns(() => { test.AbortTest(); return 3.2; });

            Assert.Equal(TestResult.Aborted, harness.Run(test));

            Assert.Equal("Test Aborted", test.ResultDescription);
            harness.Controller.Verify(c => c.AbortAction());
            harness.Communication.Verify(c => c.GetEOFirmwareRevision(It.IsAny<BoardAddress>()), Times.Never());
        }
    }
}
