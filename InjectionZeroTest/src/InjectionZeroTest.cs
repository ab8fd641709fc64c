/*
 * Runs a test plugin that reads a zero-pressure count from the injection controller and passes
 * when that count does not exceed a threshold parameter. After composition, OnImportsSatisfied
 * fills in the test's identity, description and instrument list, and InitializeTest adds the
 * "Threshold" parameter once per instance. DoTest resets the count, starts the run, may ask the
 * user to remove a cartridge, reads the count and then calls CompleteTest. AnalyzeTestResults
 * compares the count with the first test parameter, and GetResultDescription and DoReport turn
 * Result and the count into text and spreadsheet cells. Every ITestInterface member is implemented
 * explicitly and forwards to XFETestBase.
 */
using System;
using System.Collections.Generic;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Events;
using Test.TestBase;

using DocumentFormat;
using MIRONO.Infrastructure.Instrument.Controller;

using System.ComponentModel.Composition;


namespace InjectionZeroTest
{
    /// <summary>
    /// MEF exports the class as ITestInterface, so a composition container can discover it and then
    /// call OnImportsSatisfied once its imports are satisfied.
    /// </summary>
    [Export(typeof(ITestInterface))]
    [ExportOrderMap("OverallSystemTest4")]
	public class InjectionZeroTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
	{
        #region ITestInterface Members

        /// <summary>
        /// This and the following explicit interface members only forward to the same-named base
        /// members, so callers using ITestInterface see exactly the base class's values and
        /// behaviour.
        /// </summary>
        string ITestInterface.TestName
        {
            get
            {
                return base.TestName;
            }
        }

        Guid ITestInterface.TestId
        {
            get
            {
                return base.TestId;
            }
        }
        string ITestInterface.TestDescription
        {
            get
            {
                return base.TestDescription;
            }
        }
        List<string> ITestInterface.FullTestDescription
        {
            get
            {
                return base.FullTestDescription;
            }

        }
        List<string> ITestInterface.WhatYouNeed
        {
            get
            {
                return base.WhatYouNeed;
            }

        }
        string ITestInterface.TestType
        {
            get
            {
                return base.TestType;
            }

        }
        string ITestInterface.TestResultDescription
        {
            get
            {
                return base.TestResultDescription;
            }

        }
        TestResult ITestInterface.CurrentTestResult
        {
            get
            {
                return base.CurrentTestResult;
            }

        }
        TestStatus ITestInterface.CurrentTestStatus
        {
            get
            {
                return base.CurrentTestStatus;
            }

        }
        double ITestInterface.TestPriority
        {
            get
            {
                return base.TestPriority;
            }

        }
        bool ITestInterface.TestNeedUser
        {
            get
            {
                return base.TestNeedUser;
            }

        }
        double ITestInterface.TestVersion
        {
            get
            {
                return base.TestVersion;
            }

        }
        bool ITestInterface.AvailableInUtility
        {
            get
            {
                return base.AvailableInUtility;
            }

        }
        string ITestInterface.TestOutputFileName
        {
            get
            {
                return base.TestOutputFileName;
            }

            set
            {
                base.TestOutputFileName = value;
            }
        }
        bool ITestInterface.TestUseDefaultResultFileName
        {
            get
            {
                return base.TestUseDefaultResultFileName;
            }

            set
            {
                base.TestUseDefaultResultFileName = value;
            }
        }

        bool ITestInterface.TestIsReleased
        {
            get
            {
                return base.TestIsReleased;
            }
            
        }

        List<TestParameter> ITestInterface.TestParameters
        {
            get
            {
                return base.TestParameters;
            }
            
        }

        bool ITestInterface.TestMandatorySuccess
        {
            get
            {
                return base.TestMandatorySuccess;
            }
            
        }

        string ITestInterface.TestInfo
        {
            get
            {
                return base.TestInfo;
            }
            
        }

        TimeSpan ITestInterface.TestDuration
        {
            get
            {
                return base.TestDuration;
            }
            
        }

        TimeSpan ITestInterface.TestMinimumConnectionTime
        {
            get
            {
                return base.TestMinimumConnectionTime;
            }

        }

        List<Guid> ITestInterface.MandatoryTests
        {
            get
            {
                return base.MandatoryTests;
            }
        }

        bool ITestInterface.RunningFromUtility
        {
            get
            {
                return base.RunningFromUtility;
            }
            
        }

        string ITestInterface.Notes
        {
            get
            {
                return base.Notes;
            }

            set
            {
                base.Notes = value;
            }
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
        /// The four arguments are passed to the base StartTest unchanged, and its return value is
        /// returned as is.
        /// </summary>
        bool ITestInterface.StartTest(bool FromUtility, bool NewLoop, int LoopIndex, int NumLoops)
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

        /// <summary>
        /// GetExportTemplate prefixes this name with "InjectionZeroTest.", giving
        /// "InjectionZeroTest.InjectionZeroTestTemplateRedux.xlsx".
        /// </summary>
        private static readonly string ASSAY_TEMPLATE_FILE = "InjectionZeroTestTemplateRedux.xlsx";

        /// <summary>
        /// Holds the zero count read from the controller; ResetTest sets it to 1000, above the
        /// starting threshold of 55, so a value that is never replaced would compare as a failure.
        /// </summary>
        private int _zeroCount;
        /// <summary>
        /// Used only as the starting value of the Threshold parameter; the pass/fail decision and
        /// the report read TestParameters[0] instead of this field.
        /// </summary>
        private int _threshold;

        /// <summary>
        /// Sets the fixed identity and metadata, and appends three instrument descriptors to
        /// InstrumentList each time it runs.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Id = new Guid("{EF28DC0B-A9E5-4456-B91C-12C0EA7C9E2B}");
            Version = 1.3;
            Name = "Injection Zero Test";
            Description = "This test will check The zero pressure sensor by calling the appropriate firmware command.";

            MandatorySuccess = true;
            Priority = 6.0;
            Type = "INJECTION";
            InstrumentList.Add(InstrumentDescriptor.InjectionTester);
            InstrumentList.Add(InstrumentDescriptor.XDS19iPlus);
            InstrumentList.Add(InstrumentDescriptor.XDS19i);
            FullTestDescription.Add("This test will check The zero pressure sensor.");
            FullTestDescription.Add("1.Open all valves.");
            FullTestDescription.Add("2.Wait 1 sec.");
            FullTestDescription.Add("3.Close all valves.");
            FullTestDescription.Add("4.Read the zero pressure sensor.");
            NeedUser = false;
            Released = false;
        }
        #region Test Subroutines

        public override void LoadStyles()
        {
            base.LoadStyles();
        }
        public override string GetExportTemplate()
        {
            return "InjectionZeroTest." + ASSAY_TEMPLATE_FILE;
        }

        /// <summary>
        /// Runs the base reset first, then restores the placeholder count before each run.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
            _zeroCount = 1000;
        }

        /// <summary>
        /// The Initialized guard means a repeated call adds no second Threshold parameter, so the
        /// parameter list does not grow between runs.
        /// </summary>
        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            if (Initialized == false)
            {
                base.InitializeTest(Controller, FromUtility);

                _threshold = 55;

                TestParameter parameter = new TestParameter("Threshold", _threshold, 55, 50, 200, "", false);
                TestParameters.Add(parameter);

                // The declared duration matches the one-second wait listed in the full
                // description.
                Duration = TimeSpan.FromSeconds(1);

                // On any instrument other than the XDS19iPlus, the test is marked as not available
                // in the utility.
                if (Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.XDS19iPlus)
                    AvailableInUtility = false;
            }
        }
        public override void DoReport()
        {



            // The FINAL_RESULT defined name gives the report's result cell; the status text goes
            // in its start column and the description goes in column 4 of the same row.
            DefinedNameVal coord = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");

            if (Result == TestResult.Passed)
            {
                // The row is converted to text and parsed back to UInt32 because SetValue takes
                // the row as an unsigned number.
                Xlsxwrapper.SetValue(coord.SheetName, coord.StartColumn, UInt32.Parse(coord.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.Failed)
            {
                Xlsxwrapper.SetValue(coord.SheetName, coord.StartColumn, UInt32.Parse(coord.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.Aborted)
            {
                Xlsxwrapper.SetValue(coord.SheetName, coord.StartColumn, UInt32.Parse(coord.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.NotStarted)
            {
                // NOT STARTED reuses the abort style; any other result, such as NoStatus, writes
                // no status cell, although the description below is still written.
                Xlsxwrapper.SetValue(coord.SheetName, coord.StartColumn, UInt32.Parse(coord.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
            }


            // Column number 4 is converted to its letter label, "D", so the description sits
            // beside the status on the same row.
            Xlsxwrapper.SetValue(coord.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), UInt32.Parse(coord.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);

            //THRESHOLD
            Xlsxwrapper.SetValueForNamedRange("COUNTTHRESHOLD", (int)TestParameters[0].Value, null);

            //ZERO
            if (Result != TestResult.Aborted && Result != TestResult.NotStarted)
            {
                // The count is written only for results other than Aborted and NotStarted, so the
                // report never shows the 1000 placeholder from ResetTest for those results.
                Xlsxwrapper.SetValueForNamedRange("ZEROCOUNT", _zeroCount, null);

            }

        }

        /// <summary>
        /// ResetTest runs before BeginTest so that a stale count from an earlier run cannot carry
        /// into this one.
        /// </summary>
        public override void DoTest(Object Data)
        {
            ResetTest();

            // A true return from BeginTest ends the run at once, so the count is not read and
            // CompleteTest is not called.
            if (BeginTest(true))
                return;

            if (Controller.CartridgeDetected)
            {
                // Only when a cartridge is detected is the user asked to remove it; a true return
                // ends the run before the count is read.
                if (UnloadCartridge(1, 1, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.", true, true, ClientAttentionRequest.ManualCartridgeRemoval, false, true))
                    return;
            }

            // The controller returns an object that is unboxed straight to int, so anything other
            // than a boxed int throws InvalidCastException here.
            _zeroCount = (int)Controller.ControllerInjection.GetSpecialProperty("InjectionZeroTest");


            CompleteTest();
        }
        /// <summary>
        /// Equality passes: with the threshold at 55, a count of 55 gives Passed and a count of 56
        /// gives Failed.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            if (_zeroCount > (int)TestParameters[0].Value)
                return TestResult.Failed;
            else
                return TestResult.Passed;
        }
        /// <summary>
        /// NoStatus gives an empty string; Passed and any other result not listed fall through to
        /// the passed text, which includes the count.
        /// </summary>
        public override string GetResultDescription()
        {
            if (Result == TestResult.NoStatus)
            {
                return "";
            }
            else if (Result == TestResult.Aborted)
            {
                return "Test aborted";
            }
            else if (Result == TestResult.Failed)
            {
                return "Test Failed. The returned zero count = " + _zeroCount.ToString();
            }
            else if (Result == TestResult.NotStarted)
            {
                return "Test not started";
            }
            else
            {
                return "Test Passed. The returned zero count = " + _zeroCount.ToString();
            }
        }

        #endregion

    }
}
