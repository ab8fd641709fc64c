/*
 * Runs an amplifier rise-time check on every channel of every analyte and writes the outcome into
 * a spreadsheet template. InitializeTest builds the parameter list once, in a fixed order that the
 * other methods read by position. DoTest moves the stage and runs a calibration, during which
 * OnCalibrationData records autozero offsets and emissions from a background thread. It then has
 * the firmware capture one sample trace per channel into _testData. AnalyzeTestResults creates
 * per-channel result lists, registers them in the result dictionaries and has EstimateSettlingtime
 * fill them with a drift-line fit, two rise-time estimates and an overshoot figure. DoReport reads
 * those dictionaries into the template, and ResetTest empties them so the next run's Add calls do
 * not meet existing keys.
 */
using DocumentFormat.OpenXml;
using Microsoft.Practices.Prism.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Test.TestBase;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

namespace HighGainRiseTimeTest
{
    /// <summary>
    /// Exported through MEF as an ITestInterface so that a composing host discovers it.
    /// OnImportsSatisfied runs after composition and sets the identity, the metadata and the result
    /// dictionaries before any other member is used.
    /// </summary>
    [Export(typeof(ITestInterface))]
    [ExportOrderMap("MeasurementSystemTestH")]
    public class HighGainRiseTimeTestt : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Progress counter shared by the capture wait loop in DoTest and by OnCalibrationData,
        /// which runs on a background thread. Both advance it by one per step against _range, and
        /// DoTest and ResetTest set it back to 0.
        /// </summary>
        private int _position;
        /// <summary>
        /// Total progress steps, computed in DoTest from the analyte and channel counts. It covers
        /// both the capture waits and one autozero event per channel per analyte.
        /// </summary>
        private int _range;
        private static readonly string ASSAY_TEMPLATE_FILE = "HighGainRiseTimeTestTemplateRedux.xlsx";

        /// <summary>
        /// Seeds TestParameters[0]; the capture reads the DAC delta from the parameter, not from
        /// this field.
        /// </summary>
        private int _DACDelta;
        /// <summary>
        /// Samples captured per channel, reloaded from TestParameters[1] in InitializeTest, DoTest
        /// and ResetTest. EstimateSettlingtime scans samples 0 to 200 for the rise and fits the
        /// drift line from sample 201 up to this count, so each channel's trace is read at least up
        /// to sample 200.
        /// </summary>
        private int _numSamples;
        /// <summary>
        /// Firmware ticks between samples. Each tick is 5 ms, so the default 2 gives one sample per
        /// 10 ms, and the analysis turns sample indices into seconds by multiplying by 0.005 and
        /// this value.
        /// </summary>
        private int _numTicksBetweenSamples;
        /// <summary>
        /// These limits seed the matching TestParameters entries. EstimateSettlingtime reads the
        /// limits back from TestParameters by index rather than from these fields.
        /// </summary>
        private double _driftLimit;
        private double _riseTimeLimit;
        private int _countsFromFlat;
        private int _overshootLimit;
        private int _riseTimeMovAvgSize;
        /// <summary>
        /// Nominal median and allowed distance from it. AnalyzeTestResults reloads them from
        /// TestParameters[9] and [10], and DoReport grades the drift median with whatever values
        /// they hold after analysis.
        /// </summary>
        private int _nominalCounts;
        private int _countsFromNominal;
        /// <summary>
        /// Allowed choices for the rise-time moving-average window. All are odd, so each window is
        /// centred on one sample.
        /// </summary>
        private readonly List<object> _list1 = new List<object> { 5, 7, 9, 11, 13 };
        private int _overshootMovAvgSize;
        /// <summary>
        /// Allowed choices for the overshoot moving-average window, also all odd.
        /// </summary>
        private readonly List<object> _list2 = new List<object> { 3, 5, 7 };

        /// <summary>
        /// Raw trace per analyte: one list of counts per logical channel, in channel order. DoTest
        /// adds an analyte only when every one of its channels returned a full capture.
        /// </summary>
        Dictionary<String, List<List<long>>> _testData;
        /// <summary>
        /// Per-analyte, per-channel results. AnalyzeTestResults creates each list with one entry
        /// per channel and registers it here, then EstimateSettlingtime writes into it by channel
        /// index.
        /// </summary>
        private Dictionary<String, List<double>> _driftSlope;
        private Dictionary<String, List<double>> _driftOffset;
        private Dictionary<String, List<double>> _driftMedian;
       
        /// <summary>
        /// Rise time in seconds from the scan against the drift median.
        /// </summary>
        private Dictionary<String, List<double>> _driftRiseMedian;

        /// <summary>
        /// Drift pass flags. The overall flag for a channel is cleared when its drift,
        /// moving-average or overshoot check fails.
        /// </summary>
        private Dictionary<String, List<bool>> _driftTestResults;
        private Dictionary<String, List<bool>> _overallSettlingTestResults;        
        private Dictionary<String, List<bool>> _riseMedianTestResult;

        /// <summary>
        /// Moving-average results: whether a point where the average stops rising was found in
        /// range, the average level there, the rise time derived from it, and that rise time's pass
        /// flag.
        /// </summary>
        private Dictionary<String, List<bool>> _MovAvgDeritiveTestResult;
        private Dictionary<String, List<double>> _MovAvgValBaseOnZeroDerv;
        /// <summary>
        /// Index one past the first non-rising point of the moving average. EstimateSettlingtime
        /// overwrites it for every channel it analyses.
        /// </summary>
        private int _LocationOfZeroDerivative;
        private Dictionary<String, List<double>> _RiseTimeBasedOnMovAvg;
        private Dictionary<String, List<bool>> _MovAvg_RT_TestResult;

        /// <summary>
        /// Peak of the overshoot moving average minus the drift median, and its pass flag.
        /// </summary>
        private Dictionary<String, List<double>> _MeasuredOvershoot;
        private Dictionary<String, List<bool>> _OverShootTestResult;

        /// <summary>
        /// Per analyte, per board channel values from the autozero calibration step. The event's
        /// SetValue goes into offsets and its OutputValue into emissions.
        /// </summary>
        private Dictionary<String, List<long>> _Offsets;
        private Dictionary<String, List<long>> _Emissions;

        /// <summary>
        /// Lockout time for every LED, at 16 ms per well per analyte.
        /// </summary>
        private TimeSpan _allLEDOFFTime;

        private readonly EventWaitHandle _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        #region ITestInterface Members

        /// <summary>
        /// The explicit ITestInterface members forward each property and call to the like-named
        /// member. Callers holding the interface therefore see the same state as the class itself.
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

        bool ITestInterface.CanStartNextTest()
        {
            return CanStartNextTest();
        }

        bool ITestInterface.CanStartTest()
        {
            return CanStartTest();
        }

        bool ITestInterface.StartTest(bool FromUtility, bool NewLoop = false, int LoopIndex = 0, int NumLoops = 0)
        {
            return StartTest(FromUtility, NewLoop, LoopIndex, NumLoops);
        }

        bool ITestInterface.ModifyParameter(string Name, object NewValue)
        {
            return ModifyParameter(Name, NewValue);
        }

        bool ITestInterface.CreateReport()
        {
            return CreateReport();
        }

        bool ITestInterface.IsTestCompatible()
        {
            return IsTestCompatible();
        }

        TestParameter ITestInterface.GetParameter(string name)
        {
            return GetParameter(name);
        }

        void ITestInterface.ResendPreviousRequest()
        {
            ResendPreviousRequest();
        }
        
        #endregion ITestInterface Members

        #region IPartImportsSatisfiedNotification Members
        /// <summary>
        /// Runs once after composition. It fixes the identity, metadata and supported instruments,
        /// and creates every per-run dictionary so that later Clear and Add calls have an object to
        /// work on.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Id = new Guid("{AB702895-A7B8-4299-8A15-6611C3918419}");
            Version = 1.11;
            Name = "High-Gain Rise Time";
            Description = "This test will conduct an amplifier rise time test that is programmed in the firmware. A calibration is done first. You will need an hydrated cartridge and an utility plate filled with calibrant. This test requires user interaction.";
            ShortDescription = "tests the stability of each emission channel to ensure reliability of system data.";
            MandatorySuccess = false;
            Priority = 21.0;
            Type = "EO";
            // Instruments this test is listed for. InitializeTest chooses the DAC step by
            // descriptor among these.
            InstrumentList.Add(InstrumentDescriptor.IXO);
            InstrumentList.Add(InstrumentDescriptor.IXM);
            InstrumentList.Add(InstrumentDescriptor.IX);
            InstrumentList.Add(InstrumentDescriptor.IXD);
            InstrumentList.Add(InstrumentDescriptor.CYT);
            InstrumentList.Add(InstrumentDescriptor.IPM);
            InstrumentList.Add(InstrumentDescriptor.IXL);
            InstrumentList.Add(InstrumentDescriptor.FLEX);
            FullTestDescription.Add("This test conduct an amplifier rise time test.");
            FullTestDescription.Add("If the power has not been ON for 5 minutes, wait 5 minutes.");
            FullTestDescription.Add("Perform a least squares fit of the data taken from 2 seconds after the start of the test to");
            FullTestDescription.Add("the end  of the test, for each channel. Parameters are checked to verify they are within limits.");
            // The five-minute minimum connection time matches the warm-up asked for in the
            // description.
            MinimumConnectionTime = TimeSpan.FromMinutes(5);
            Released = true;
            NeedUser = false;

            // In this code the dictionaries are created only here; ResetTest empties them between
            // runs rather than replacing them.
            _testData = new Dictionary<string, List<List<long>>>();
            _driftSlope = new Dictionary<string, List<double>>();
            _driftOffset = new Dictionary<string, List<double>>();
            _driftMedian = new Dictionary<string, List<double>>();
            _driftRiseMedian = new Dictionary<string, List<double>>();
            _driftTestResults = new Dictionary<string, List<bool>>();
            _overallSettlingTestResults = new Dictionary<string, List<bool>>();
            _riseMedianTestResult = new Dictionary<string, List<bool>>();
            _MovAvgDeritiveTestResult = new Dictionary<string, List<bool>>();
            _MovAvgValBaseOnZeroDerv = new Dictionary<string, List<double>>();
            _RiseTimeBasedOnMovAvg = new Dictionary<string, List<double>>();
            _MovAvg_RT_TestResult = new Dictionary<string, List<bool>>();
            _MeasuredOvershoot = new Dictionary<string, List<double>>();
            _OverShootTestResult = new Dictionary<string, List<bool>>();
            _Offsets = new Dictionary<string, List<long>>();
            _Emissions = new Dictionary<string, List<long>>();

            Duration = TimeSpan.FromMinutes(10);
        }
        #endregion IPartImportsSatisfiedNotification Members

        #region IDisposable Members

        public override void Dispose()
        {
            base.Dispose();
        }
        #endregion IDisposable Members

        /// <summary>
        /// Adds two style names on top of the base styles so DoReport can find them in StyleMap.
        /// GetStyleRef resolves each name, and the reference is stored under that same name.
        /// </summary>
        public override void LoadStyles()
        {
            base.LoadStyles();

            string[] StyleNames = new string[]{
                                        "GRID_CENTER_TITLE",
                                        "SLOPEDATA"
                                        };

            foreach (string s in StyleNames)
            {
                StyleMap.Add(s, GetStyleRef(s));
            }
        }

        /// <summary>
        /// Builds the template name from the namespace. For example, it yields
        /// HighGainRiseTimeTest.HighGainRiseTimeTestTemplateRedux.xlsx.
        /// </summary>
        public override string GetExportTemplate()
        {
            return this.GetType().Namespace + "." + ASSAY_TEMPLATE_FILE;
        }

        /// <summary>
        /// The body runs only while Initialized is false, so the parameters and the calibration
        /// subscription are set up once per instance.
        /// </summary>
        public override void InitializeTest(MIRONO.Infrastructure.Instrument.Controller.IInstrumentController Controller, bool FromUtility)
        {
            if (!Initialized)
            {
                base.InitializeTest(Controller, FromUtility);

                // CYT, IXD and IX use a DAC step of 10000; every other descriptor gets 20000.
                if (Controller.Descriptor == InstrumentDescriptor.CYT || Controller.Descriptor == InstrumentDescriptor.IXD || Controller.Descriptor == InstrumentDescriptor.IX)
                {
                    _DACDelta = 10000; //for board flash 03
                }
                else
                {
                    _DACDelta = 20000; //for board flash 03
                }
                // Utility defaults. For runs outside the utility, the branch below widens three of
                // these limits.
                _numSamples = 2000;
                _numTicksBetweenSamples = 2;
                _driftLimit = 0.5;
                _riseTimeLimit = 0.85;
                _countsFromFlat = 10;
                _overshootLimit = 15;
                _riseTimeMovAvgSize = 9;
                _overshootMovAvgSize = 5;
                _nominalCounts = 50000;
                _countsFromNominal = 10000;
                
                //start high value for Manufacturing
                if (!FromUtility)
                {
                    // Outside the utility, the drift, overshoot and rise-time limits become 20,
                    // 2000 and 3, so these checks fail only on grossly wrong signals.
                    _driftLimit = 20;
                    _overshootLimit = 2000;
                    _riseTimeLimit = 3;
                }
                  
                // Rebuilds the list in a fixed order that other methods read by position: 0 DAC
                // delta, 1 samples, 2 ticks, 3 drift limit, 4 rise-time limit, 5 counts from flat,
                // 6 overshoot limit, 7 and 8 window sizes, 9 nominal counts, 10 counts from
                // nominal. Reordering these Add calls breaks every indexed read and every cast in
                // DoReport.
                TestParameters.Clear();
                TestParameter p1 = new TestParameter("DACDelta", _DACDelta, 10000, 1000, 30000);
                TestParameter p2 = new TestParameter("NumberOfSamples", _numSamples, 2000, 2, 2000);
                TestParameter p3 = new TestParameter("NumTicksBetweenSamples", _numTicksBetweenSamples, 2, 1, 10);
                // The drift and rise-time limits are boxed doubles and are read back with double
                // casts; the others are boxed ints read with int casts. Unboxing to any other type
                // throws InvalidCastException.
                TestParameter p4 = new TestParameter("2-20DriftLimit", _driftLimit, 0.0, -1.0, 1.0);
                TestParameter p5 = new TestParameter("RiseTimeLimit", _riseTimeLimit, 0.75, 0.5, 2.0);
                TestParameter p6 = new TestParameter("CountsFromFlat", _countsFromFlat, 10, 1, 50);
                TestParameter p7 = new TestParameter("OverShootLimit", _overshootLimit, 0, -15, 15);
                // The two window-size parameters take a list of allowed values instead of a
                // numeric range.
                TestParameter p8 = new TestParameter("RiseTimeMovAvgSize", _riseTimeMovAvgSize, 9, _list1);
                TestParameter p9 = new TestParameter("OvershootMovAvgSize", _overshootMovAvgSize, 5, _list2);
                TestParameter p10 = new TestParameter("NominalCounts", _nominalCounts, 50000, 10000, 90000);
                TestParameter p11 = new TestParameter("CountsFromNominal", _countsFromNominal, 10000, 1000, 40000);
                
                TestParameters.Add(p1);
                TestParameters.Add(p2);
                TestParameters.Add(p3);
                TestParameters.Add(p4);
                TestParameters.Add(p5);
                TestParameters.Add(p6);
                TestParameters.Add(p7);

                // these need to be odd, no other special considerations here
                TestParameters.Add(p8);
                TestParameters.Add(p9);
                // 10 and 11 added for minimum/maximum
                TestParameters.Add(p10);
                TestParameters.Add(p11);

                // Copies the stored parameter values into the fields used by capture and analysis.
                // The LED lockout time below is wells times analytes times 16 ms; for example, 8
                // wells and 2 analytes give 256 ms.
                _numSamples = (int)TestParameters[1].Value;
                _numTicksBetweenSamples = (int)TestParameters[2].Value;

                // Add the lockout time for the LEDs for all the wells on both boards measuring each analyte, 16ms times Num wells = time to lock out the last LED
                _allLEDOFFTime = TimeSpan.FromMilliseconds(Controller.ControllerEO.NumWellsPerAnalyte * Controller.ControllerEO.GetAvailableAnalytes().Count * 16);

                // Get calibration ready to run
                EventAggregator.GetEvent<CalibrationEvent_BG>().Subscribe(OnCalibrationData, ThreadOption.BackgroundThread);
                // The calibration handler subscribed just above runs on a background thread. It
                // records autozero values only while Status is Running.
                AvailableInUtility = false;
            }
        }

        /// <summary>
        /// Fills the template with the verdict and description, then the eleven parameters. For
        /// each complete analyte it writes a block of pass/fail rows and derived values at
        /// OUTPUTPLACE, then the raw traces at RAWDATAPOSITION. The StyleMap keys used here must
        /// already be registered by LoadStyles or its base.
        /// </summary>
        public override void DoReport()
        {
            //Handle Result
            DefinedNameVal resultPosition = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");

            // Only these four results write a verdict cell; any other result leaves it blank but
            // still writes the description.
            if (Result == TestResult.Passed)
            {
                Xlsxwrapper.SetValue(resultPosition.SheetName, resultPosition.StartColumn, uint.Parse(resultPosition.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.Failed)
            {
                Xlsxwrapper.SetValue(resultPosition.SheetName, resultPosition.StartColumn, uint.Parse(resultPosition.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.Aborted)
            {
                Xlsxwrapper.SetValue(resultPosition.SheetName, resultPosition.StartColumn, uint.Parse(resultPosition.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.NotStarted)
            {
                Xlsxwrapper.SetValue(resultPosition.SheetName, resultPosition.StartColumn, uint.Parse(resultPosition.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
            }

            // The description goes in column 4 of the verdict row.
            Xlsxwrapper.SetValue(resultPosition.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), uint.Parse(resultPosition.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);

            //Handle parameters
            Xlsxwrapper.SetValueForNamedRange("PAR_1", (int)TestParameters[0].Value);
            Xlsxwrapper.SetValueForNamedRange("PAR_2", (int)TestParameters[1].Value);
            Xlsxwrapper.SetValueForNamedRange("PAR_3", (int)TestParameters[2].Value);
            // PAR_4 and PAR_5 are unboxed as double to match how those parameters were created;
            // the rest are ints.
            Xlsxwrapper.SetValueForNamedRange("PAR_4", (double)TestParameters[3].Value);
            Xlsxwrapper.SetValueForNamedRange("PAR_5", (double)TestParameters[4].Value);
            Xlsxwrapper.SetValueForNamedRange("PAR_6", (int)TestParameters[5].Value);
            Xlsxwrapper.SetValueForNamedRange("PAR_7", (int)TestParameters[6].Value);
            Xlsxwrapper.SetValueForNamedRange("PAR_8", (int)TestParameters[7].Value);
            Xlsxwrapper.SetValueForNamedRange("PAR_9", (int)TestParameters[8].Value);
            Xlsxwrapper.SetValueForNamedRange("PAR_10", (int)TestParameters[9].Value);
            Xlsxwrapper.SetValueForNamedRange("PAR_11", (int)TestParameters[10].Value);

            // Aborted and never-started runs stop after the parameters, so no result tables or raw
            // data are written for them.
            if (Result == TestResult.Aborted || Result == TestResult.NotStarted)
            {
                return;
            }

            //Handle output data
            DefinedNameVal outputPosition = Xlsxwrapper.GetDefinedNameByKey("OUTPUTPLACE");
            string sheetName = outputPosition.SheetName;
            // Row cursor that every section below moves forward. Each result section is a bold
            // title, a blank row, a channel header row and one row of values.
            uint codeRow = uint.Parse(outputPosition.StartRow);
            
            // With no captured analyte, both the result tables and the raw-data section are
            // skipped.
            if (_testData.Keys.Count == 0)
            {
                return;
            }

            foreach (String analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                // A block is written only for analytes whose capture returned every channel. This
                // matches the condition under which AnalyzeTestResults fills that analyte's result
                // dictionaries.
                if (_testData.ContainsKey(analyte) && _testData[analyte].Count == Controller.ControllerEO.NumChannelsPerAnalyte)
                {
                    // Column 1 holds the row labels, and channel values start in column 2 with one
                    // column per channel.
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Analyte:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2), codeRow, analyte, StyleMap["NORMAL_STYLE"]);
                    codeRow = codeRow + 2;

                    // Add the offsets and emissions values to results
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Offsets", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 1;
                   
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                    }

                    codeRow = codeRow + 1;

                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Offsets:", StyleMap["BOLD_STYLE"]);
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        // Offsets and emissions come from OnCalibrationData, so these lookups
                        // expect the autozero step to have reported this analyte.
                        long offsetCount = _Offsets[analyte][channel];
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, offsetCount, StyleMap["CENTER_GRID_STYLE"]);

                    }
                    codeRow = codeRow + 1;

                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Emissions:", StyleMap["BOLD_STYLE"]);
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        long emissionCount = _Emissions[analyte][channel];
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, emissionCount, StyleMap["CENTER_GRID_STYLE"]);
                    }
                    codeRow = codeRow + 2;

                    // Overall test result
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Overall test result", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 2;
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    }
                    codeRow = codeRow + 1;
                    {
                        // The overall flag is false when the channel's drift, moving-average or
                        // overshoot check failed.
                        List<bool> item = _overallSettlingTestResults[analyte];
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            if (item[i])
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, "Passed", StyleMap["GRID_GOOD_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, "Failed", StyleMap["GRID_ERROR_STYLE"]);
                            }
                        }
                    }
                    codeRow = codeRow + 2;

                    // Drift test result
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Drift Test result", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 2;
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    }
                    codeRow = codeRow + 1;
                    {
                        // The drift flag comes from comparing the absolute fitted slope with
                        // TestParameters[3].
                        List<bool> item = _driftTestResults[analyte];
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            if (item[i])
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, "Passed", StyleMap["GRID_GOOD_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, "Failed", StyleMap["GRID_ERROR_STYLE"]);
                            }
                        }
                    }
                    codeRow = codeRow + 2;

                    // Moving avg derivative test result
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Moving avg derivative Test result", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 2;
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    }
                    codeRow = codeRow + 1;
                    {
                        // This flag is false when the first non-rising index of the moving average
                        // is not below 200 minus the half-window minus one.
                        List<bool> item = _MovAvgDeritiveTestResult[analyte];
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            if (item[i])
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, "Passed", StyleMap["GRID_GOOD_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, "Failed", StyleMap["GRID_ERROR_STYLE"]);
                            }
                        }
                    }
                    codeRow = codeRow + 2;

                    // Moving avg rise time test result
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Moving avg RT Test result", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 2;
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    }
                    codeRow = codeRow + 1;
                    {
                        // Compares the rise time from the moving-average level with
                        // TestParameters[4].
                        List<bool> item = _MovAvg_RT_TestResult[analyte];
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            if (item[i])
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, "Passed", StyleMap["GRID_GOOD_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, "Failed", StyleMap["GRID_ERROR_STYLE"]);
                            }
                        }
                    }
                    codeRow = codeRow + 2;

                    // Measured Overshoot test result
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Overshoot Test result", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 2;
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    }
                    codeRow = codeRow + 1;
                    {
                        // Compares the measured overshoot with TestParameters[6].
                        List<bool> item = _OverShootTestResult[analyte];
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            if (item[i])
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, "Passed", StyleMap["GRID_GOOD_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, "Failed", StyleMap["GRID_ERROR_STYLE"]);
                            }
                        }
                    }
                    codeRow = codeRow + 2;

                    // Drift slope data per channel
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Drift Slope Data", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 2;
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    }
                    codeRow = codeRow + 1;
                    {
                        // Slope of the line fitted to samples from about 2 s onward, in counts per
                        // second.
                        List<double> item = _driftSlope[analyte];
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, item[i], StyleMap["REVISION_STYLE"]);
                        }
                    }
                    codeRow = codeRow + 2;

                    // Drift offset data
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Drift Offset Data", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 2;
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    }
                    codeRow = codeRow + 1;
                    {
                        // Intercept of that fitted line at time 0.
                        List<double> item = _driftOffset[analyte];
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, item[i], StyleMap["REVISION_STYLE"]);
                        }
                    }
                    codeRow = codeRow + 2;

                    //Drift median data
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Drift Median Data", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 2;
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    }
                    codeRow = codeRow + 1;
                    {
                        List<double> item = _driftMedian[analyte];
                        // Each channel writes a verdict row and, one row below it, the median
                        // value. codeRow is reset to this row for every channel, so after the loop
                        // it sits on the value row.
                        uint codeRowB = codeRow;
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            // With the defaults 50000 and 10000, a median from 40000 to 60000
                            // inclusive passes, while 60000.5 fails. The fields hold the values
                            // AnalyzeTestResults last read from TestParameters[9] and [10].
                            codeRow = codeRowB;
                            // Pass this one using the nominal counts parameters
                            if (item[i] > (_nominalCounts + _countsFromNominal) || item[i] < (_nominalCounts - _countsFromNominal))
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, "Failed", StyleMap["GRID_ERROR_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, "Passed", StyleMap["GRID_GOOD_STYLE"]);
                            }
                            codeRow = codeRow + 1;
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, item[i], StyleMap["REVISION_STYLE"]);
                        }
                    }
                    codeRow = codeRow + 2;

                    // Drift rise median data
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Drift Rise Median Data", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 2;
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    }
                    codeRow = codeRow + 1;
                    {
                        // Rise time in seconds from the first scan, the one against the drift
                        // median.
                        List<double> item = _driftRiseMedian[analyte];
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, item[i], StyleMap["REVISION_STYLE"]);
                        }
                    }
                    codeRow = codeRow + 2;

                    // Moving average level based on zero difference of moving avg
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Moving Avg based on zero derivative Data", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 2;
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    }
                    codeRow = codeRow + 1;
                    {
                        // Level of the moving average one index past the point where it first
                        // stops rising.
                        List<double> item = _MovAvgValBaseOnZeroDerv[analyte];
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, item[i], StyleMap["REVISION_STYLE"]);
                        }
                    }
                    codeRow = codeRow + 2;

                    // Rise time based on moving avg
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Rise Time based on moving avg Data", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 2;
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    }
                    codeRow = codeRow + 1;
                    {
                        // Rise time in seconds found by scanning back from that point against the
                        // moving-average level.
                        List<double> item = _RiseTimeBasedOnMovAvg[analyte];
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, item[i], StyleMap["REVISION_STYLE"]);
                        }
                    }
                    codeRow = codeRow + 2;

                    // Measured Overshoot - MovAvg Number
                    Xlsxwrapper.SetValue(sheetName, outputPosition.StartColumn, codeRow, "Measured overshoot Data", StyleMap["BOLD_STYLE"]);
                    codeRow = codeRow + 2;
                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + channel), codeRow, "Ch " + (channel + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    }
                    codeRow = codeRow + 1;
                    {
                        // Peak of the overshoot moving average minus the drift median, in counts.
                        List<double> item = _MeasuredOvershoot[analyte];
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), codeRow, item[i], StyleMap["REVISION_STYLE"]);
                        }
                    }
                    codeRow = codeRow + 2;
                }
            }

            //Handle Raw Data
            DefinedNameVal definedName = Xlsxwrapper.GetDefinedNameByKey("RAWDATAPOSITION");
            // Raw-data layout: each analyte gets a time column and one column per channel, then a
            // blank column before the next analyte begins.
            int analyteColumn = 1;
            string rawDataSheetName = definedName.SheetName;
            uint start = uint.Parse(definedName.StartRow);

            foreach (String analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                if (!_testData.ContainsKey(analyte))
                {
                    continue;
                }
                uint firstHeaderRawDataRow = start;
                Xlsxwrapper.SetValue(rawDataSheetName, OpenXMLUtil.ColumnNumberToLabel(analyteColumn), firstHeaderRawDataRow, "Analyte:", StyleMap["BOLD_STYLE"]);
                Xlsxwrapper.SetValue(rawDataSheetName, OpenXMLUtil.ColumnNumberToLabel(analyteColumn + 1), firstHeaderRawDataRow, analyte, StyleMap["NORMAL_STYLE"]);
                
                firstHeaderRawDataRow = firstHeaderRawDataRow + 1;
                Xlsxwrapper.SetValue(rawDataSheetName, OpenXMLUtil.ColumnNumberToLabel(analyteColumn), firstHeaderRawDataRow, "Time", StyleMap["GRID_TITLE_STYLE"]);
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    // ch N
                    Xlsxwrapper.SetValue(rawDataSheetName, OpenXMLUtil.ColumnNumberToLabel(analyteColumn + 1 + i), firstHeaderRawDataRow, "Ch " + (i + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                }

                firstHeaderRawDataRow = firstHeaderRawDataRow + 1;
                // All channels start on the same first data row; only channel 0 writes the time
                // column.
                uint tempRow = firstHeaderRawDataRow;
                for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                {
                    firstHeaderRawDataRow = tempRow;
                    List<long> channelParameter = _testData[analyte][channel];

                    for (int i = 0; i < channelParameter.Count; i++)
                    {
                        if (channel == 0)
                        {
                            // Seconds from the start of capture at 5 ms per tick. For example,
                            // with 2 ticks, sample 150 is at 1.5 s.
                            double time = i * 0.005 * _numTicksBetweenSamples;

                            // Time (s)
                            Xlsxwrapper.SetValue(rawDataSheetName, OpenXMLUtil.ColumnNumberToLabel(analyteColumn), firstHeaderRawDataRow, time, StyleMap["CENTER_GRID_STYLE"]);
                        }
                        // Counts
                        Xlsxwrapper.SetValue(rawDataSheetName, OpenXMLUtil.ColumnNumberToLabel(analyteColumn + 1 + channel), firstHeaderRawDataRow, channelParameter[i], StyleMap["CENTER_GRID_STYLE"]);

                        firstHeaderRawDataRow++;

                    }
                }

                // With 4 channels, the first analyte uses columns 1 to 5 and the next starts at
                // column 7.
                analyteColumn += Controller.ControllerEO.NumChannelsPerAnalyte + 2;
            }

        }

        /// <summary>
        /// Runs the capture. It checks firmware support, moves the stage and runs a calibration
        /// that raises the autozero events. Then, for each analyte and channel, it starts a
        /// firmware rise-time capture, waits for it and reads the samples back into _testData.
        /// Early exits either call CompleteTest with a reason or return when BeginTest, GoTo or
        /// CheckAbort reports true; a normal finish calls CompleteTest with no arguments.
        /// </summary>
        public override void DoTest(Object Data)
        {
            // Fails at once when board EO1 reports firmware below 0.7, unless the instrument has 8
            // wells per analyte or is an IXL.
            if (Controller.ControllerMonitoring.XFECommunication.GetEOFirmwareRevision(BoardAddress.EO1) < .7
                && Controller.ControllerEO.NumWellsPerAnalyte != 8 && Controller.Descriptor != InstrumentDescriptor.IXL)
            {
                // DLS scans (NumWellsPerAnalyte == 8) did not exist prior to release of 0.7
                CompleteTest(TestResult.Failed, "The EO Firmware does not support this test");
                return;
            }

            // A true return from BeginTest ends the method with nothing else done.
            if (BeginTest(true))
            {
                return;
            }
            // Progress restarts at 0. The motor moves below receive _position and _range.
            _position = 0;
            try
            {
                // LEDs are switched off before the Y axis goes to the scan position and the X axis
                // goes home. A true return from either GoTo ends the method.
                Controller.ControllerEO.AllLEDOff("", false);
                if (GoTo(MotorAxis.Y, MotorPosition.Pos2Scan, _position, _range, true))
                {
                    return;
                }
                if (GoTo(MotorAxis.X, MotorPosition.Home, _position, _range, true))
                {
                    return;
                }
            }
            catch (Exception)
            {
                CompleteTest(TestResult.Aborted, "Exception was thrown during motor positioning");
                return;
            }

            // Control data capture delay and compensate the move+sleep functions delay
            _numSamples = (int)TestParameters[1].Value;
            _numTicksBetweenSamples = (int)TestParameters[2].Value;

            // Number of 250 ms waits that cover the capture: samples times ticks times 5 ms,
            // divided by 250 ms, plus one for the truncated remainder. The defaults give 2000 × 2
            // × 5 = 20000 ms, so 80 + 1 = 81. The wait loop adds 4 more, giving 85 waits of 250
            // ms, or 21.25 s per channel.
            int captureDelay = (int)(_numSamples * _numTicksBetweenSamples * 5 / 250.0) + 1;

            // One progress step per wait per channel per analyte, plus one per channel per analyte
            // for the autozero events. With 2 analytes of 4 channels and a captureDelay of 81,
            // this gives 8 × 85 + 8 = 688.
            _range = (Controller.ControllerEO.GetAvailableAnalytes().Count * Controller.ControllerEO.NumChannelsPerAnalyte * (captureDelay + 4));
            _range += 1 * Controller.ControllerEO.NumChannelsPerAnalyte * Controller.ControllerEO.GetAvailableAnalytes().Count;

            // ********************* DO CALIBRATION *********************
            try
            {
                // A true return from DoCalibration aborts the run. While it runs,
                // OnCalibrationData fills _Offsets and _Emissions and advances progress.
                if (Controller.DoCalibration(Controller.ControllerEO.GetAvailableAnalytes(), true, false, false, false, false, false, false, false, false, false))
                {
                    CompleteTest(TestResult.Aborted, "The calibration was not successful.");
                    return;
                }
            }
            catch (Exception)
            {
                CompleteTest(TestResult.Aborted, "Exception was thrown during calibration");
                return;
            }
            // ******************* END DO CALIBRATION *******************
            
            // Collect test data for each analyte and channel
            foreach (String analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                // Each analyte name maps to a physical board; logical channels are mapped to board
                // channels separately for each capture.
                BoardAddress analyteBoard = Controller.ControllerEO.MapBoard(analyte);

                if (Controller.Descriptor == InstrumentDescriptor.FLEX)
                {   // We need one board to monitor only one analyte when rise time test is running on
                    // On FLEX, the board is told the single analyte it should capture.
                    Controller.ControllerEO.SetSpecialProperty(analyteBoard, "AnalyteToCapture", analyte);
                }

                // Each test type setting needs to happen
                // anytime we switch boards as each board retains only its last setting
                // Diagnostic Dac Delta will be reset to 0 by the firmware when the test completes
                Controller.ControllerEO.SetRiseTimeTestDelta(analyteBoard, (int)TestParameters[0].Value);
                // The delta comes straight from TestParameters[0]. The sample size comes from
                // _numSamples, which was reloaded from TestParameters[1] above.
                Controller.ControllerEO.SetRiseTimeTestSampleSize(analyteBoard, _numSamples);

                // initialize array to hold channels
                List<List<long>> channelList = new List<List<long>>();

                // For each channel that corresponds to this analyte
                for (int logicalChannel = 0; logicalChannel < Controller.ControllerEO.NumChannelsPerAnalyte; logicalChannel++)
                {
                    // Start the next test
                    Controller.ControllerEO.StartRiseTimeTest(analyteBoard, _numTicksBetweenSamples, Controller.ControllerEO.MapChannelOnBoard(analyte, logicalChannel));

                    // Wait for the test
                    // 250 msec is 50 ticks per sample
                    for (int i = 0; i < captureDelay + 4; i++)
                    {
                        // Sleeps in 250 ms steps so that an abort request is seen within one step
                        // and progress moves steadily.
                        System.Threading.Thread.Sleep(250);
                        if (CheckAbort())
                        {
                            return;
                        }

                        SetTestProgress("Capturing Data", _position, _range);
                        _position++;
                    }

                    // Check the board status to see if table is server busy
                    byte[] response = Controller.ControllerEO.GetArgusBoardStatus(analyteBoard);

                    // Samples are read only when bit 0 of the third status byte is clear.
                    // Otherwise this channel adds nothing to channelList, and the count check
                    // after the channel loop fails the run.
                    if (!Controller.ControllerMonitoring.BitStatus(0, response[2]))
                    {
                        // Get transfer count
                        int NumToTransfer = Controller.ControllerEO.GetRiseTimeTestSamplesLeftToTransfer(analyteBoard);

                        // In simulation mode, the remaining count is taken as the full sample size
                        // so the read path still runs.
                        if (Controller.SimulationMode)
                        {
                            NumToTransfer = _numSamples;
                        }

                        // Only a complete capture, where the remaining count equals the requested
                        // sample count, is read. Any other count skips the channel in the same way
                        // as a busy board.
                        if (NumToTransfer == _numSamples)
                        {
                            // Abort if appropriate
                            if (CheckAbort())
                            {
                                return;
                            }
                            List<long> chanDataList = Controller.ControllerEO.GetRiseTimeTestData(analyteBoard, NumToTransfer);

                            int numTransfered = Controller.ControllerEO.GetRiseTimeTestSamplesTransfered(analyteBoard);

                            // Keeps reading until one read transfers exactly the number requested.
                            // For example, with 2000 requested and 1500 transferred, 500 more are
                            // requested and appended; if that read reports 500, the loop ends with
                            // 2000 samples.
                            while (numTransfered != NumToTransfer)
                            {
                                NumToTransfer = NumToTransfer - numTransfered;
                                // Get more data
                                List<long> moreData = Controller.ControllerEO.GetRiseTimeTestData(analyteBoard, NumToTransfer);
                                chanDataList.AddRange(moreData);
                                // Verify no more to come
                                numTransfered = Controller.ControllerEO.GetRiseTimeTestSamplesTransfered(analyteBoard);
                            }

                            // store the channels driftResult
                            channelList.Add(chanDataList);
                        }                   
                    }                   
                }

                // A skipped channel leaves fewer lists than channels. The run fails here before
                // this analyte is added, so _testData holds only complete analytes.
                if (channelList.Count != Controller.ControllerEO.NumChannelsPerAnalyte)
                {
                    CompleteTest(TestResult.Failed, "Invalid number of data");
                    return;
                }

                // Add throws if this analyte is already present; ResetTest prevents that by
                // clearing the dictionary between runs.
                _testData.Add(analyte, channelList);
            }

            // Sent to all boards once every analyte has been captured.
            Controller.ControllerEO.SynchronizeTimeEO(BoardAddress.Broadcast);  // To clean up the dacs in the firmware
            CompleteTest();
        }

        /// <summary>
        /// Empties every per-run dictionary so that the Add calls in DoTest, AnalyzeTestResults and
        /// OnCalibrationData, which throw on an existing key, work on the next run. It also resets
        /// progress. The parameter reads are guarded so that an empty parameter list is skipped.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();

            _position = 0;
            _testData.Clear();
            _driftSlope.Clear();
            _driftOffset.Clear();
            _driftMedian.Clear();
            _driftRiseMedian.Clear();
            _driftTestResults.Clear();
            _overallSettlingTestResults.Clear();            
            _riseMedianTestResult.Clear();

            _MovAvgDeritiveTestResult.Clear();
            _MovAvgValBaseOnZeroDerv.Clear();
            _RiseTimeBasedOnMovAvg.Clear();
            _MovAvg_RT_TestResult.Clear();        

            _MeasuredOvershoot.Clear();
            _OverShootTestResult.Clear();

            _Offsets.Clear();
            _Emissions.Clear();

            if (TestParameters.Count > 0)
            {
                _numSamples = (int)TestParameters[1].Value;
                _numTicksBetweenSamples = (int)TestParameters[2].Value;
            }
        }

        /// <summary>
        /// Grades every captured analyte and returns Passed unless some channel fails a check. For
        /// each complete analyte it builds per-channel lists with default values and registers them
        /// in the result dictionaries. It then lets EstimateSettlingtime write into them by channel
        /// and finally checks each drift median against the nominal range.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            TestResult mFinalResult = TestResult.Passed;

            foreach (String analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                // Expects _testData to hold every available analyte; the indexer throws
                // KeyNotFoundException for an analyte that is not there.
                List<List<long>> data = _testData[analyte];
                if (data.Count == Controller.ControllerEO.NumChannelsPerAnalyte)
                {
                    List<double> chanListDriftSlope = new List<double>(Controller.ControllerEO.NumChannelsPerAnalyte);
                    List<double> chanListDriftOffset = new List<double>(Controller.ControllerEO.NumChannelsPerAnalyte);
                    List<double> chanListDriftMedian = new List<double>(Controller.ControllerEO.NumChannelsPerAnalyte);
                    List<double> chanListDriftRiseMedian = new List<double>(Controller.ControllerEO.NumChannelsPerAnalyte);

                    List<double> chanListMovAvgRiseTime = new List<double>(Controller.ControllerEO.NumChannelsPerAnalyte);
                    List<double> chanListMovAvgRiseMedian = new List<double>(Controller.ControllerEO.NumChannelsPerAnalyte);

                    List<double> chanListTheoreticalOvershoot = new List<double>(Controller.ControllerEO.NumChannelsPerAnalyte);

                    List<bool> chanListDriftTestResults = new List<bool>(Controller.ControllerEO.NumChannelsPerAnalyte);
                    List<bool> chanListOverallSettlingTestResults = new List<bool>(Controller.ControllerEO.NumChannelsPerAnalyte);
                    List<bool> chanListRiseMedianTestResults = new List<bool>(Controller.ControllerEO.NumChannelsPerAnalyte);

                    List<bool> chanListMovAvgDerivativeTestResults = new List<bool>(Controller.ControllerEO.NumChannelsPerAnalyte);

                    List<bool> chanListOverShootTestResults = new List<bool>(Controller.ControllerEO.NumChannelsPerAnalyte);
                    List<bool> chanListMovAvg_RT_TestResults = new List<bool>(Controller.ControllerEO.NumChannelsPerAnalyte);


                    // Values default to 0 and flags to true. EstimateSettlingtime clears flags on
                    // failure and overwrites the values.
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        chanListDriftSlope.Add(0);
                        chanListDriftOffset.Add(0);
                        chanListDriftMedian.Add(0);
                        chanListDriftRiseMedian.Add(0);
                        chanListTheoreticalOvershoot.Add(0);
                        chanListDriftTestResults.Add(true);
                        chanListOverallSettlingTestResults.Add(true);
                        chanListRiseMedianTestResults.Add(true);

                        // Data related to moving average
                        chanListMovAvgDerivativeTestResults.Add(true);
                        chanListMovAvgRiseTime.Add(0);
                        chanListMovAvgRiseMedian.Add(0);

                        // Overshoot data
                        chanListOverShootTestResults.Add(true);
                        chanListMovAvg_RT_TestResults.Add(true);
                    }
                    // drift slop, driftconfirm, median, driftmedianconfrim, settlingconfirm per channel
                    _driftSlope.Add(analyte, chanListDriftSlope);
                    _driftOffset.Add(analyte, chanListDriftOffset);
                    _driftMedian.Add(analyte, chanListDriftMedian);
                    _driftRiseMedian.Add(analyte, chanListDriftRiseMedian);
                    _driftTestResults.Add(analyte, chanListDriftTestResults);
                    _overallSettlingTestResults.Add(analyte, chanListOverallSettlingTestResults);
                    _riseMedianTestResult.Add(analyte, chanListRiseMedianTestResults);
                    // Moving average data
                    _MovAvgDeritiveTestResult.Add(analyte, chanListMovAvgDerivativeTestResults);
                    _MovAvgValBaseOnZeroDerv.Add(analyte, chanListMovAvgRiseTime);
                    _RiseTimeBasedOnMovAvg.Add(analyte, chanListMovAvgRiseMedian);
                    _MeasuredOvershoot.Add(analyte, chanListTheoreticalOvershoot);
                    // Overshoot result
                    _OverShootTestResult.Add(analyte, chanListOverShootTestResults);
                    _MovAvg_RT_TestResult.Add(analyte, chanListMovAvg_RT_TestResults);

                    for (int channel = 0; channel < Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    { 
                        // FinalResult is passed by reference, so any failing channel downgrades
                        // the whole result; a passing channel never restores it.
                        EstimateSettlingtime(analyte, channel, data[channel], ref mFinalResult);
                    }
                    // Re-reads the nominal range into the fields that DoReport also uses to grade
                    // each median.
                    _nominalCounts = (int)TestParameters[9].Value;
                    _countsFromNominal = (int)TestParameters[10].Value;
                    // NOTE channel median is based on counts, not calibrated counts
                    foreach (double chanMedian in chanListDriftMedian)
                    {
                        // Reads chanListDriftMedian, the same list EstimateSettlingtime filled
                        // through _driftMedian. With the defaults, a median of 38000 is below
                        // 50000 − 10000 and fails the run.
                        if (chanMedian > (_nominalCounts + _countsFromNominal) || chanMedian < (_nominalCounts - _countsFromNominal))
                        {
                            mFinalResult = TestResult.Failed;
                        }
                    }
                }
            }

            return mFinalResult;
        }

        /// <summary>
        /// Analyses one channel's trace in four stages. It fits a straight line to the settled
        /// part, from sample 201 on, for drift and a median level. It scans samples 0 to 200
        /// backward for where the signal last sat below that level. It finds a second rise time
        /// from the first non-rising point of a moving average, and an overshoot from the peak of
        /// another moving average. Results go into the per-analyte lists at index Channel; any
        /// failure clears the channel's overall flag and sets FinalResult to Failed.
        /// </summary>
        private void EstimateSettlingtime(String AnalyteName, int Channel, List<long> Data, ref TestResult FinalResult)
        {
            // Fixed 2500-entry buffers. Sample counts up to the parameter maximum of 2000 fit
            // easily.
            double[] x = new double[2500]; //Sample Number
            double[] y = new double[2500]; //Raw data

            for (int sample = 201; sample < _numSamples; sample++)
            {
                // Time in seconds at 5 ms per tick. With 2 ticks, sample 201 is at 2.01 s and
                // sample 1999 at 19.99 s, which is why the line is evaluated at 2 s and 20 s
                // below.
                x[sample - 201] = sample * _numTicksBetweenSamples * 0.005;
                y[sample - 201] = (double)Data[sample]; //Raw data
            }

            double slope = 0, yInt = 0;
            double[] movingAverage = new double[2500];
            double avgDataValue;
            double[] movingAverageDerivative = new double[2500];
            double overshootMaxValue;
            int movingAvgIndex, start_index, rise_indexMovAvg;


            #region Start/Drift Test

            // Do Least squares fit to determine steady state drift
            // Store the results
            LeastSquaresFitIntegers(x, y, _numSamples - 201, ref slope, ref yInt);

            // The fit uses _numSamples − 201 points, 1799 by default. A slope whose magnitude
            // exceeds TestParameters[3] fails both the drift flag and the overall flag for this
            // channel.
            if (Math.Abs(slope) > (double)TestParameters[3].Value)
            {
                FinalResult = TestResult.Failed;
                _overallSettlingTestResults[AnalyteName][Channel] = false;
                _driftTestResults[AnalyteName][Channel] = false;
            }
            else
            {
                _driftTestResults[AnalyteName][Channel] = true;
            }

            _driftSlope[AnalyteName][Channel] = slope;

            // at x=2, y on the drift line
            double chanMedianDrift = 2.0 * slope + yInt;

            // at x=20, y on the drift line
            double chanMedianLast = 20.0 * slope + yInt;

            // median level at zero flow
            double DataMedian = (chanMedianDrift + chanMedianLast) / 2.0;

            // Store the medians and drift offset
            _driftOffset[AnalyteName][Channel] = yInt;
            // The median is the mean of the line's values at 2 s and 20 s, which equals its value
            // at 11 s. For example, slope 0.1 and intercept 50000 give 50000.2 and 50002, so the
            // median is 50001.1.
            _driftMedian[AnalyteName][Channel] = DataMedian;

            #endregion Start/Drift Test

            #region Settle Time Estimate

            // Find the first sample before flow is interrupted
            // default limit is 10 counts, optional limits between 1 and 50 counts
            // set in TestMonitoring parameters xml
            int rise_index = 0;
            // Scans back from sample 200 for the last sample below the median minus
            // TestParameters[5]. If no sample qualifies, rise_index stays 0.
            for (int sample = 200; sample >= 0; sample--)
            {
                if (Data[sample] < DataMedian - (int)TestParameters[5].Value)
                {
                    rise_index = sample;
                    break;
                }
            }

            // The rise time counts samples up to and including rise_index. For example, rise_index
            // 99 with 2 ticks gives 100 × 0.01 = 1.0 s, and no match gives 0.01 s.
            _driftRiseMedian[AnalyteName][Channel] = (rise_index + 1) * ((double)0.005 * _numTicksBetweenSamples);

            #endregion Settle Time Estimate

            #region Moving Average method to estimate the settling time

            /////////////////////////////////////////////////////////////////////////////////////////////
            // This methodology includes 4 steps
            // 1. Compute moving average from an odd number of samples
            // 2. Derive the moving average signal
            // 3. Identify the point where derivative equals 0 + Compute average + find first point bellow the average where you observe drop
            // 4. Measured the overshoot (Data vs average before start of drift)  
            /////////////////////////////////////////////////////////////////////////////////////////////

            // Odd numbers ONLY for the moving average
            int MovingAverageSize;

            // Odd
            MovingAverageSize = (int)Math.Truncate((int)TestParameters[7].Value + 0.0) / 2;
            // Half-width of the window, where the cast truncates before the integer division by 2.
            // For the default 9 it is 4, so each average covers samples idx − 4 to idx + 4, nine
            // in all.
            start_index = (int)Math.Truncate((int)TestParameters[7].Value + 0.0) / 2;

            // Averages exist only for indices from the half-width to 200 minus the half-width, 4
            // to 196 for a window of 9. This keeps every read between samples 0 and 200.
            for (movingAvgIndex = MovingAverageSize; movingAvgIndex <= 200 - MovingAverageSize; movingAvgIndex++)
            {
                avgDataValue = 0.0;
                for (int i = movingAvgIndex - MovingAverageSize; i <= movingAvgIndex + MovingAverageSize; i++)
                {
                    avgDataValue = avgDataValue + Data[i];
                }
                // For an odd size, the window holds exactly that many samples, so this is their
                // mean.
                movingAverage[movingAvgIndex] = avgDataValue / (int)TestParameters[7].Value;
            }

            // Calculate moving average derivative : only apply up to sample 200
            for (movingAvgIndex = start_index; movingAvgIndex <= 200 - (MovingAverageSize + 1); movingAvgIndex++)
            {
                // Forward difference. The last index, 200 − (half + 1), reads the last computed
                // average at 200 − half.
                movingAverageDerivative[movingAvgIndex] = movingAverage[movingAvgIndex + 1] - movingAverage[movingAvgIndex];
            }

            // Find first sample where moving average derivative = 0          
            rise_indexMovAvg = 0;
            // Finds the first index where the average stops rising. If it rises throughout, 0 is
            // left in rise_indexMovAvg.
            for (int i = start_index; i <= 200 - (MovingAverageSize + 1); i++)
            {
                if (movingAverageDerivative[i] <= 0)
                {
                    rise_indexMovAvg = i;
                    break;
                }
            }

            // New sample base on new movAvg
            if (rise_indexMovAvg < 200 - (MovingAverageSize + 1))
            {
                // Reached when that index is below the last index checked, which is 195 for a
                // window of 9.
                _MovAvgDeritiveTestResult[AnalyteName][Channel] = true;

                // The level is taken one index past the first non-positive forward difference,
                // where the average has stopped rising.
                _MovAvgValBaseOnZeroDerv[AnalyteName][Channel] = movingAverage[rise_indexMovAvg + 1];
                _LocationOfZeroDerivative = rise_indexMovAvg + 1;

                // Find the first sample before flow is interrupted
                // default limit is 10 counts, optional limits between 1 and 50 counts
                // set in TestMonitoring parameters xml

                rise_indexMovAvg = 0;
                // Same backward scan as the first rise estimate, but it starts from the
                // zero-derivative location and compares against the moving-average level minus
                // TestParameters[5]. It stays 0 when no sample is below that level.
                for (int i = _LocationOfZeroDerivative; i >= 0; i--)
                {
                    if (Data[i] < _MovAvgValBaseOnZeroDerv[AnalyteName][Channel] - (int)TestParameters[5].Value)
                    {
                        rise_indexMovAvg = i;
                        break;
                    }
                }
                // For example, a match at sample 79 with 2 ticks gives 80 × 0.01 = 0.8 s, which
                // passes the utility limit of 0.85 s.
                _RiseTimeBasedOnMovAvg[AnalyteName][Channel] = (rise_indexMovAvg + 1) * ((double)0.005 * _numTicksBetweenSamples);

                // A value strictly below TestParameters[4] passes; a value equal to the limit
                // fails.
                if (_RiseTimeBasedOnMovAvg[AnalyteName][Channel] < (double)TestParameters[4].Value)
                {
                    _MovAvg_RT_TestResult[AnalyteName][Channel] = true;
                }
                else
                {
                    _MovAvg_RT_TestResult[AnalyteName][Channel] = false;
                    FinalResult = TestResult.Failed;
                    _overallSettlingTestResults[AnalyteName][Channel] = false;
                }
            }
            else
            {
                // With no usable non-rising point, the derivative and overall flags fail. The
                // level and rise time keep their default of 0.
                _MovAvgDeritiveTestResult[AnalyteName][Channel] = false;
                _overallSettlingTestResults[AnalyteName][Channel] = false;
                FinalResult = TestResult.Failed;
            }

            #endregion Moving Average method to estimate the settling time

            #region Measured Overshoot + Threshold

            // Half-width of the overshoot window from TestParameters[8]. Both branches give the
            // integer half, which is 2 for the default 5.
            if ((int)TestParameters[8].Value % 2 == 0)
            {
                start_index = (int)(((int)TestParameters[8].Value / 2));
            }
            else
            {
                start_index = (int)Math.Truncate((int)TestParameters[8].Value + 0.0) / 2;
            }

            // Reuses the movingAverage buffer for indices from the half-width to 200 minus the
            // half-width, overwriting the rise-time averages there.
            for (movingAvgIndex = start_index; movingAvgIndex <= 200 - start_index; movingAvgIndex++)
            {
                avgDataValue = 0.0;
                for (int i = movingAvgIndex - start_index; i <= movingAvgIndex + start_index; i++)
                {
                    avgDataValue = avgDataValue + Data[i];
                }
                movingAverage[movingAvgIndex] = avgDataValue / (int)TestParameters[8].Value;
            }

            // Look for maximum value of the moving avg
            overshootMaxValue = 0;

            // The peak search starts from 0, so the result is the largest average over the rise
            // window, or 0 if none is positive.
            for (int i = start_index; i <= 200 - start_index; i++)
            {
                if (movingAverage[i] > overshootMaxValue)
                {
                    overshootMaxValue = movingAverage[i];
                }
            }

            // Find difference between maximum and drift median
            _MeasuredOvershoot[AnalyteName][Channel] = overshootMaxValue - _driftMedian[AnalyteName][Channel];

            // Only an overshoot above TestParameters[6] fails. With the utility limit of 15, a
            // peak of 50016 over a median of 50001.1 gives 14.9 and passes.
            if (_MeasuredOvershoot[AnalyteName][Channel] > (int)TestParameters[6].Value)
            {
                _OverShootTestResult[AnalyteName][Channel] = false;
                FinalResult = TestResult.Failed;
                _overallSettlingTestResults[AnalyteName][Channel] = false;
            }
            else
            {
                _OverShootTestResult[AnalyteName][Channel] = true;
            }

            #endregion Measured Overshoot
        }

        /// <summary>
        /// Fits an ordinary least-squares line through the first P_ArraySize points and returns it
        /// through P_Gain and P_Offset. The slope is Σ(x − mean x)·y / Σ(x − mean x)², and the
        /// intercept is (Σy − slope·Σx) / n. For example, x = 1, 2, 3 and y = 2, 4, 6 give mean 2,
        /// denominator 2 and numerator −2 + 0 + 6 = 4, so the slope is 2 and the intercept (12 −
        /// 12) / 3 = 0.
        /// </summary>
        private void LeastSquaresFitIntegers(double[] P_ValuesX, double[] P_ValuesY, int P_ArraySize, ref double P_Gain, ref double P_Offset)
        {
            // Working copies one entry longer than the point count; only indices below P_ArraySize
            // are used.
            double[] XArray = new double[P_ArraySize + 1];
            double[] YArray = new double[P_ArraySize + 1];

            double summX = 0.0;
            double summY = 0.0;

            for (int i = 0; i < P_ArraySize; i++)
            {
                XArray[i] = P_ValuesX[i];
                YArray[i] = P_ValuesY[i];

                summX = summX + XArray[i];
                summY = summY + YArray[i];
            }
            double sumX = summX;
            double sumY = summY;

            double meanX = sumX / P_ArraySize;
            double ssr = 0;
            double Gain = 0;
            for (int i = 0; i < P_ArraySize; i++)
            {
                double temp = (XArray[i]) - meanX;
                ssr = ssr + temp * temp;
                Gain = Gain + temp * YArray[i];
            }

            // The division needs x values that are not all equal; equally spaced sample times meet
            // this whenever there are two or more points.
            Gain = Gain / ssr;

            double Offset = (sumY - sumX * Gain) / P_ArraySize;

            P_Gain = Gain;
            P_Offset = Offset;
        }

        /// <summary>
        /// Handles calibration events on a background thread and ignores them unless the test is
        /// running. From the autozero step it records SetValue as the channel's offset and
        /// OutputValue as its emission. Each recorded event advances the shared progress counter by
        /// one, matching the extra step per channel per analyte that DoTest adds to _range.
        /// </summary>
        private void OnCalibrationData(CalibrationEventData obj)
        {
            if (Status != TestStatus.Running)
            {
                return;
            }

            if (obj.Step == CalibrationStep.Auto_Zero_Input)
            {
                if (Status == TestStatus.Running)  // Status doesn't get set to calibrating right away so we need this check
                {
                    // An analyte's lists are created zero-filled on its first event, sized to the
                    // channel count so that obj.Channel can index them.
                    if (_Offsets.ContainsKey(obj.Analyte) == false)
                    {
                        // channels always numbered 0 1 2 3 on the board
                        // regardless of logical analyte channel mapping
                        List<long> OffsetsList = new List<long>();
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            OffsetsList.Add(0);
                        }
                        _Offsets.Add(obj.Analyte, OffsetsList);

                        // channels always numbered 0 1 2 3 on the board
                        // regardless of logical analyte channel mapping
                        List<long> EmissionsList = new List<long>();
                        for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                        {
                            EmissionsList.Add(0);
                        }
                        _Emissions.Add(obj.Analyte, EmissionsList);

                    }
                    // A later event for the same analyte and channel overwrites the earlier
                    // values.
                    _Offsets[obj.Analyte][obj.Channel] = obj.SetValue;
                    _Emissions[obj.Analyte][obj.Channel] = obj.OutputValue;

                    // These steps are the autozero share of _range computed in DoTest before
                    // calibration starts.
                    _position++;
                    SetTestProgress("Autozero " + obj.Analyte, _position, _range, true);
                }
            }
        }
    }
}
