/*
 * Runs a leak check on the injection system as a test plug-in that MEF exports as ITestInterface;
 * when imports are satisfied it fills in its metadata and creates its shared sample buffers.
 * InitializeTest builds four parameters, and DoTest, AnalyzeTestResults and DoReport read them by
 * list index, so their order matters. DoTest sets the valves, pressurizes, stops the compressor,
 * samples pressure at the read interval until the wait time ends, then cycles the valves. The
 * start-minus-end loss decides pass or fail and, with the samples, feeds the workbook report and
 * the result message.
 */
using DocumentFormat.OpenXml;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using Test.TestBase;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace HoldingPressureTest
{
    [Export(typeof(ITestInterface))]
    [ExportOrderMap("OverallSystemTest3")]
    public class HoldingPressureTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// These fields only seed the parameter defaults in InitializeTest; runs read
        /// TestParameters, so changing them after initialization does not affect a run.
        /// </summary>
        double _targetPressure { get; set; }
        double _maximumLoss { get; set; }
        int _duration { get; set; }
        int _interval { get; set; }
        /// <summary>
        /// Start minus end pressure, so a positive value means pressure dropped; ResetTest zeroes
        /// it and DoTest sets it.
        /// </summary>
        double _pressureLoss { get; set; }
        double _startPressure { get; set; }
        double _endPressure { get; set; }

        /// <summary>
        /// Private and never Set anywhere, so each Reset followed by WaitOne(timeout) pauses for
        /// the full timeout.
        /// </summary>
        EventWaitHandle _waitHandle;
        /// <summary>
        /// Parallel lists: entry i of the times pairs with entry i of the readings, and DoReport
        /// indexes _pressureData by the position in _pressureTime, so both must grow together.
        /// </summary>
        List<TimeSpan> _pressureTime;
        List<double> _pressureData;

        #region properties
        /// <summary>
        /// Explicit interface members forward to the inherited base-class members.
        /// </summary>
        string ITestInterface.TestName => TestName;
        Guid ITestInterface.TestId => TestId;
        string ITestInterface.TestDescription => TestDescription;
        List<string> ITestInterface.FullTestDescription => FullTestDescription;
        List<string> ITestInterface.WhatYouNeed => WhatYouNeed;
        string ITestInterface.TestType => TestType;
        string ITestInterface.TestResultDescription => TestResultDescription;
        TestResult ITestInterface.CurrentTestResult => CurrentTestResult;
        TestStatus ITestInterface.CurrentTestStatus => CurrentTestStatus;
        double ITestInterface.TestPriority => TestPriority;
        bool ITestInterface.TestNeedUser => TestNeedUser;
        double ITestInterface.TestVersion => TestVersion;
        bool ITestInterface.AvailableInUtility => AvailableInUtility;
        string ITestInterface.TestOutputFileName { get => TestOutputFileName; set => TestOutputFileName = value; }
        bool ITestInterface.TestUseDefaultResultFileName { get => TestUseDefaultResultFileName; set => TestUseDefaultResultFileName = value; }
        bool ITestInterface.TestIsReleased => TestIsReleased;
        List<TestParameter> ITestInterface.TestParameters => TestParameters;
        bool ITestInterface.TestMandatorySuccess => TestMandatorySuccess;
        string ITestInterface.TestInfo => TestInfo;
        TimeSpan ITestInterface.TestDuration => TestDuration;
        TimeSpan ITestInterface.TestMinimumConnectionTime => TestMinimumConnectionTime;
        List<Guid> ITestInterface.MandatoryTests => MandatoryTests;
        bool ITestInterface.RunningFromUtility => RunningFromUtility;
        string ITestInterface.Notes { get => Notes; set => Notes = value; }
        #endregion properties

        #region interface methods
        bool ITestInterface.CanStartNextTest() => CanStartNextTest();
        bool ITestInterface.CanStartTest() => CanStartTest();
        bool ITestInterface.StartTest(bool FromUtility, bool NewLoop = false, int LoopIndex = 0, int NumLoops = 0) => StartTest(FromUtility, NewLoop, LoopIndex, NumLoops);
        bool ITestInterface.ModifyParameter(string Name, object NewValue) => ModifyParameter(Name, NewValue);
        bool ITestInterface.CreateReport() => CreateReport();
        bool ITestInterface.IsTestCompatible() => IsTestCompatible();
        TestParameter ITestInterface.GetParameter(string name) => GetParameter(name);
        void ITestInterface.ResendPreviousRequest() => ResendPreviousRequest();
        #endregion interface methods

        #region constants
        /// <summary>
        /// GetExportTemplate prefixes this with "HoldingPressureTest." to form the template name.
        /// </summary>
        static readonly string ASSAY_TEMPLATE_FILE = "HoldingPressureTestTemplateRedux.xlsx";
        #endregion constants

        /// <summary>
        /// Called by MEF after composition; sets identity, descriptive text, the compatible
        /// instruments and a 10 s duration, and creates the wait handle and sample lists before any
        /// run uses them.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Id = new Guid("{68FDFB93-896A-49F5-88E0-175D0C7EB28E}");
            Version = 1.4;
            Name = "Holding Pressure";
            Description = "This test will check if there is any leak in the injection system.";
            ShortDescription = "verifies the injection system does not have any leaks.";
            MandatorySuccess = true;
            Priority = 5;

            Type = "INJECTION";
            FullTestDescription.Add("This test will check if there is any leak in the injection system.");
            FullTestDescription.Add("1.Close all valves.");
            FullTestDescription.Add("2.Bring pressure to TARGETPRESSURE.");
            FullTestDescription.Add("3.Wait for a specified WAITTIME.");
            FullTestDescription.Add("4.Record the pressure loss during this period of time.");
            FullTestDescription.Add("5.Open all valves and wait 1 sec to be sure pressure is back to 0.");

            NeedUser = false;
            InstrumentList.Add(InstrumentDescriptor.LNA1);
            InstrumentList.Add(InstrumentDescriptor.LNA2);
            InstrumentList.Add(InstrumentDescriptor.LNA3);
            InstrumentList.Add(InstrumentDescriptor.LNA4);
            InstrumentList.Add(InstrumentDescriptor.LNAII);
            InstrumentList.Add(InstrumentDescriptor.LNCA);
            InstrumentList.Add(InstrumentDescriptor.R_VUE);
            InstrumentList.Add(InstrumentDescriptor.TWISTER_SCAN);
            Released = false;

            // Manual-reset and created unsignaled.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

            _pressureTime = new List<TimeSpan>();
            _pressureData = new List<double>();
            Duration = TimeSpan.FromSeconds(10);
        }

        public override void LoadStyles()
        {
            base.LoadStyles();
        }

        public override string GetExportTemplate()
        {
            return "HoldingPressureTest." + ASSAY_TEMPLATE_FILE;
        }

        public override void ResetTest()
        {
            base.ResetTest();
            // Clearing the samples keeps rows from an earlier run out of the next report.
            _pressureTime.Clear();
            _pressureData.Clear();

            _pressureLoss = 0;
            Duration = TimeSpan.FromSeconds(10);
        }

        public override void DoReport()
        {
            // FINAL_RESULT locates the verdict cell; results other than the four checked here
            // leave that cell unwritten.
            var range = (DefinedNameVal)Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");
            if (Result == TestResult.PASS)
            {
                Xlsxwrapper.SetValue(range.SheetName, range.StartColumn, uint.Parse(range.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.FAIL)
            {
                Xlsxwrapper.SetValue(range.SheetName, range.StartColumn, uint.Parse(range.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.DEVICE_ABORTED)
            {
                Xlsxwrapper.SetValue(range.SheetName, range.StartColumn, uint.Parse(range.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.DEVICE_NOT_STARTED)
            {
                Xlsxwrapper.SetValue(range.SheetName, range.StartColumn, uint.Parse(range.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
            }

            // The description goes in column 4 (D) of the verdict row.
            Xlsxwrapper.SetValue(range.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), uint.Parse(range.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);

            // Indexes follow InitializeTest's order: 0 target pressure, 1 maximum loss, 2 wait
            // time, 3 read interval; the casts expect the double and int values stored there.
            Xlsxwrapper.SetValueForNamedRange("TPRESSURE", (double)TestParameters[0].Value, null);
            Xlsxwrapper.SetValueForNamedRange("TIME", (int)TestParameters[2].Value, null);
            Xlsxwrapper.SetValueForNamedRange("INTERVAL", (int)TestParameters[3].Value, null);
            Xlsxwrapper.SetValueForNamedRange("LOSS", (double)TestParameters[1].Value, null);

            // Aborted or not-started runs stop here, so no measured pressures or samples are
            // written.
            if (Result == TestResult.DEVICE_ABORTED || Result == TestResult.DEVICE_NOT_STARTED)
                return;

            Xlsxwrapper.SetValueForNamedRange("STARTPRESSURE", Math.Round(_startPressure, 2), null);
            Xlsxwrapper.SetValueForNamedRange("ENDPRESSURE", Math.Round(_endPressure, 2), null);
            Xlsxwrapper.SetValueForNamedRange("PRESSURELOSS", Math.Round(_pressureLoss, 2), null);

            // OUTPUT gives the first data row; each sample fills one row with elapsed milliseconds
            // in column A and pressure rounded to 2 decimals in column B.
            range = (DefinedNameVal)Xlsxwrapper.GetDefinedNameByKey("OUTPUT");
            string sheet_name = range.SheetName;
            uint row = uint.Parse(range.StartRow);

            var index = 0;
            foreach (var item in _pressureTime)
            {
                Xlsxwrapper.SetValue(sheet_name, OpenXMLUtil.ColumnNumberToLabel(1), row, item.TotalMilliseconds, StyleMap["CENTER_GRID_STYLE"]);
                Xlsxwrapper.SetValue(sheet_name, OpenXMLUtil.ColumnNumberToLabel(2), row, Math.Round(_pressureData[index], 2), StyleMap["CENTER_GRID_STYLE"]);
                index++;
                row++;
            }
        }

        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            // Runs only while Initialized is false, so later calls keep the existing parameters
            // and any modified values.
            if (!Initialized)
            {
                base.InitializeTest(Controller, FromUtility);

                _targetPressure = 6;
                _maximumLoss = 0.5;
                _duration = 2000;
                _interval = 100;

                // The add order fixes the indexes 0 to 3 used elsewhere in this class.
                TestParameters.Clear();
                TestParameter param1 = new TestParameter("TargetPressure", _targetPressure, 6.0, 0.5, 8.0, "PSI", false);
                TestParameter param2 = new TestParameter("MaximumPressureLoss", _maximumLoss, 0.5, 0.1, 2.0, "PSI", false);
                TestParameter param3 = new TestParameter("WaitTime", _duration, 2000, 500, 5000, "ms", false);
                TestParameter param4 = new TestParameter("ReadInterval", _interval, 100, 50, 5000, "ms", false);
                TestParameters.Add(param1);
                TestParameters.Add(param2);
                TestParameters.Add(param3);
                TestParameters.Add(param4);

                Duration = TimeSpan.FromSeconds(10);

                // The name captures the target at this point, e.g. "Holding Pressure Test (6
                // PSI)"; later parameter changes do not rename it.
                Name = "Holding Pressure Test (" + this.TestParameters[0].Value.ToString() + " PSI)";

                // The test stays available in the utility only on LNA4, LNA1 or LNCA instruments.
                if (Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.LNA4 &&
                    Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.LNA1 &&
                    Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.LNCA)
                {
                    base.AvailableInUtility = false;
                }
            }
        }

        public override void DoTest(object Data)
        {
            // A true result from BeginTest ends the run before any hardware is touched.
            if (BeginTest(true))
                return;

            // A detected cartridge must be removed first; a true return from UnloadCartridge ends
            // the run.
            if (Controller.CartridgeDetected)
            {
                if (UnloadCartridge(1, 1, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.", true, true, ClientAttentionRequest.OVERALL_SYSTEM_TEST3_REMOVE_INTERFACE, false, true))
                    return;
            }

            // With 8 wells per analyte a special property named "InjectionZeroTest" is requested;
            // its return value is not used.
            if (Controller.ControllerEO.NumWellsPerAnalyte == 8)
            {
                Controller.ControllerInjection.GetSpecialProperty("InjectionZeroTest");
            }

            // The previous setpoint is saved so the failure path, both abort paths and the normal
            // end all restore it.
            double prevTargetPressure = Controller.ControllerInjection.InjectionPressure;
            Controller.ControllerInjection.InjectionPressure = (double)TestParameters[0].Value;

            // All valves (-1) are set to false, then the compressor runs; WaitForInjectionPressure
            // blocks until the setpoint is reached or throws.
            Controller.ControllerInjection.SetValveStatus(-1, false);
            Controller.ControllerInjection.CompressorStatus = true;

            try
            {
                Controller.ControllerInjection.WaitForInjectionPressure();
            }
            catch (Exception ex)
            {
                // On failure the compressor is also switched off, but the valves keep the state
                // set above.
                CompleteTest(TestResult.FAIL, "Target pressure not reached - " + ex.Message);
                Controller.ControllerInjection.InjectionPressure = prevTargetPressure;
                Controller.ControllerInjection.CompressorStatus = false;
                return;
            }

            // Stopping the compressor before the first reading means any later drop comes only
            // from the sealed system.
            Controller.ControllerInjection.CompressorStatus = false;

            _startPressure = Controller.ControllerInjection.Pressure;

            if (CheckAbort())
            {
                Controller.ControllerInjection.InjectionPressure = prevTargetPressure;
                return;
            }

            // Elapsed time is checked before each sample, so none is taken at or past the wait
            // time; with 2000 ms and 100 ms the samples fall near 0, 100 … 1900 ms, about 20 rows,
            // each gap being the interval plus the read time.
            DateTime start = DateTime.Now;
            while (true)
            {
                TimeSpan time = DateTime.Now - start;

                if (time.TotalMilliseconds >= (int)TestParameters[2].Value)//waitTime
                    break;

                _pressureTime.Add(time);
                _pressureData.Add(Controller.ControllerInjection.Pressure);
                _waitHandle.Reset();
                // Pauses for the read interval between samples.
                _waitHandle.WaitOne((int)TestParameters[3].Value);//read time

                // On abort only the setpoint is restored here.
                if (CheckAbort())
                {
                    Controller.ControllerInjection.InjectionPressure = prevTargetPressure;
                    return;
                }
            }

            // The end pressure is a fresh reading after the loop, not the last stored sample.
            _endPressure = Controller.ControllerInjection.Pressure;
            // Example: start 6.02, end 5.71 gives a loss of 0.31.
            _pressureLoss = _startPressure - _endPressure;

            Controller.ControllerInjection.InjectionPressure = prevTargetPressure;
            // Valves go to true for 2 s and then back to false.
            Controller.ControllerInjection.SetValveStatus(-1, true);

            _waitHandle.Reset();
            _waitHandle.WaitOne(2000);
            Controller.ControllerInjection.SetValveStatus(-1, false);
            CompleteTest();

            return;

        }

        public override TestResult AnalyzeTestResults()
        {
            // Uses >=, so a loss equal to the limit fails (0.5 against 0.5 is FAIL) while a
            // pressure rise gives a negative loss and passes.
            if (_pressureLoss >= (double)TestParameters[1].Value)
                return TestResult.FAIL;
            return TestResult.PASS;
        }

        /// <summary>
        /// Runs the base abort first, then the same valve cycle as the normal end: true, a 2 s
        /// pause, false.
        /// </summary>
        public override void TestAbortTask()
        {
            base.TestAbortTask();
            Controller.ControllerInjection.SetValveStatus(-1, true);
            _waitHandle.Reset();
            _waitHandle.WaitOne(2000);
            Controller.ControllerInjection.SetValveStatus(-1, false);
        }

        public override string GetResultDescription()
        {
            string ret = string.Empty;
            // NOT_STARTED (DEVICE_NOT_STARTED is the same verdict) returns an empty string.
            // Results other than abort and fail fall through to the pass message.
            if (Result == TestResult.NOT_STARTED)
                return "";
            // Messages report the loss rounded to 2 decimals, e.g. "The test passed. The pressure
            // loss was 0.31".
            if (Result == TestResult.DEVICE_ABORTED)
                return "Test aborted";
            else if (Result == TestResult.FAIL)
                ret = "The test failed. The pressure loss was " + Math.Round(_pressureLoss, 2).ToString();
            else
                ret = "The test passed. The pressure loss was " + Math.Round(_pressureLoss, 2).ToString();
            return ret;
        }
    }
}
