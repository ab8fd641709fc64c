/*
 * Runs an autozero (offset calibration) twice on every available analyte, ten minutes apart,
 * checks each channel's final offset and dark value against limits, and writes the results into an
 * xlsx report. OnImportsSatisfied sets the test's fixed description and allocates the result
 * dictionaries. InitializeTest sets the limits and parameters and subscribes to two background
 * calibration events. DoTest drives the hardware and flips _secondTest between the runs, so that
 * OnCalibrationOffsetSearchData sends each run's search points to _data or _data2.
 * AnalyzeTestResults fills the per-channel delta and pass lists that DoReport later reads, and
 * ResetTest clears all of them between runs of the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Diagnostics;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using Microsoft.Practices.Prism.Events;
using DocumentFormat.OpenXml;
using System.ComponentModel;

namespace AutozeroTest
{
    /// <summary>
    /// Exported through MEF as an ITestInterface, so it is created by composition and gets its
    /// setup in OnImportsSatisfied rather than in a constructor.
    /// </summary>
    [Export(typeof(ITestInterface))]
    [ExportOrderMap("MeasurementSystemTestD")]
    public class AutozeroTest : Test.TestBase.XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {

        /// <summary>
        /// The template name is combined with the namespace in GetExportTemplate to build the full
        /// template name.
        /// </summary>
        private static readonly string ASSAY_TEMPLATE_FILE = "AutozeroTestTemplateRedux.xlsx";

        /// <summary>
        /// Progress counter and total for SetTestProgress. OnCalibrationData advances _position,
        /// and ResetTest recomputes _range from the analyte and channel counts.
        /// </summary>
        private int _position;
        private int _range;

        /// <summary>
        /// Defaults for the four numeric test parameters, set in InitializeTest. After that, the
        /// checks and the report read the values through TestParameters, not these fields.
        /// </summary>
        private int _maxTargetDiff;
        private int _maxOffsetDiff;
        private int _targetOffset;
        private int _targetEmission;

        /// <summary>
        /// False during the first calibration and true during the second. It routes incoming offset
        /// search events to _data or _data2.
        /// </summary>
        private bool _secondTest;

        /// <summary>
        /// Keyed by analyte name, each list holding one entry per channel index. AnalyzeTestResults
        /// fills these, and DoReport only writes an analyte's summary when every dictionary has
        /// that key.
        /// </summary>
        private Dictionary<string, List<bool>> _Success;
        private Dictionary<string, List<int>> _TargetDelta;
        private Dictionary<string, List<int>> _OffsetDelta;
        /// <summary>
        /// Raw offset search points per analyte, with one CalibrationOffsetSearchData per channel:
        /// _data for the first calibration and _data2 for the second.
        /// </summary>
        private Dictionary<string, List<CalibrationOffsetSearchData>> _data;
        private Dictionary<string, List<CalibrationOffsetSearchData>> _data2;
        /// <summary>
        /// Set in InitializeTest to 16 ms times wells per analyte times the analyte count. For
        /// example, 8 wells and 4 analytes give 512 ms.
        /// </summary>
        TimeSpan _allLEDOFFTime;

        /// <summary>
        /// Static, so one lock is shared by every instance of this test, not only this one.
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// Assay created by the instrument type in InitializeTest and installed as the controller's
        /// current assay in DoTest. AnalyzeTestResults and DoReport read its calibrations.
        /// </summary>
        XfeAssay myCurrentAssay;

        /// <summary>
        /// Elapsed wall-clock time of the first and second calibration calls, taken from
        /// DateTime.Now before and after each DoCalibration.
        /// </summary>
        TimeSpan time1;
        TimeSpan time2;
        /// <summary>
        /// Sample tray temperatures read right after each calibration. They go to the TEMPERATURE1
        /// and Temperature2 named ranges in the report.
        /// </summary>
        double Temp1;
        double Temp2;

        #region ITestInterface

        /// <summary>
        /// Explicit interface members that forward to the base test class, so callers going through
        /// ITestInterface see the base values and behaviour.
        /// </summary>
        string ITestInterface.TestName => base.TestName;
        Guid ITestInterface.TestId => base.TestId;
        string ITestInterface.TestDescription => base.TestDescription;
        List<string> ITestInterface.FullTestDescription => base.FullTestDescription;
        List<string> ITestInterface.WhatYouNeed => base.WhatYouNeed;
        string ITestInterface.TestType => base.TestType;
        string ITestInterface.TestResultDescription => base.TestResultDescription;
        TestResult ITestInterface.CurrentTestResult => base.CurrentTestResult;
        TestStatus ITestInterface.CurrentTestStatus => base.CurrentTestStatus;
        Double ITestInterface.TestPriority => TestPriority;
        Boolean ITestInterface.TestNeedUser => TestNeedUser;
        Double ITestInterface.TestVersion => TestVersion;
        Boolean ITestInterface.AvailableInUtility => AvailableInUtility;
        String ITestInterface.TestOutputFileName
        {
            get => base.TestOutputFileName;
            set => base.TestOutputFileName = value;
        }
        bool ITestInterface.TestUseDefaultResultFileName
        {
            get => base.TestUseDefaultResultFileName;
            set => base.TestUseDefaultResultFileName = value;
        }
        Boolean ITestInterface.TestIsReleased => TestIsReleased;
        List<TestParameter> ITestInterface.TestParameters => TestParameters;
        Boolean ITestInterface.TestMandatorySuccess => TestMandatorySuccess;
        string ITestInterface.TestInfo => TestInfo;
        TimeSpan ITestInterface.TestDuration => TestDuration;
        TimeSpan ITestInterface.TestMinimumConnectionTime => TestMinimumConnectionTime;
        List<Guid> ITestInterface.MandatoryTests => MandatoryTests;
        Boolean ITestInterface.RunningFromUtility => RunningFromUtility;
        string ITestInterface.Notes
        {
            get => base.Notes;
            set => Notes = value;
        }
        Boolean ITestInterface.CanStartNextTest()
        {
            return base.CanStartNextTest();
        }
        Boolean ITestInterface.CanStartTest()
        {
            return base.CanStartTest();
        }
        Boolean ITestInterface.StartTest(Boolean FromUtility, Boolean NewLoop = false, int LoopIndex = 0, int NumLoops = 0)
        {
            return base.StartTest(FromUtility, NewLoop, LoopIndex, NumLoops);
        }
        Boolean ITestInterface.ModifyParameter(string Name, Object NewValue)
        {
            return base.ModifyParameter(Name, NewValue);
        }
        Boolean ITestInterface.CreateReport()
        {
            return base.CreateReport();
        }
        Boolean ITestInterface.IsTestCompatible()
        {
            return (base.IsTestCompatible());
        }

        TestParameter ITestInterface.GetParameter(String name)
        {
            return (base.GetParameter(name));
        }

        void ITestInterface.ResendPreviousRequest()
        {
            base.ResendPreviousRequest();
        }
        #endregion

        /// <summary>
        /// MEF calls this once all imports are set. It fills the identity and description, the list
        /// of supported instruments, and the empty result dictionaries. _range is left for
        /// ResetTest, because it needs the controller.
        /// </summary>
        public void OnImportsSatisfied()
        {
            //================  REQUIRED ========================================
            Id = new Guid("{C594F0CE-DCB4-4D14-BEC3-21C164AC49C7}");
            Version = 1.13;
            Name = "Autozero";
            Description = "This test will do an autozero on each channel of each EO boards. It will then analyze the offset values that were found and if they do not respect the validation criteria, an error will be recorded.";
            ShortDescription = "pass/fail test to verify the offset value for each channel are within specification.";
            FullTestDescription.Add("This test will do an autozero on each channel of each board.");
            FullTestDescription.Add("It will then analyze the offset values that were found.");
            FullTestDescription.Add("1.Cover the high‐gain photodiodes and place the DUT in a very dark environment.");
            FullTestDescription.Add("2.Conduct auto‐offset Calibration.");
            FullTestDescription.Add("3.Record the time it took and the temperature.");
            FullTestDescription.Add("4.Wait 10 minutes.");
            FullTestDescription.Add("5.Conduct auto‐offset Calibration.");
            FullTestDescription.Add("6.Record the time it took and the temperature.");
            FullTestDescription.Add("7.Analyze Data.");
            FullTestDescription.Add("8.Save the data.");

            // A mandatory test with priority 17. Duration below is 11 minutes, which covers the
            // 10-minute wait between the two calibrations plus the runs.
            MandatorySuccess = true;
            Priority = 17;
            //=================  OPTIONAL =========================================
            Type = "EO";
            NeedUser = false;
            InstrumentList.Add(InstrumentDescriptor.Platform);
            InstrumentList.Add(InstrumentDescriptor.AqI_FA);
            InstrumentList.Add(InstrumentDescriptor.AqI_EO);
            InstrumentList.Add(InstrumentDescriptor.AqI_SL);
            InstrumentList.Add(InstrumentDescriptor.AqI_SL_IgSA);
            InstrumentList.Add(InstrumentDescriptor.ChLab);
            InstrumentList.Add(InstrumentDescriptor.CoreLab);
            InstrumentList.Add(InstrumentDescriptor.Apex);

            Released = false;

            // Allocated once here and only cleared afterwards, so the Clear calls in ResetTest and
            // the Add calls in AnalyzeTestResults can rely on them being non-null.
            _Success = new Dictionary<string, List<bool>>();
            _TargetDelta = new Dictionary<string, List<int>>();
            _OffsetDelta = new Dictionary<string, List<int>>();
            _data = new Dictionary<string, List<CalibrationOffsetSearchData>>();
            _data2 = new Dictionary<string, List<CalibrationOffsetSearchData>>();

            _position = 0;

            MinimumConnectionTime = TimeSpan.FromMinutes(1);
            Duration = TimeSpan.FromMinutes(11);

        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Adds the two template styles this test uses on top of the ones the base loads. DoReport
        /// looks them up by name in StyleMap.
        /// </summary>
        public override void LoadStyles()
        {
            base.LoadStyles();

            string[] stylenames = { "GRID_CENTER_TITLE", "SLOPEDATA" };

            foreach (string stylename in stylenames) StyleMap.Add(stylename, GetStyleRef(stylename));
        }

        /// <summary>
        /// Builds the template name by putting the namespace and a dot in front of the file name,
        /// for example "AutozeroTest.AutozeroTestTemplateRedux.xlsx".
        /// </summary>
        public override string GetExportTemplate()
        {
            return GetType().Namespace + "." + ASSAY_TEMPLATE_FILE;
        }

        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            // Runs only while not yet Initialized, so the parameter list and the event
            // subscriptions are set up once rather than on every call.
            if (!Initialized)
            {
                base.InitializeTest(Controller, FromUtility);

                myCurrentAssay = Controller.InstrumentType.CreateAssay() as XfeAssay;

                // Limits depend on the caller. From the utility they are 10 (target) and 500
                // (offset). Otherwise they widen to 50 and 2000, and the 50 is marked in the code
                // as the QA value.
                _maxTargetDiff = 10;
                _maxOffsetDiff = 500;
                _targetEmission = 1000;
                if (!FromUtility)
                    _maxOffsetDiff = 2000;

                //QA Value 
                if (!FromUtility)
                    _maxTargetDiff = 50;

                // The target offset depends on the well count: 22750 when there are 8 wells per
                // analyte, and 45500 for any other count.
                if (Controller.ControllerEO.NumWellsPerAnalyte == 8)
                    _targetOffset = 22750;
                else
                    _targetOffset = 45500;

                // The order of the Add calls below fixes the indices used everywhere else: [0]
                // MaximumTargetDifference, [1] MaximumOffsetDifference, [2] TargetOffset, [3]
                // TargetEmission and [4] UseNewCalibration. Reordering them would mix up the
                // limits, the targets and the report cells.
                TestParameters.Clear();
                var optionlist = new List<object>();
                optionlist.Add(true);
                optionlist.Add(false);
                Boolean SelectOption = true;

                TestParameter paramMaximumTargetDifference = new TestParameter("MaximumTargetDifference", _maxTargetDiff, _maxTargetDiff, 5, 100, "NON_FILE", false);
                TestParameter paramMaximumOffsetDifference = new TestParameter("MaximumOffsetDifference", _maxOffsetDiff, _maxOffsetDiff, 100, 5000, "NON_FILE", false);
                TestParameter paramTargetOffset = new TestParameter("TargetOffset", _targetOffset, _targetOffset, 10000, 50000, "NON_FILE", false);
                TestParameter paramTargetEmission = new TestParameter("TargetEmission", _targetEmission, 1000, 1000, 2000, "NON_FILE", false);
                TestParameter paramUseNewCalibration = new TestParameter("UseNewCalibration", SelectOption, true, optionlist, false);

                TestParameters.Add(paramMaximumTargetDifference);
                TestParameters.Add(paramMaximumOffsetDifference);
                TestParameters.Add(paramTargetOffset);
                TestParameters.Add(paramTargetEmission);
                TestParameters.Add(paramUseNewCalibration);
                _allLEDOFFTime = TimeSpan.FromMilliseconds(16 * (Controller.ControllerEO.NumWellsPerAnalyte) * Controller.ControllerEO.GetAvailableAnalytes().Count);
                Duration = TimeSpan.FromMinutes(11);

                // Both handlers run on a background thread, apart from the thread that runs
                // DoTest. That is why the search-data handler takes a lock.
                EventAggregator.GetEvent<CalibrationEvent_BG>().Subscribe(OnCalibrationData, ThreadOption.BackgroundThread);
                EventAggregator.GetEvent<CalibrationOffsetSearchEvent_BG>().Subscribe(OnCalibrationOffsetSearchData, ThreadOption.BackgroundThread);

                AvailableInUtility = false;

            }
        }

        /// <summary>
        /// Writes the final verdict, the description and the parameters first. For aborted or
        /// not-started runs it stops there. Otherwise it writes a per-analyte summary block and
        /// then two raw search-data blocks, one per calibration run.
        /// </summary>
        public override void DoReport()
        {
            var finalresultReference = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");
            if (Result == TestResult.Passed)
            {
                Xlsxwrapper.SetValue(finalresultReference.SheetName, finalresultReference.StartColumn, uint.Parse(finalresultReference.StartRow), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.Failed)
            {
                Xlsxwrapper.SetValue(finalresultReference.SheetName, finalresultReference.StartColumn, uint.Parse(finalresultReference.StartRow), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.Aborted)
            {
                Xlsxwrapper.SetValue(finalresultReference.SheetName, finalresultReference.StartColumn, uint.Parse(finalresultReference.StartRow), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.NotStarted)
            {
                Xlsxwrapper.SetValue(finalresultReference.SheetName, finalresultReference.StartColumn, uint.Parse(finalresultReference.StartRow), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
            }

            // The result description goes into column 4 (D) of the FINAL_RESULT row.
            Xlsxwrapper.SetValue(finalresultReference.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), uint.Parse(finalresultReference.StartRow), ResultDescription, StyleMap["NORMAL_STYLE"]);
            // These casts rely on the index order set in InitializeTest. Note that TARGET_SIGNAL
            // reads index 3 and TARGET_OFFSET reads index 2.
            Xlsxwrapper.SetValueForNamedRange("PARAMETER1", (int)TestParameters[0].Value);
            Xlsxwrapper.SetValueForNamedRange("PARAMETER2", (int)TestParameters[1].Value);
            Xlsxwrapper.SetValueForNamedRange("TARGET_SIGNAL", (int)TestParameters[3].Value);
            Xlsxwrapper.SetValueForNamedRange("TARGET_OFFSET", (int)TestParameters[2].Value);

            if (Result == TestResult.Aborted || Result == TestResult.NotStarted)
                return;

            //results
            DefinedNameVal outputplacereference = Xlsxwrapper.GetDefinedNameByKey("OUTPUTPLACE");
            DefinedNameVal SearchDataref = Xlsxwrapper.GetDefinedNameByKey("RAWSEARCHDATA");
            DefinedNameVal SearchDataref2 = Xlsxwrapper.GetDefinedNameByKey("RAWSEARCHDATA3");

            string SheetName = outputplacereference.SheetName;
            uint RowPointer = uint.Parse(outputplacereference.StartRow);
            // Each analyte in the summary takes nine rows plus one blank row. If it starts at row
            // 10 with 4 channels, it fills rows 10 to 18 and the next analyte starts at row 20. An
            // analyte missing from any of the dictionaries is skipped without using any rows.
            foreach (var _analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                if (_data.ContainsKey(_analyte) && _data2.ContainsKey(_analyte) && _OffsetDelta.ContainsKey(_analyte) && myCurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName.ContainsKey(_analyte) && _TargetDelta.ContainsKey(_analyte) && _Success.ContainsKey(_analyte))
                {
                    AnalyteCalibration reference = myCurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName[_analyte];
                    Xlsxwrapper.SetValue(SheetName, outputplacereference.StartColumn, RowPointer, "Analyte:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(2), RowPointer, _analyte, StyleMap["NORMAL_STYLE"]);
                    RowPointer++;
                    //Channel number  
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        // Channel i goes in column 2+i, so with 4 channels the headers "Ch 1" to
                        // "Ch 4" fill columns B to E.
                        Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), RowPointer, "Ch " + (i + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                    }
                    RowPointer++;
                    //Offset values 
                    Xlsxwrapper.SetValue(SheetName, outputplacereference.StartColumn, RowPointer, "Offset", StyleMap["BOLD_STYLE"]);
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        // The guards against the list lengths leave a cell empty when a
                        // calibration list has fewer entries than the channel count.
                        if (i < reference.OffsetValues.Count())
                        {
                            Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), RowPointer, reference.OffsetValues[i], StyleMap["SLOPEDATA"]);
                        }
                    }
                    RowPointer++;
                    //Offset Delta  
                    Xlsxwrapper.SetValue(SheetName, outputplacereference.StartColumn, RowPointer, "Offset Delta", StyleMap["BOLD_STYLE"]);
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        if (i < _OffsetDelta[_analyte].Count())
                        {
                            Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), RowPointer, _OffsetDelta[_analyte][i], StyleMap["CENTER_GRID_STYLE"]);
                        }
                    }
                    RowPointer++;
                    //Signal values 
                    Xlsxwrapper.SetValue(SheetName, outputplacereference.StartColumn, RowPointer, "Signal", StyleMap["BOLD_STYLE"]);
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        if (i < reference.DarkValues.Count())
                        {
                            Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), RowPointer, reference.DarkValues[i], StyleMap["SLOPEDATA"]);
                        }
                    }
                    RowPointer++;
                    //Signal Delta 
                    Xlsxwrapper.SetValue(SheetName, outputplacereference.StartColumn, RowPointer, "Signal Delta", StyleMap["BOLD_STYLE"]);
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        if (i < _TargetDelta[_analyte].Count())
                        {
                            Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), RowPointer, _TargetDelta[_analyte][i], StyleMap["CENTER_GRID_STYLE"]);
                        }
                    }
                    RowPointer++;
                    //board and channel physical mapping 
                    Xlsxwrapper.SetValue(SheetName, outputplacereference.StartColumn, RowPointer, "Board Channel", StyleMap["BOLD_STYLE"]);
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        // The two mapping rows show, for each channel, the board channel and the
                        // board address from the controller's mapping of analyte to board.
                        Xlsxwrapper.SetValue(finalresultReference.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), RowPointer, Controller.ControllerEO.MapChannelOnBoard(_analyte, i), StyleMap["CENTER_GRID_STYLE"]);
                    }
                    RowPointer++;
                    Xlsxwrapper.SetValue(SheetName, outputplacereference.StartColumn, RowPointer, "Board Address", StyleMap["BOLD_STYLE"]);
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        Xlsxwrapper.SetValue(finalresultReference.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), RowPointer, Controller.ControllerEO.MapBoard(_analyte).ToString(), StyleMap["CENTER_GRID_STYLE"]);
                    }
                    RowPointer++;
                    //result 
                    Xlsxwrapper.SetValue(SheetName, outputplacereference.StartColumn, RowPointer, "Result", StyleMap["BOLD_STYLE"]);
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        // Read without a length check. _Success holds one entry per channel
                        // because AnalyzeTestResults adds exactly NumChannelsPerAnalyte values for
                        // each analyte.
                        if (_Success[_analyte][i])
                        {
                            Xlsxwrapper.SetValue(finalresultReference.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), RowPointer, "PASSED", StyleMap["GRID_GOOD_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.SetValue(finalresultReference.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), RowPointer, "FAILED", StyleMap["GRID_ERROR_STYLE"]);
                        }
                    }
                    // Steps two rows, so there is one blank row between analyte blocks.
                    RowPointer += 2;
                }
            } //end out put place 

            //Raw Search Data. 
            SheetName = SearchDataref.SheetName;
            // maxRowPointer tracks the lowest row written so far, so each analyte's block starts
            // right below the previous analyte's longest channel column.
            RowPointer = uint.Parse(SearchDataref.StartRow);
            uint maxRowPointer = RowPointer;

            Xlsxwrapper.SetValueForNamedRange("TEMPERATURE1", Temp1);
            foreach (var _analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                RowPointer = maxRowPointer;
                Xlsxwrapper.SetValue(SheetName, SearchDataref.StartColumn, RowPointer, "Analyte:", StyleMap["BOLD_STYLE"]);
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(2), RowPointer, _analyte, StyleMap["NORMAL_STYLE"]);

                //time and temperature data 
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(4), RowPointer, time1.Minutes, StyleMap["NORMAL_STYLE"]);
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(5), RowPointer, time1.Seconds, StyleMap["NORMAL_STYLE"]);
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(6), RowPointer, time1.Milliseconds, StyleMap["NORMAL_STYLE"]);

                // Two increments leave one empty row between the analyte line and the column
                // headers.
                RowPointer++;
                RowPointer++;
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(1), RowPointer, "Itteration", StyleMap["GRID_CENTER_TITLE"]);
                var c = 2;
                // Each channel takes a pair of columns, OFFSET then EMISSION. Channel i goes in
                // columns 2+2i and 3+2i, for example B/C for channel 1 and D/E for channel 2.
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(c), RowPointer, "OFFSET " + (i + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                    c++;
                    Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(c), RowPointer, "EMISSION " + (i + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                    c++;
                }
                RowPointer++;
                // RowPointer2 is the first data row. Every channel restarts there, so the channels
                // lie side by side and not one below another.
                var RowPointer2 = RowPointer;
                //write the data 
                c = 2;
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    if (i < _data[_analyte].Count())
                    {
                        // The number of rows for a channel is its number of search iterations.
                        // Column 1 numbers them from 1, and when channels have different lengths
                        // the longer ones rewrite the same numbers.
                        int count = _data[_analyte][i].Emissions.Count();
                        RowPointer = RowPointer2;
                        for (int j = 0; j < count; j++)
                        {
                            Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(1), RowPointer, j + 1, StyleMap["CENTER_GRID_STYLE"]);
                            if (j <= _data[_analyte][i].Offsets.Count)
                            {
                                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(c), RowPointer, _data[_analyte][i].Offsets[j], StyleMap["CENTER_GRID_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(c), RowPointer, "--", StyleMap["CENTER_GRID_STYLE"]);
                            }

                            Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(c + 1), RowPointer, _data[_analyte][i].Emissions[j], StyleMap["CENTER_GRID_STYLE"]);
                            RowPointer++;
                        }
                        // Example: if data starts at row 8 and the longest channel has 6
                        // iterations, RowPointer ends at 14, so the next analyte's "Analyte:" line
                        // goes on row 14.
                        if (RowPointer > maxRowPointer)
                        {
                            maxRowPointer = RowPointer;
                        }
                        c += 2;
                    }
                }


            }



            //Raw Search Data 2
            SheetName = SearchDataref2.SheetName;
            RowPointer = uint.Parse(SearchDataref.StartRow);
            uint maxRowPointer2 = RowPointer;

            // The second block has only one increment before the column headers, so unlike the
            // first block it has no blank row there.
            Xlsxwrapper.SetValueForNamedRange("Temperature2", Temp2);
            foreach (var _analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                RowPointer = maxRowPointer2;
                Xlsxwrapper.SetValue(SheetName, SearchDataref2.StartColumn, RowPointer, "Analyte:", StyleMap["BOLD_STYLE"]);
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(2), RowPointer, _analyte, StyleMap["NORMAL_STYLE"]);

                //time and temperature data 
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(4), RowPointer, time2.Minutes, StyleMap["NORMAL_STYLE"]);
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(5), RowPointer, time2.Seconds, StyleMap["NORMAL_STYLE"]);
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(6), RowPointer, time2.Milliseconds, StyleMap["NORMAL_STYLE"]);

                RowPointer++;
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(1), RowPointer, "Itteration", StyleMap["GRID_CENTER_TITLE"]);
                var c = 2;
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(c), RowPointer, "OFFSET " + (i + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                    c++;
                    Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(c), RowPointer, "EMISSION " + (i + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                    c++;
                }
                RowPointer++;
                //write the data 
                var RowPointer2 = RowPointer;
                c = 2;
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    if (i < _data2[_analyte].Count())
                    {
                        int count = _data2[_analyte][i].Emissions.Count();
                        RowPointer = RowPointer2;
                        for (int j = 0; j < count; j++)
                        {
                            Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(1), RowPointer, j + 1, StyleMap["CENTER_GRID_STYLE"]);
                            if (j <= _data2[_analyte][i].Offsets.Count)
                            {
                                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(c), RowPointer, _data2[_analyte][i].Offsets[j], StyleMap["CENTER_GRID_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(c), RowPointer, "--", StyleMap["CENTER_GRID_STYLE"]);
                            }

                            Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(c + 1), RowPointer, _data2[_analyte][i].Emissions[j], StyleMap["CENTER_GRID_STYLE"]);
                            RowPointer++;
                        }
                        if (RowPointer > maxRowPointer2)
                        {
                            maxRowPointer2 = RowPointer;
                        }
                        c += 2;
                    }
                }


            }

        }
        /// <summary>
        /// The order of steps is: turn off the LEDs, move the stack and close the hinge, set the
        /// autozero targets, calibrate, wait 10 minutes, clear the assay, calibrate again. Every
        /// exit after SetAutozeroParameters puts back the saved defaults.
        /// </summary>
        public override void DoTest(object Data)
        {
            // BeginTest returning true ends the test before any hardware is touched.
            if (BeginTest(true))
                return;

            // Reset before the first calibration so its search events go into _data.
            _secondTest = false;
            Controller.CurrentAssay = myCurrentAssay;
            //save the current autozero parameters and then restore them afterwards 
            int defaultAutozero = (int)Controller.CalibrationConfig.AutozeroDefault;
            int defaultTarget = (int)Controller.CalibrationConfig.DarkTarget;
            try
            {
                // A GoTo that returns true ends the run here. The autozero parameters have not
                // been changed yet, so there is nothing to restore.
                Controller.ControllerEO.AllLEDOff();
                //move to calibration stack . 
                if (GoTo(MotorAxis.Stack, MotorPosition.CalibrationStack, _position, _range))
                    return;
                //close the hinge 
                if (GoTo(MotorAxis.Hinge, MotorPosition.Closed, _position, _range))
                    return;

            }
            catch (System.Exception exp)
            {
                CompleteTest(TestResult.Failed, "Exception was thrown during test preparation");
                return;
            }

            try
            {
                // The calibration targets come from TargetOffset (index 2) and TargetEmission
                // (index 3). The last argument of DoCalibration passes the UseNewCalibration
                // choice (index 4).
                Controller.SetAutozeroParameters((int)TestParameters[2].Value, (int)TestParameters[3].Value);
                DateTime dt1 = DateTime.Now;
                // A true return from DoCalibration is treated as failure: the defaults are
                // restored and the test ends as Aborted.
                if (Controller.DoCalibration(Controller.ControllerEO.GetAvailableAnalytes(),
                    true,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    true,
                    (bool)TestParameters[4].Value))
                {
                    Controller.SetAutozeroParameters(defaultAutozero, defaultTarget);
                    CompleteTest(TestResult.Aborted, "The calibration was not successful.");
                    return;
                }
                DateTime dt2 = DateTime.Now;
                time1 = dt2 - dt1;
            }
            catch (System.Exception)
            {
                CompleteTest(TestResult.Aborted, "Exception was thrown during calibration");
                Controller.SetAutozeroParameters(defaultAutozero, defaultTarget);
                return;
            }

            // Read after the first calibration finishes, so Temp1 goes with time1.
            Temp1 = Controller.ControllerTemperature.CurrentSampleTrayTemperature;

            if (CheckAbort())
            {
                Controller.SetAutozeroParameters(defaultAutozero, defaultTarget);
                return;
            }

            // A true return from the ten-minute WaitFor ends the test, with the defaults restored
            // first.
            if (WaitFor(TimeSpan.FromMinutes(10), 1000, 1000))
            {
                Controller.SetAutozeroParameters(defaultAutozero, defaultTarget);
                return;
            }

            //clear the assay
            AssayHelper.ClearAssay(myCurrentAssay, true, true);
            //set the boolean so we know that now we are reading the second set of data 
            _secondTest = true;
            //run the autozero again 

            try
            {
                // This second run uses the same autozero targets set before the first run. Its
                // events land in _data2 because _secondTest is now true.
                DateTime dt1 = DateTime.Now;
                if (Controller.DoCalibration(Controller.ControllerEO.GetAvailableAnalytes(),
                    true,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    true,
                    (bool)TestParameters[4].Value))
                {
                    Controller.SetAutozeroParameters(defaultAutozero, defaultTarget);
                    CompleteTest(TestResult.Aborted, "The calibration was not successful.");
                    return;
                }
                DateTime dt2 = DateTime.Now;
                time2 = dt2 - dt1;
            }
            catch (System.Exception)
            {
                CompleteTest(TestResult.Aborted, "Exception was thrown during calibration");
                Controller.SetAutozeroParameters(defaultAutozero, defaultTarget);
                return;
            }

            Temp2 = Controller.ControllerTemperature.CurrentSampleTrayTemperature;

            // Defaults are restored before CompleteTest on the normal path too.
            Controller.SetAutozeroParameters(defaultAutozero, defaultTarget);
            CompleteTest();
        }

        /// <summary>
        /// Clears the assay and every result dictionary and restarts progress. This matters because
        /// AnalyzeTestResults uses Dictionary.Add, which throws on a key already present, so a
        /// second analysis needs the clear first.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
            if (myCurrentAssay != null)
            {
                AssayHelper.ClearAssay(myCurrentAssay, false, true);
            }

            _position = 0;
            // The progress total is analytes times channels times two. For example, 4 analytes
            // with 4 channels give 32.
            _range = Controller.ControllerEO.GetAvailableAnalytes().Count * Controller.ControllerEO.NumChannelsPerAnalyte * 2;
            _Success.Clear();
            _TargetDelta.Clear();
            _OffsetDelta.Clear();

            _data.Clear();
            _data2.Clear();

        }


        /// <summary>
        /// Reads the calibrations the assay holds after both runs. For each channel it records the
        /// offset delta and dark (signal) delta and a pass flag, and any single failing channel
        /// makes the whole result Failed.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            var ret_upload = TestResult.Passed;

            foreach (var _analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {

                AnalyteCalibration reference = myCurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName[_analyte];


                List<bool> success = new List<bool>();
                List<int> targetDelta = new List<int>();
                List<int> offsetDelta = new List<int>();

                _Success.Add(_analyte, success);
                _TargetDelta.Add(_analyte, targetDelta);
                _OffsetDelta.Add(_analyte, offsetDelta);
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {

                    // Example: with 8 wells the target offset is 22750. An offset of 23000 gives a
                    // delta of 250, and a dark value of 1040 against a target of 1000 gives 40.
                    // From the utility, 250 ≤ 500 passes the offset check but 40 > 10 fails the
                    // channel.
                    int OffsetDiff = reference.OffsetValues[i] - (int)TestParameters[2].Value;
                    int DarkDiff = reference.DarkValues[i] - (int)TestParameters[3].Value;

                    _TargetDelta[_analyte].Add(DarkDiff);
                    _OffsetDelta[_analyte].Add(OffsetDiff);
                    // The offset limit (index 1) is checked before the dark limit (index 0).
                    // Either one alone marks the channel false, and both deltas are stored
                    // whatever the outcome.
                    if (Math.Abs(OffsetDiff) > (int)TestParameters[1].Value)
                    {
                        ret_upload = TestResult.Failed;
                        _Success[_analyte].Add(false);
                    }
                    else if (Math.Abs(DarkDiff) > (int)TestParameters[0].Value)
                    {
                        ret_upload = TestResult.Failed;
                        _Success[_analyte].Add(false);
                    }
                    else
                    {
                        _Success[_analyte].Add(true);
                    }

                }
            }

            return ret_upload;
        }

        /// <summary>
        /// Anything other than Unknown, Aborted or Failed, including NotStarted, gives the
        /// all-passed message.
        /// </summary>
        public override string GetResultDescription()
        {
            if (Result == TestResult.Unknown)
                return "";

            if (Result == TestResult.Aborted)
                return "Test aborted";
            else if (Result == TestResult.Failed)
                return "Some channels failed the Autozero Test.";
            else
                return "All channels passed the Autozero Test.";

        }

        /// <summary>
        /// Advances progress once per Setup-step event for each analyte, and ignores events
        /// whenever the test is not Running.
        /// </summary>
        private void OnCalibrationData(CalibrationEventData obj)
        {
            if (Status != TestStatus.Running)
                return;

            if (obj.Step == CalibrationStep.Setup && Status == TestStatus.Running)
            {
                _position++;
                SetTestProgress("Autozero " + obj.Analyte, _position, _range);
            }
        }

        /// <summary>
        /// Appends one search point (emission and offset) to the channel's entry for the current
        /// run. The Emissions and Offsets lists therefore grow in pairs and keep the same length.
        /// </summary>
        private void OnCalibrationOffsetSearchData(CalibrationOffsetSearchEventData obj)
        {
            if (Status != TestStatus.Running)
                return;

            lock (lockObject)
            {



                // _secondTest picks the target dictionary. DoTest sets it between the two
                // calibrations, so events from the first run that arrive late could be counted in
                // the second set.
                if (!_secondTest)
                {

                    // The list for an analyte is created the first time one of its events arrives,
                    // with one entry per channel. obj.Channel is then used as a zero-based index
                    // into it, so it must be below NumChannelsPerAnalyte.
                    if (!_data.ContainsKey(obj.Analyte))
                    {
                        List<CalibrationOffsetSearchData> TestforObject = new List<CalibrationOffsetSearchData>();
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            TestforObject.Add(new CalibrationOffsetSearchData(i));
                        }

                        _data.Add(obj.Analyte, TestforObject);
                    }

                    _data[obj.Analyte][obj.Channel].Emissions.Add(obj.Emission);
                    _data[obj.Analyte][obj.Channel].Offsets.Add(obj.Offset);


                }
                else
                {
                    if (!_data2.ContainsKey(obj.Analyte))
                    {
                        List<CalibrationOffsetSearchData> TestforObject = new List<CalibrationOffsetSearchData>();
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            TestforObject.Add(new CalibrationOffsetSearchData(i));
                        }

                        _data2.Add(obj.Analyte, TestforObject);
                    }

                    _data2[obj.Analyte][obj.Channel].Emissions.Add(obj.Emission);
                    _data2[obj.Analyte][obj.Channel].Offsets.Add(obj.Offset);

                }

            }
        }
    }
}
