/*
 * Checks the LED and fiber diagnostic, run through TestServiceRun on a capillary-rack instrument
 * descriptor, only along paths that end before any LED power is set. Each test answers operator
 * prompts with a callback that records every request in questions and returns a scripted answer.
 * This lets the prompt types and messages be checked in the order they were asked. The harness
 * mocks supply cover and cartridge state and record the LED calls.
 */
using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    /// <summary>
    /// A full run waits 5 s before each analyte and 200 ms at each of the 15 LED powers of each well, so
    /// these tests take the paths that end before the LEDs are driven.
    /// </summary>
    public class LEDAndFiberTestTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness();
        readonly TestServiceRun service;
        /// <summary>
        /// Filled by the answer callbacks; xUnit builds a new instance for each test, so every test
        /// starts with an empty list and a fresh harness.
        /// </summary>
        readonly List<TestNeedUserAction> questions = new List<TestNeedUserAction>();
        readonly LEDAndFiberTest.LEDAndFiberTest test;

        public LEDAndFiberTestTests()
        {
            service = new TestServiceRun(harness);
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.CapillaryRack);
            test = service.Compose<LEDAndFiberTest.LEDAndFiberTest>();
        }

        [Fact]
        public void Run_FailsWhenTheOperatorSeesLEDsOnBeforeTheyAreDriven()
        {
            // The cover is still open the first time the operator is asked to close it.
            harness.Monitoring.SetupSequence(m => m.CoverStatus).Returns(true).Returns(false);
            // One answer per prompt, in order: the No replies to the second prompt, which asks the
            // operator to confirm that all LEDs are off. A fifth prompt would index past the array
            // and throw inside the callback.
            var answers = new[] { TestAnswer.ok, TestAnswer.No, TestAnswer.ok, TestAnswer.ok };
            // The request is added before indexing, so questions.Count - 1 is the zero-based
            // position of the prompt being answered.
            TestServiceRun.Answer(harness, test, request => { questions.Add(request); return answers[questions.Count - 1]; });

            Assert.Equal(TestResult.Failed, service.Run(test));

            Assert.Equal("O2 LEDs did not turned ON in the right sequence.", test.ResultDescription);
            Assert.Equal(new[] { TestAnswerType.OKCancel, TestAnswerType.YesNoQuestion, TestAnswerType.InfoQuestion, TestAnswerType.InfoQuestion },
                questions.Select(q => q.Type).ToArray());
            Assert.Equal("Please confirm that all LEDs are OFF.", questions[1].Message);
            Assert.Equal("Please remove the mirror and close the cover before pressing the OK button.", questions[3].Message);
            // All LEDs were switched off, and none was ever given a power value.
            harness.EO.Verify(e => e.AllLEDOff("", false));
            harness.EO.Verify(e => e.SetLEDValue(It.IsAny<MIRONO.Client.Domain.BoardAddress>(), It.IsAny<int>(), It.IsAny<int>(), It.IsAny<long>()), Times.Never());
        }

        [Fact]
        public void Run_RefusesToStartWithACartridgeLoaded()
        {
            // A detected cartridge fails the run before any prompt, which the empty questions list
            // confirms.
            harness.Controller.SetupGet(c => c.CartridgeDetected).Returns(true);
            TestServiceRun.Answer(harness, test, request => { questions.Add(request); return TestAnswer.ok; });

            Assert.Equal(TestResult.Failed, service.Run(test));

            Assert.Equal("A cartridge is loaded.", test.ResultDescription);
            Assert.Empty(questions);
        }
    }
}
