/*
 * Checks the gripper test, which loads and strips the cartridge a set number of times. When the
 * operator asks for it, cartridge detection is switched off for the run and put back afterwards.
 * The fixture's mocks record each load's barcode flag in loads, count unloads in strips and move
 * the motor's cartridge offset by 25 on every load. This lets the facts check how many cycles ran,
 * which load read the barcode and whether each reload started from the first load's offset. Runs
 * go through TestServiceRun, which also lets a fact answer the operator's questions and ask the
 * provider which tests fit an instrument.
 */
using System.Collections.Generic;
using System.Threading;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class GripperTestTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness();
        readonly TestServiceRun service;
        /// <summary>
        /// One entry per load, holding the barcode flag that load was given.
        /// </summary>
        readonly List<bool> loads = new List<bool>();
        /// <summary>
        /// Counts every strip call, including the final eject and the one made on abort.
        /// </summary>
        int strips;

        public GripperTestTests()
        {
            service = new TestServiceRun(harness);
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.XFE96);
            harness.Controller.SetupProperty(c => c.UseCartridgeDetection, true);
            harness.Motor.SetupProperty(m => m.CurrentCartridgeOffset, 0L);
            harness.Barcode.SetupGet(b => b.CurrentCartridgeBarcode).Returns("C1234567890");
            // Each load reads the barcode only the first time; the instrument then holds the cartridge 25 steps off.
            harness.Controller.Setup(c => c.DoLoadCartridge(It.IsAny<bool>(), false, false, true, false, "", It.IsAny<ClientAttentionRequest>(),
                    It.IsAny<bool>(), true, true, "", false))
                .Callback<bool, bool, bool, bool, bool, string, ClientAttentionRequest, bool, bool, bool, string, bool>((barcode, a, b, c, d, e, f, g, h, i, j, k) =>
                {
                    loads.Add(barcode);
                    // The offset is moved through the mock object, so the test sees the new value
                    // on its next read.
                    harness.Motor.Object.CurrentCartridgeOffset += 25;
                })
                .Returns(() => loads.Count == failingLoad);
            harness.Controller.Setup(c => c.DoStripCartridge(false, true, It.IsAny<bool>(), It.IsAny<string>(), ClientAttentionRequest.NoCartridgeDetected,
                    false, true, false)).Callback(() => strips++).Returns(false);
        }

        /// <summary>
        /// Declared after the constructor but, as a field initializer, set before the constructor
        /// body runs, so the load callback always sees a value.
        /// </summary>
        int failingLoad = -1;

        [Fact]
        public void Run_LoadsAndUnloadsTheCartridgeEachCycleFromTheSameOffset()
        {
            var test = service.Compose<GripperTest.GripperTest>();
            test.InitializeTest(harness.Instrument, false);
            Assert.True(test.ModifyParameter("NumberOfCycles", 3));
            Assert.True(test.ModifyParameter("UseCartridgeDetection", false));

            Assert.Equal(TestResult.Passed, service.Run(test));

            Assert.Equal("Gripper Test was successful ", test.ResultDescription);
            // Three loads (the barcode read on the first) and three unloads, the last one ejecting the tray.
            Assert.Equal(new List<bool> { true, false, false }, loads);
            Assert.Equal(3, strips);
            // Only the last strip passes true as its third argument, and that is the one that
            // ejects the tray.
            harness.Controller.Verify(c => c.DoStripCartridge(false, true, true, It.IsAny<string>(), ClientAttentionRequest.NoCartridgeDetected, false, true, false), Times.Once());
            // Every reload starts from the offset of the first load, so it ends 25 steps further each time.
            Assert.Equal(50, harness.Motor.Object.CurrentCartridgeOffset);
            // The test ran without the detection the operator turned off, then puts it back.
            Assert.True(SpinWait.SpinUntil(() => harness.Controller.Object.UseCartridgeDetection, 2000));
            harness.Controller.VerifySet(c => c.UseCartridgeDetection = false);
            Assert.Equal(3, harness.Progress.FindAll(p => p == "Loading cartridge").Count);
        }

        [Fact]
        public void Run_AbortsAtAReloadThatFailsAndPutsTheDetectionSettingBack()
        {
            // With failingLoad at 2, the second load reports failure, so loads ends with two
            // entries.
            failingLoad = 2;
            var test = service.Compose<GripperTest.GripperTest>();
            test.InitializeTest(harness.Instrument, false);
            Assert.True(test.ModifyParameter("NumberOfCycles", 5));
            Assert.True(test.ModifyParameter("UseCartridgeDetection", false));

            Assert.Equal(TestResult.Aborted, service.Run(test));

            Assert.Equal("Error during during Load", test.ResultDescription);
            Assert.Equal(2, loads.Count);
            // One unload between the loads, then the abort ejects the cartridge for the operator.
            Assert.Equal(2, strips);
            harness.Controller.Verify(c => c.DoStripCartridge(false, true, true, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.",
                ClientAttentionRequest.NoCartridgeDetected, false, true, false), Times.Once());
            Assert.True(SpinWait.SpinUntil(() => harness.Controller.Object.UseCartridgeDetection, 2000));
        }

        [Fact]
        public void Run_WithACartridgeTheOperatorDeclinesEndsAbortedWithoutLoading()
        {
            // A detected cartridge makes the test ask a yes-no question first, and answering No
            // aborts before any load.
            harness.Controller.SetupGet(c => c.CartridgeDetected).Returns(true);
            var test = service.Compose<GripperTest.GripperTest>();
            var questions = new List<TestAnswerType>();
            TestServiceRun.Answer(harness, test, request => { questions.Add(request.Type); return TestAnswer.No; });

            Assert.Equal(TestResult.Aborted, service.Run(test));

            Assert.Equal("Test Aborted", test.ResultDescription);
            Assert.Equal(new List<TestAnswerType> { TestAnswerType.YesNoQuestion }, questions);
            Assert.Empty(loads);
            harness.Controller.Verify(c => c.AbortAction());
        }

        [Fact]
        public void StartMultipleTest_LeavesTheTestOutOnAnInstrumentItDoesNotRunOn()
        {
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.XFe24);
            var test = service.Compose<GripperTest.GripperTest>();

            // An empty list means the provider leaves the gripper test out for an XFe24 unit.
            Assert.Empty(service.Provider.CheckTestsList(harness.Instrument, new List<ITestInterface> { test }));
        }
    }
}
