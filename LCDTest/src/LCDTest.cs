/*
 * Runs an interactive four-step check of an instrument's LCD and is exported through MEF as an
 * ITestInterface. DoTest resets state, then calls SetCurrentTest once per step. Each step drives
 * the LCD through the controller, asks the operator a yes/no question and records a flag when the
 * answer is YES. AnalyzeTestResults turns the four flags into pass or fail, and DoReport writes
 * the overall and per-step results into spreadsheet cells found by defined names. ResetTest must
 * run before stepping because it sets the step counter to 1, and the interface region forwards
 * each member to the base class.
 */
using System.ComponentModel.Composition;
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using Test.TestBase;

namespace LCDTest
{
    /// <summary>
    /// MEF discovers this class as an ITestInterface part, and OnImportsSatisfied then fills in its
    /// metadata.
    /// </summary>
    [Export(typeof(ITestInterface))]
    public class LCDTest :
        XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Holds the current step, 1 to 4 while running; ResetTest sets it to 1, and SetCurrentTest
        /// switches on it and increments it after each answered step, so a value outside 1 to 4
        /// matches no case and only advances.
        /// </summary>
        private int _position;
        /// <summary>
        /// Total step count passed to SetTestProgress; ResetTest sets it to 4.
        /// </summary>
        private int _range;

        /// <summary>
        /// Each step's outcome is true only when the operator answered YES; a NO leaves the flag
        /// false but still lets the test move on to the next step.
        /// </summary>
        private bool _tempOn;
        private bool _tempOff;
        private bool _row1Erased;
        private bool _row2Erased;

        /// <summary>
        /// GetExportTemplate joins this with the type's namespace to name the report template.
        /// </summary>
        private static readonly string ASSAY_TEMPLATE_FILE = "LCDTestTemplateRedux.xlsx";

        /// <summary>
        /// Runs once MEF has satisfied this part's imports and sets identity, priority, the
        /// instrument list and the text shown to the user; NeedUser is true because every step
        /// waits for operator input.
        /// </summary>
        public void OnImportsSatisfied()
        {
            this.Id = new System.Guid("{F6678344-3165-4B1F-8F03-EA86119A4EA0}");
            this.Version = 1.5;
            this.Name = "LCD Test";
            this.Description = "This test will check the LCD by displaying info on it and by asking confirmation that the info was properly displayed. This test requires user interaction.";
            this.MandatorySuccess = false;
            this.Priority = 22;
            this.Type = "LCD";
            this.InstrumentList.Add(InstrumentDescriptor.BIOSTATION_A);
            this.InstrumentList.Add(InstrumentDescriptor.BIOSTATION_B);
            this.InstrumentList.Add(InstrumentDescriptor.BIOSTATION_IM);
            this.InstrumentList.Add(InstrumentDescriptor.FLEX_A);
            this.InstrumentList.Add(InstrumentDescriptor.FLEX_S41);
            this.NeedUser = true;
            this.Released = false;
            this.FullTestDescription.Add("Text will be written on the LCD. Each time the user will be asked to confirm");
            this.FullTestDescription.Add("what is displayed on the LCD.");
        }

        public override void LoadStyles()
        {
            base.LoadStyles();
        }
        public override string GetExportTemplate()
        {
            // For this class in namespace LCDTest, the result is
            // "LCDTest.LCDTestTemplateRedux.xlsx".
            string strTemplate = GetType().Namespace + "." + ASSAY_TEMPLATE_FILE;
            return strTemplate;
        }

        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            // Returns early when Initialized is already true, which skips the base initialization
            // and the settings below.
            if (Initialized) return;
            base.InitializeTest(Controller, FromUtility);
            Duration = TimeSpan.FromMinutes(2);
            // The test is marked as not available from the utility, whatever value FromUtility
            // had.
            this.AvailableInUtility = false;
        }

        public override void DoTest(object Data)
        {
            // ResetTest puts _position back to 1 and clears the four flags, so a rerun starts at
            // step 1 with no answers carried over.
            ResetTest();
            // Start Test
            if (BeginTest())
            {
                // When BeginTest returns true, DoTest ends before any LCD step runs and without
                // calling CompleteTest.
                return;
            }
            // The four iterations match the four switch cases in SetCurrentTest; each iteration
            // runs the step at _position, which that method advances.
            for (int i = 0; i < 4; i++)
            {
                // Execute current test
                if (SetCurrentTest())
                {
                    // On an aborted or unanswered prompt, the test is aborted and completed, and
                    // the LCD goes back to showing temperature with "Ready" on row 0 before DoTest
                    // returns.
                    AbortTest();
                    CompleteTest();
                    Controller.ControllerLCD.LCDTemperatureDisplayStatus = true;
                    Controller.ControllerLCD.LCDWrite(0, "Ready");
                    return;
                }
            }
            // On Success
            CompleteTest();
            // This is the same LCD restore as on the abort path, so the display ends in the same
            // state whatever the operator answered.
            Controller.ControllerLCD.LCDTemperatureDisplayStatus = true;
            Controller.ControllerLCD.LCDWrite(0,"Ready");
        }

        /// <summary>
        /// Runs the step selected by _position and returns true only when the operator aborts or
        /// gives no answer. YES sets that step's flag and any other answer leaves it false; in both
        /// cases _position is incremented and false is returned.
        /// </summary>
        private bool SetCurrentTest()
        {
            string question;
            TestAnswer testAnswer;
            TestMessageID messageId = TestMessageID.NONE;
            switch (_position)
            {
                // Step 1 turns the temperature readout on and writes text to row 0. Progress is
                // sent as _position + 1 out of _range, so here it passes 2 and 4.
                case 1:
                    // Test Temp Display ON
                    SetTestProgress("Testing Temp Display ON", _position + 1, _range);
                    Controller.ControllerLCD.LCDTemperatureDisplayStatus = true;
                    Controller.ControllerLCD.LCDWrite(0,"Temp Display ON");
                    messageId = TestMessageID.TEST31;
                    question = "Please confirm that the Temperature Display is ON.";
                    testAnswer = AskForUserInput(messageId, question, TestAnswerType.YESNO);
                    // ABORTED or NONE makes DoTest stop the whole test; returning here also skips
                    // the increment of _position.
                    if (testAnswer == TestAnswer.ABORTED || testAnswer == TestAnswer.NONE)
                    {
                        return true;
                    }
                    if (testAnswer == TestAnswer.YES)
                    {
                        _tempOn = true;
                    }
                    break;
                // Step 2 turns the temperature readout off and blanks row 1 by writing an empty
                // string, so only the row 0 text is left for the operator to judge.
                case 2:
                    // Test Temp Display OFF
                    SetTestProgress("Testing Temp Display OFF", _position + 1, _range);
                    Controller.ControllerLCD.LCDTemperatureDisplayStatus = false;
                    Controller.ControllerLCD.LCDWrite(0,"Temp Display OFF");
                    Controller.ControllerLCD.LCDWrite(1, "");
                    messageId = TestMessageID.TEST32;
                    question = "Please confirm that the Temperature Display is OFF.";
                    testAnswer = AskForUserInput(messageId, question, TestAnswerType.YESNO);
                    if (testAnswer == TestAnswer.ABORTED || testAnswer == TestAnswer.NONE)
                    {
                        return true;
                    }
                    if (testAnswer == TestAnswer.YES)
                    {
                        _tempOff = true;
                    }
                    break;
                // Step 3 erases row index 0 and writes its message on row index 1, so the message
                // stays readable while the erased row is blank; the prompt calls index 0 "Row 1".
                case 3:
                    // Test Erasing Row 1
                    SetTestProgress("Testing Erasing Row 1", _position + 1, _range);
                    Controller.ControllerLCD.LCDEraseRow(0);
                    Controller.ControllerLCD.LCDWrite(1,"Row 1 is erased");
                    messageId = TestMessageID.TEST33;
                    question = "Please confirm that Row 1 is erased.";
                    testAnswer = AskForUserInput(messageId, question, TestAnswerType.YESNO);
                    if (testAnswer == TestAnswer.ABORTED || testAnswer == TestAnswer.NONE)
                    {
                        return true;
                    }
                    if (testAnswer == TestAnswer.YES)
                    {
                        _row1Erased = true;
                    }
                    break;
                // Step 4 mirrors step 3: it erases row index 1 and writes the message on row index
                // 0.
                case 4:
                    // Test Erasing Row 2
                    SetTestProgress("Testing Erasing Row 2", _position + 1, _range);
                    Controller.ControllerLCD.LCDEraseRow(1);
                    Controller.ControllerLCD.LCDWrite(0,"Row 2 is erased");
                    messageId = TestMessageID.TEST34;
                    question = "Please confirm that Row 2 is erased.";
                    testAnswer = AskForUserInput(messageId, question, TestAnswerType.YESNO);
                    if (testAnswer == TestAnswer.ABORTED || testAnswer == TestAnswer.NONE)
                    {
                        return true;
                    }
                    if (testAnswer == TestAnswer.YES)
                    {
                        _row2Erased = true;
                    }
                    break;
            }
            // This is reached only when the step was answered, including with NO, so the next loop
            // iteration in DoTest runs the following case.
            _position++;
            return false;
        }

        /// <summary>
        /// Calls the base reset first, then sets the step counter to 1 and the total to 4 and
        /// clears all four answers; DoTest relies on this before its loop.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
            _position = 1;
            _range = 4;
            _tempOn = false;
            _tempOff = false;
            _row1Erased = false;
            _row2Erased = false;
        }

        public override string GetResultDescription()
        {
            // While the test is running the description is empty; any result other than RUNNING,
            // ABORTED or PASSED is reported as failed.
            if (Result == TestResult.RUNNING) return "";
            if (Result == TestResult.ABORTED) return "Test aborted";
            if (Result == TestResult.PASSED) return "Test was successful";
            return "Test Failed";
        }

        public override TestResult AnalyzeTestResults()
        {
            // The test passes only when the operator confirmed all four steps, so a single NO or
            // unanswered flag fails it.
            if (!_tempOff || !_tempOn || !_row1Erased || !_row2Erased)
                return TestResult.FAILED;
            return TestResult.PASSED;
        }

        /// <summary>
        /// Writes the overall result to the FINAL_RESULT cell with a matching style and puts the
        /// result description in column 4 of the same row. It then fills the cells named TEST1 to
        /// TEST4, unless the result is ABORTED or NOT_STARTED; a RUNNING result writes only the
        /// description cell.
        /// </summary>
        public override void DoReport()
        {
            // Get the defined names for the final results
            DefinedNameVal dnFinal = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");

            // If the test is successful, add the appropriate cell values
            if (Result == TestResult.PASSED)
            {
                // The row is converted to a UInt32 by formatting StartRow as text and parsing it
                // back.
                Xlsxwrapper.SetValue(dnFinal.SheetName,
                                       dnFinal.StartColumn,
                                       UInt32.Parse(dnFinal.StartRow.ToString()),
                                       "PASSED",
                                       StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.FAILED)
            {
                // Add the appropriate cell values
                Xlsxwrapper.SetValue(dnFinal.SheetName,
                                       dnFinal.StartColumn,
                                       UInt32.Parse(dnFinal.StartRow.ToString()),
                                       "FAILED",
                                       StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.ABORTED)
            {
                // Add the appropriate cell values
                Xlsxwrapper.SetValue(dnFinal.SheetName,
                                       dnFinal.StartColumn,
                                       UInt32.Parse(dnFinal.StartRow.ToString()),
                                       "ABORTED",
                                       StyleMap["GRID_ABORT_STYLE"]);

            }
            else if (Result == TestResult.NOT_STARTED)
            {
                // Add the appropriate cell values
                Xlsxwrapper.SetValue(dnFinal.SheetName,
                                       dnFinal.StartColumn,
                                       UInt32.Parse(dnFinal.StartRow.ToString()),
                                       "NOT STARTED",
                                       StyleMap["GRID_ABORT_STYLE"]);

            }

            // Add the appropriate cell values
            Xlsxwrapper.SetValue(dnFinal.SheetName,
                                   OpenXMLUtil.ColumnNumberToLabel(4),
                                   UInt32.Parse(dnFinal.StartRow.ToString()),
                                   ResultDescription,
                                   StyleMap["NORMAL_STYLE"]);

            // If the test was aborted or didn't start, just return
            if (Result == TestResult.ABORTED || Result == TestResult.NOT_STARTED) return;

            // Get the defined names for the tests
            DefinedNameVal dnTest1 = Xlsxwrapper.GetDefinedNameByKey("TEST1");
            DefinedNameVal dnTest2 = Xlsxwrapper.GetDefinedNameByKey("TEST2");
            DefinedNameVal dnTest3 = Xlsxwrapper.GetDefinedNameByKey("TEST3");
            DefinedNameVal dnTest4 = Xlsxwrapper.GetDefinedNameByKey("TEST4");

            // Update the spreadsheet
            if (_tempOn)
                Xlsxwrapper.SetValue(dnTest1.SheetName,
                                       dnTest1.StartColumn,
                                       UInt32.Parse(dnTest1.StartRow.ToString()),
                                       "PASSED",
                                       StyleMap["GRID_GOOD_STYLE"]);
            else
            {
                // A step that was not confirmed is marked FAILED only when the overall result is
                // FAILED; for any other result its cell keeps whatever the template holds.
                if (Result == TestResult.FAILED)
                {
                    Xlsxwrapper.SetValue(dnTest1.SheetName,
                                           dnTest1.StartColumn,
                                           UInt32.Parse(dnTest1.StartRow.ToString()),
                                           "FAILED",
                                           StyleMap["GRID_ERROR_STYLE"]);
                }
            }
            // TEST2 holds the temperature-off step and is written the same way as TEST1.
            if (_tempOff)
                Xlsxwrapper.SetValue(dnTest2.SheetName,
                                       dnTest2.StartColumn,
                                       UInt32.Parse(dnTest2.StartRow.ToString()),
                                       "PASSED",
                                       StyleMap["GRID_GOOD_STYLE"]);
            else
            {
                if (Result == TestResult.FAILED)
                {
                    Xlsxwrapper.SetValue(dnTest2.SheetName,
                                           dnTest2.StartColumn,
                                           UInt32.Parse(dnTest2.StartRow.ToString()),
                                           "FAILED",
                                           StyleMap["GRID_ERROR_STYLE"]);
                }
            }
            // TEST3 holds the row index 0 erase step and follows the same rule.
            if (_row1Erased)
                Xlsxwrapper.SetValue(dnTest3.SheetName,
                                       dnTest3.StartColumn,
                                       UInt32.Parse(dnTest3.StartRow.ToString()),
                                       "PASSED",
                                       StyleMap["GRID_GOOD_STYLE"]);
            else
            {
                if (Result == TestResult.FAILED)
                {
                    Xlsxwrapper.SetValue(dnTest3.SheetName,
                                           dnTest3.StartColumn,
                                           UInt32.Parse(dnTest3.StartRow.ToString()),
                                           "FAILED",
                                           StyleMap["GRID_ERROR_STYLE"]);
                }
            }
            // TEST4 holds the row index 1 erase step and follows the same rule.
            if (_row2Erased)
                Xlsxwrapper.SetValue(dnTest4.SheetName,
                                       dnTest4.StartColumn,
                                       UInt32.Parse(dnTest4.StartRow.ToString()),
                                       "PASSED",
                                       StyleMap["GRID_GOOD_STYLE"]);
            else
            {
                if (Result == TestResult.FAILED)
                {
                    Xlsxwrapper.SetValue(dnTest4.SheetName,
                                           dnTest4.StartColumn,
                                           UInt32.Parse(dnTest4.StartRow.ToString()),
                                           "FAILED",
                                           StyleMap["GRID_ERROR_STYLE"]);
                }
            }
        }
        #region "ITestInterface Members"

        /// <summary>
        /// Each explicit ITestInterface member below forwards to the matching base member, so
        /// callers that hold the interface see the base class values.
        /// </summary>
        string ITestInterface.TestName
        {
            get { return base.TestName; }
        }

        Guid ITestInterface.TestId
        {
            get { return base.TestId; }
        }

        string ITestInterface.TestDescription
        {
            get { return base.TestDescription; }
        }

        List<string> ITestInterface.FullTestDescription
        {
            get { return base.FullTestDescription; }
        }

        List<string> ITestInterface.WhatYouNeed
        {
            get { return base.WhatYouNeed; }
        }

        string ITestInterface.TestType
        {
            get { return base.TestType; }
        }

        string ITestInterface.TestResultDescription
        {
            get { return base.TestResultDescription; }
        }

        TestResult ITestInterface.CurrentTestResult
        {
            get { return base.CurrentTestResult; }
        }

        TestStatus ITestInterface.CurrentTestStatus
        {
            get { return base.CurrentTestStatus; }
        }

        double ITestInterface.TestPriority
        {
            get { return base.TestPriority; }
        }

        bool ITestInterface.TestNeedUser
        {
            get { return base.TestNeedUser; }
        }

        double ITestInterface.TestVersion
        {
            get { return base.TestVersion; }
        }

        bool ITestInterface.AvailableInUtility
        {
            get { return base.AvailableInUtility; }
        }

        string ITestInterface.TestOutputFileName
        {
            get { return base.TestOutputFileName; }
            // Writes through to the base property, so a name set through the interface is the one
            // the base class uses.
            set { base.TestOutputFileName = value; }
        }

        bool ITestInterface.TestUseDefaultResultFileName
        {
            get { return base.TestUseDefaultResultFileName; }
            set { base.TestUseDefaultResultFileName = value; }
        }

        bool ITestInterface.TestIsReleased
        {
            get { return base.TestIsReleased; }
        }

        List<TestParameter> ITestInterface.TestParameters
        {
            get { return base.TestParameters; }
        }

        bool ITestInterface.TestMandatorySuccess
        {
            get { return base.TestMandatorySuccess; }
        }

        string ITestInterface.TestInfo
        {
            get { return base.TestInfo; }
        }

        TimeSpan ITestInterface.TestDuration
        {
            get { return base.TestDuration; }
        }

        TimeSpan ITestInterface.TestMinimumConnectionTime
        {
            get { return base.TestMinimumConnectionTime; }
        }

        List<Guid> ITestInterface.MandatoryTests
        {
            get { return base.MandatoryTests; }
        }

        bool ITestInterface.RunningFromUtility
        {
            get { return base.RunningFromUtility; }
        }

        string ITestInterface.Notes
        {
            get { return base.Notes; }
            set { base.Notes = value; }
        }

        bool ITestInterface.CanStartNextTest()
        {
            return base.CanStartNextTest();
        }

        bool ITestInterface.CanStartTest()
        {
            return base.CanStartTest();
        }

        /// <summary>
        /// Default parameter values on an explicit implementation apply only when the method is
        /// called through an ITestInterface reference.
        /// </summary>
        bool ITestInterface.StartTest(bool FromUtility, bool NewLoop = false, int LoopIndex = 0, int NumLoops = 0)
        {
            return base.StartTest(FromUtility, NewLoop, LoopIndex, NumLoops);
        }

        bool ITestInterface.ModifyParameter(string Name, object NewValue)
        {
            return base.ModifyParameter(Name, NewValue);
        }

        bool ITestInterface.CreateReport()
        {
            return base.CreateReport();
        }

        bool ITestInterface.IsTestCompatible()
        {
            return base.IsTestCompatible();
        }

        TestParameter ITestInterface.GetParameter(string name)
        {
            return base.GetParameter(name);
        }

        void ITestInterface.ResendPreviousRequest()
        {
            base.ResendPreviousRequest();
        }

        #endregion
    }
}
