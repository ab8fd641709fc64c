/*
 * Checks the LCD test on a BIOSTATION_A unit. It turns the temperature display on and then off,
 * erases each row, asks the operator to confirm each view, and finally writes Ready and turns the
 * temperature display back on. The LCD mock records every write and erase as row:text in display.
 * Answers feeds the operator's replies in order, so the facts can check the questions, the display
 * sequence and what is put back after a No or a Cancel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class LCDTestTests
    {
        readonly DiagnosticHarness harness = new DiagnosticHarness();
        readonly TestServiceRun service;
        readonly Mock<IControllerLCD> lcd = new Mock<IControllerLCD>();
        readonly List<string> display = new List<string>();
        readonly List<TestNeedUserAction> questions = new List<TestNeedUserAction>();
        readonly LCDTest.LCDTest test;

        public LCDTestTests()
        {
            service = new TestServiceRun(harness);
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.BIOSTATION_A);
            harness.Controller.SetupGet(c => c.ControllerLCD).Returns(lcd.Object);
            // Starts off so the facts can see that the test leaves it on.
            lcd.SetupProperty(l => l.LCDTemperatureDisplayStatus, false);
            lcd.Setup(l => l.LCDWrite(It.IsAny<int>(), It.IsAny<string>(), true)).Callback<int, string, bool>((row, text, erase) => display.Add(row + ":" + text));
            lcd.Setup(l => l.LCDEraseRow(It.IsAny<int>())).Callback<int>(row => display.Add(row + ":erased"));
            test = service.Compose<LCDTest.LCDTest>();
        }

        // The operator answers each question as the diagnostic pages pass it on.
        void Answers(params TestAnswer[] answers)
        {
            TestServiceRun.Answer(harness, test, request =>
            {
                questions.Add(request);
                // The nth question gets the nth answer. A question beyond the answers given would
                // index past the array and throw.
                return answers[questions.Count - 1];
            });
        }

        [Fact]
        public void Run_PassesWhenTheOperatorConfirmsEachDisplay()
        {
            Answers(TestAnswer.Yes, TestAnswer.Yes, TestAnswer.Yes, TestAnswer.Yes);

            Assert.Equal(TestResult.Passed, service.Run(test));

            Assert.Equal("Test was successful", test.ResultDescription);
            Assert.Equal(new[] { "Please confirm that the Temperature Display is ON.", "Please confirm that the Temperature Display is OFF.",
                "Please confirm that Row 1 is erased.", "Please confirm that Row 2 is erased." }, questions.Select(q => q.Message));
            Assert.True(questions.All(q => q.Type == TestAnswerType.YesNoQuestion));
            Assert.True(SpinWait.SpinUntil(() => display.LastOrDefault() == "0:Ready", 2000));
            // The empty write to row 1 comes before row 0 is erased, and each erase is followed by
            // a note on the row that was not erased.
            Assert.Equal(new[] { "0:Temp Display ON", "0:Temp Display OFF", "1:", "0:erased", "1:Row 1 is erased", "1:erased", "0:Row 2 is erased", "0:Ready" }, display);
            Assert.True(lcd.Object.LCDTemperatureDisplayStatus);
        }

        [Fact]
        public void Run_FailsWhenTheOperatorDoesNotSeeOneDisplay()
        {
            // A No on the last question fails the run after all four questions were asked.
            Answers(TestAnswer.Yes, TestAnswer.Yes, TestAnswer.Yes, TestAnswer.No);

            Assert.Equal(TestResult.Failed, service.Run(test));

            Assert.Equal("Test Failed", test.ResultDescription);
            Assert.Equal(4, questions.Count);
        }

        [Fact]
        public void Run_StopsAtTheQuestionTheOperatorCancelsAndPutsTheDisplayBack()
        {
            Answers(TestAnswer.Yes, TestAnswer.Cancel);

            Assert.NotEqual(TestResult.Passed, service.Run(test));

            Assert.Equal(2, questions.Count);
            harness.Controller.Verify(c => c.AbortAction());
            // Cancel on the second question stops the run before any erase, yet the display is
            // still put back to Ready with the temperature shown.
            lcd.Verify(l => l.LCDEraseRow(It.IsAny<int>()), Times.Never());
            Assert.True(SpinWait.SpinUntil(() => display.LastOrDefault() == "0:Ready", 2000));
            Assert.True(lcd.Object.LCDTemperatureDisplayStatus);
        }
    }
}
