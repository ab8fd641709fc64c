using MIRONO.Infrastructure.Helpers;
using Test.TestBase;
using MIRONO.Client.Domain;
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Threading;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using DocumentFormat.OpenXml;

namespace NoiseTest {
    /// <summary>
    /// Custom test implementation.
    /// </summary>
    [Export(typeof(ITestInterface))]
    [ExportOrderMap("MeasurementSystemTestF")]
    public class NoiseTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification {
        private EventWaitHandle _waitHandle;
        private int _numSamples;
        private int _interval;
        private Dictionary<string, List<List<int>>> _testData;
        private Dictionary<string, List<List<int>>> _testDataRef;
        private Dictionary<string, List<double>> _StdDev;
        private Dictionary<string, List<double>> _StdDevRef;
        private int _position;
        private int _range;
        private double _maxNoise;
        private double _maxNoiseRef;
        private TimeSpan _allLEDOFFTime;

        private static readonly string ASSAY_TEMPLATE_FILE = "NoiseTestTemplateRedux.xlsx";

        /// <summary>
        ///     This method is called once all the properties specified as imports have been satisfied.
        ///     <para />You can then use the imported properties in this method to initialize your test instance.
        ///     <para />Note that this initialization is different from InitializeTest. This happens right after you test instance is created
        ///     whereas InitializeTest is called right before the test is about to be executed.
        /// </summary>
        public void OnImportsSatisfied() {
            // The Id identifies this test to the client and must stay constant between builds.
            Id = new Guid("{6D8EC58B-7252-4D31-A616-E57AAA79B488}");
            Version = 1.7;

            //***********************************************
            //         Mandatory information for the Client and for the Reports
            //***********************************************

            //The line below specifies the name of the test, unique ID, version and short description
            Name = "Noise";
            Description = "This test will analyze the amplitude of the noise level on each channels.";
            ShortDescription = "verifies that baseline noise levels for each emission channel are within the expected range.";
            MandatorySuccess = false;
            //Specify the priority. The test will be run in the order specified by priority
            Priority = 24.0;
            //Instruments with which the test is compatible.
            Type = "EO";
            NeedUser = true;

            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.ThermorackF);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.BlanksF);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.ReferenceF);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.SummationF);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.XYThetaStageF);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.ZStageF);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.GSCAlphaF);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.LSEAggregationF);
            
            //Specify the mimimum connection time. The Client automatically enforces wait to make sure that the minimum connection time is respected
            //before the test is executed
            MinimumConnectionTime = TimeSpan.FromMinutes(5.0);

            //Specify if the test is released
            Released = false;
            
            //Do some initialization and specify the test description
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            _testData = new Dictionary<string, List<List<int>>>();
            _testDataRef = new Dictionary<string, List<List<int>>>();
            _StdDev = new Dictionary<string, List<double>>();
            _StdDevRef = new Dictionary<string, List<double>>();

            Duration = TimeSpan.FromMinutes(3.0);
            FullTestDescription.Add("This test will analyze the amplitude of the noise level on each channel.");
            FullTestDescription.Add("If the power has not been ON for 5 minutes, wait 5 minutes.");
            FullTestDescription.Add("1. 100 samples are taken at 40ms spacing for each channel.");
            FullTestDescription.Add("2.Take the standard deviation of each channel's.");
            FullTestDescription.Add("3a.The standard deviation of the high-gain data for a given channel must not exceed 0.5 to 4 counts.");
            FullTestDescription.Add("3b.The standard deviation of the reference data for a given channel must not exceed -1 to 1 count.");
            FullTestDescription.Add("4.Save the data.");
        }

        /// <summary>
        ///     <para>Reset the test to its initial state so that it can be re-run by the client.</para>
        /// </summary>
        public override void ResetTest() {
            base.ResetTest();
            _testData.Clear();
            _testDataRef.Clear();
            _StdDev.Clear();
            _StdDevRef.Clear();
            _position = 0;
            if (TestParameters.Count > 0)
            {
                // Estimated run time in ms is analytes * channels per analyte * samples *
                // (interval + 16). With 2 analytes, 8 channels, 100 samples and 40 ms this gives
                // 1600 * 56 = 89600 ms, about 90 s. It is only computed once parameters exist,
                // because it reads parameters 0 and 1.
                Duration = TimeSpan.FromMilliseconds((Controller.ControllerEO.GetAvailableAnalytes().Count * Controller.ControllerEO.NumChannelsPerAnalyte * (int)TestParameters[0].Value) * ((int)TestParameters[1].Value + 16));
            }
        }

        /// <summary>
        ///     <para>This method is called just before the test is going to be executed.</para>
        ///     <para>You can set the default test parameters here but this is not mandatory. If you don't, default parameters will be created for you.</para>
        ///     <para>
        ///         The Controller object gives you access to the root of the Client API and to all the instruments that have been registered with your test.
        ///     </para>
        /// </summary>
        /// <param name="Controller"></param>
        public override void InitializeTest(IInstrumentController Controller, bool FromUtility) {
            // Initialization runs only once per instance. Later calls keep the parameters the user
            // may have modified.
            if (Initialized == false) {
                base.InitializeTest(Controller, FromUtility);

                _numSamples = 100;
                _interval = 40;
                _maxNoise = 4.0;
                _maxNoiseRef = 1.0;
                // Outside the utility the MaximumNoise parameter starts with a value of 25. The
                // pass limits come from the parameter's Minimum and Maximum and are unchanged by
                // this.
                if (!FromUtility)
                {
                    _maxNoise = 25.0;
                }

                //Build the default parameters.
                TestParameters.Clear();

                // The parameter order is relied on by index elsewhere: 0 NumSamples, 1
                // TimeInterval, 2 MaximumNoise, 3 MaximumNoiseRef. The arguments after the value
                // are read here as default, minimum and maximum.
                TestParameter param1 = new TestParameter("NumSamples", _numSamples, 100, 50, 500, "");
                TestParameter param2 = new TestParameter("TimeInterval", _interval, 40, 30, 1000, "ms");
                TestParameter param3 = new TestParameter("MaximumNoise", _maxNoise, 2.0, 0.5, 4.0, "");
                TestParameter param4 = new TestParameter("MaximumNoiseRef", _maxNoiseRef, 0.0, -1.0, 1.0, "");

                TestParameters.Add(param1);
                TestParameters.Add(param2);
                TestParameters.Add(param3);
                TestParameters.Add(param4);
                
                // 16 ms per well across all analytes. Duration is later overwritten with a fixed 3
                // minutes.
                _allLEDOFFTime = TimeSpan.FromMilliseconds(16 * Controller.ControllerEO.NumWellsPerAnalyte * Controller.ControllerEO.GetAvailableAnalytes().Count);
                Duration = _allLEDOFFTime;


                var analyteCount = Controller.ControllerEO.GetAvailableAnalytes().Count;
                var wellCount = Controller.ControllerEO.NumWellsPerAnalyte;
                var channelCount = Controller.ControllerEO.NumChannelsPerAnalyte;

                Duration = TimeSpan.FromMinutes(3.0);
                AvailableInUtility = false;
            }
        }

        public override void LoadStyles()
        {
            base.LoadStyles();
        }

        public override string GetExportTemplate() {
            // The template is addressed by its name prefixed with the namespace.
            return "NoiseTest." + ASSAY_TEMPLATE_FILE;
        }

        /// <summary>
        /// <para>This method is called when the test is executed.
        /// </para>
        /// <para> In this method we report the progress of the test to the client using the SetTestProgress method.
        /// This method will update the progress bar and update the estimated time remaining for the test to run. 
        /// </para>
        /// </summary>
        /// <param name="Data">
        ///     <para>Test specific parameter.</para>
        ///     <para>This parameter could be used to specify a list of parameters that need to be passed to the test for it to run.</para>
        ///     <para>This parameter might be removed in a later version.</para>
        /// </param>
        public override void DoTest(object Data) {
            // Clears data and deviations left by a previous run, so the dictionary Add calls below
            // and in AnalyzeTestResults do not meet a key that already exists.
            ResetTest();
            if (BeginTest(true))
            {
                return;
            }

            // Total number of samples across all analytes and channels. It is the denominator for
            // the progress bar, and _position counts up to it one sample at a time.
            _range = Controller.ControllerEO.GetAvailableAnalytes().Count * Controller.ControllerEO.NumChannelsPerAnalyte * (int)TestParameters[0].Value;

            try
            {
                //All LEDs Off
                Controller.ControllerEO.AllLEDOff(string.Empty, false);         // read all the channels with LEDs off


                //Go to Origin 
                if (GoTo(MotorAxis.ZAxis, MotorPosition.Z_Shipping, _position, _range, true))
                {
                    return;
                }
                if (GoTo(MotorAxis.XYThetaStage, MotorPosition._0on0on0, _position, _range, true))
                {
                    return;
                }
            }
            catch (Exception)
            {
                CompleteTest(TestResult.Failed, "Exception was thrown during test preparation");
                return;
            }


            //Calibration
            try
            {
                // The calibration reads the controller's current assay: set it as the other calibrating tests do.
                Controller.CurrentAssay = Controller.InstrumentType.CreateAssay();
                // Calibration runs after the stage moves and before any reading. A true result is
                // treated as a failed calibration and aborts the test.
                if (Controller.DoCalibration(Controller.ControllerEO.GetAvailableAnalytes(), true))
                {
                    CompleteTest(TestResult.Abort, "The calibration was not successful.");
                    return;
                }
            }
            catch (Exception)
            {
                CompleteTest(TestResult.Abort, "Exception was thrown during calibration");
                return;
            }

            foreach (var analytes in Controller.ControllerEO.GetAvailableAnalytes())
            {
                var high_gains = new List<List<int>>();
                var refs = new List<List<int>>();
                for (var Ch = 0; Ch < Controller.ControllerEO.NumChannelsPerAnalyte; Ch++)
                {
                    // collect multiple samples for given channel
                    for (int i = 0; i < (int)TestParameters[0].Value; i++)
                    {
                        DateTime sample_start_time = DateTime.Now;
                        // Each sample row is created only while channel 0 is measured, and later
                        // channels append to the same rows. The table is therefore indexed
                        // [sample][channel], and the channel loop must start at 0 or the row index
                        // below is out of range.
                        if (Ch == 0)
                        {
                            // prep arrays to collect measurements
                            var high_gain = new List<int>();
                            var referenceGain = new List<int>();
                            high_gains.Add(high_gain);
                            refs.Add(referenceGain);
                        }

                        var high_gain_ch = Controller.ControllerEO.MapChannelOnBoard(analytes, Ch);
                        // take latest sample
                        var high_gain_PD = Controller.ControllerEO.GetHighGainPINDiodeData(Controller.ControllerEO.MapBoard(analytes), high_gain_ch);
                        // Appending rather than indexing puts channel Ch at position Ch of the row
                        // only because channels are visited in ascending order.
                        high_gains[i].Add((int)high_gain_PD); // store high_gain pd measurement

                        // The reference reading uses the same board and board channel as the
                        // high-gain reading, so both tables share channel indexes.
                        var ref_gain_PD = Controller.ControllerEO.GetReferencePINDiodeData(Controller.ControllerEO.MapBoard(analytes), high_gain_ch);
                        refs[i].Add((int)ref_gain_PD); // store reference pd measurement

                        // Time spent on the two readings is measured but not subtracted from the
                        // wait, so the actual spacing is the interval plus the reading time.
                        double measurement_time = (DateTime.Now - sample_start_time).TotalMilliseconds;

                        // Resetting the manual-reset handle first makes any earlier signal unable
                        // to skip this wait, so the gap between samples is the TimeInterval
                        // parameter.
                        _waitHandle.Reset();
                        _waitHandle.WaitOne(TimeSpan.FromMilliseconds((int)TestParameters[1].Value));
                        // An abort returns without CompleteTest, so data for the analyte being
                        // measured is not stored.
                        if (CheckAbort())
                        {
                            return;
                        }

                        // Progress is reported after each sample, labelled with the analyte and
                        // the zero-based channel.
                        SetTestProgress(analytes + " CH " + Ch.ToString(), _position, _range, false);
                        _position++;
                    }
                }

                // Data is stored only after every channel of an analyte is complete.
                _testData.Add(analytes, high_gains);
                _testDataRef.Add(analytes, refs);
            }
            CompleteTest();
        }

        /// <summary>
        /// Report the results of the test. Here we update a template Excel workbook with data collected from the test run.
        /// </summary>
        public override void DoReport() {
            //Generate and formate the result report
            var Result_Template = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");

            if (Result == TestResult.Passed) {
                Xlsxwrapper.SetValue(Result_Template.SheetName, Result_Template.StartColumn, uint.Parse(Result_Template.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            } else if (Result == TestResult.Failed) {
                Xlsxwrapper.SetValue(Result_Template.SheetName, Result_Template.StartColumn, uint.Parse(Result_Template.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            } else if (Result == TestResult.Abort) {
                Xlsxwrapper.SetValue(Result_Template.SheetName, Result_Template.StartColumn, uint.Parse(Result_Template.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            } else if (Result == TestResult.NotStarted) {
                Xlsxwrapper.SetValue(Result_Template.SheetName, Result_Template.StartColumn, uint.Parse(Result_Template.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            // The run's result description goes to column 4 of the verdict row.
            Xlsxwrapper.SetValue(Result_Template.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), uint.Parse(Result_Template.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);

            // Named ranges P_1 to P_4 in the template receive the parameter values and limits, in
            // the fixed order of TestParameters.
            Xlsxwrapper.SetValueForNamedRange("P_1", (int)TestParameters[0].Value, null);
            Xlsxwrapper.SetValueForNamedRange("P_2", (int)TestParameters[1].Value, null);
            Xlsxwrapper.SetValueForNamedRange("P_3_MIN", (double)TestParameters[2].Minimum, null);
            Xlsxwrapper.SetValueForNamedRange("P_3_MAX", (double)TestParameters[2].Maximum, null);
            Xlsxwrapper.SetValueForNamedRange("P_4_MIN", (double)TestParameters[3].Minimum, null);
            Xlsxwrapper.SetValueForNamedRange("P_4_MAX", (double)TestParameters[3].Maximum, null);


            // Aborted and not-started runs have no data or deviations, so only the verdict and
            // parameters are written.
            if (Result == TestResult.Abort || Result == TestResult.NotStarted)
            {
                return;
            }


            var _template = Xlsxwrapper.GetDefinedNameByKey("OUTPUTPLACE");
            string _sheetName = _template.SheetName;
            // The named range stores its row as text, and it is parsed to the uint row index that
            // SetValue takes.
            uint Row_Output = uint.Parse(_template.StartRow);

            foreach (var analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                Xlsxwrapper.SetValue(_sheetName, _template.StartColumn, Row_Output, "Analyte:", StyleMap["BOLD_STYLE"]);
                Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2), Row_Output, analyte, StyleMap["NORMAL_STYLE"]);

                Row_Output++;
                int HalfChns = Controller.ControllerEO.NumChannelsPerAnalyte;
                for (int j = 0; j < Controller.ControllerEO.NumChannelsPerAnalyte; j++)
                {
                    Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + j), Row_Output, "Ch " + (j + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    // Reference columns sit to the right of all high-gain columns: channel j goes
                    // to column 2 + j and its reference to column 2 + j + channel count.
                    Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + j + HalfChns), Row_Output, "Ch " + (j + 1).ToString() + " Ref", StyleMap["GRID_TITLE_STYLE"]);
                }

                Row_Output++;
                // Analytes without stored data still get their title rows but no table.
                if (_testData.ContainsKey(analyte))
                {
                    // high gain table
                    var highGainData = _testData[analyte];
                    var referenceData = _testDataRef[analyte];

                    // The raw table has one row per sample, with columns as laid out in the header
                    // row above.
                    for (int i = 0; i < (int)TestParameters[0].Value; i++)
                    {
                        for (int j = 0; j < Controller.ControllerEO.NumChannelsPerAnalyte; j++)
                        {
                            Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + j), Row_Output, highGainData[i][j], StyleMap["CENTER_GRID_STYLE"]);
                            Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + j + HalfChns), Row_Output, referenceData[i][j], StyleMap["CENTER_GRID_STYLE"]);
                        }
                        Row_Output++;
                    }
                    Row_Output++;
                    // now place std devs
                    Xlsxwrapper.SetValue(_sheetName, _template.StartColumn, Row_Output, "SD", StyleMap["BOLD_STYLE"]);
                    for (int j = 0; j < Controller.ControllerEO.NumChannelsPerAnalyte; j++)
                    {
                        Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + j), Row_Output, _StdDev[analyte][j], StyleMap["CENTER_GRID_STYLE"]);
                        Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + j + HalfChns), Row_Output, _StdDevRef[analyte][j], StyleMap["CENTER_GRID_STYLE"]);
                    }
                    Row_Output++;
                    // place board/channel mapping information
                    Xlsxwrapper.SetValue(_sheetName, _template.StartColumn, Row_Output, "Board Channel", StyleMap["BOLD_STYLE"]);
                    for (int j = 0; j < Controller.ControllerEO.NumChannelsPerAnalyte; j++)
                    {
                        // Board channel mapping is listed for the high-gain columns only.
                        Xlsxwrapper.SetValue(Result_Template.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + j), Row_Output, Controller.ControllerEO.MapChannelOnBoard(analyte, j), StyleMap["CENTER_GRID_STYLE"]);
                    }
                    Row_Output++;
                    Xlsxwrapper.SetValue(_sheetName, _template.StartColumn, Row_Output, "Board Address", StyleMap["BOLD_STYLE"]);
                    for (int j = 0; j < Controller.ControllerEO.NumChannelsPerAnalyte; j++)
                    {
                        Xlsxwrapper.SetValue(Result_Template.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + j), Row_Output, Controller.ControllerEO.MapBoard(analyte).ToString(), StyleMap["CENTER_GRID_STYLE"]);
                    }
                    Row_Output++;
                    Xlsxwrapper.SetValue(_sheetName, _template.StartColumn, Row_Output, "Result", StyleMap["BOLD_STYLE"]);
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        // These are the same bounds AnalyzeTestResults uses, so each cell verdict
                        // matches the overall result.
                        if (_StdDev[analyte][i] > (double)TestParameters[2].Maximum || _StdDev[analyte][i] < (double)TestParameters[2].Minimum)
                        {
                            Xlsxwrapper.SetValue(Result_Template.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), Row_Output, "Fail", StyleMap["GRID_ERROR_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.SetValue(Result_Template.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), Row_Output, "Pass", StyleMap["GRID_GOOD_STYLE"]);
                        }

                        if (_StdDevRef[analyte][i] > (double)TestParameters[3].Maximum || _StdDevRef[analyte][i] < (double)TestParameters[3].Minimum)
                        {
                            Xlsxwrapper.SetValue(Result_Template.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i + HalfChns), Row_Output, "Fail", StyleMap["GRID_ERROR_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.SetValue(Result_Template.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i + HalfChns), Row_Output, "Pass", StyleMap["GRID_GOOD_STYLE"]);
                        }
                    }
                    // Leaves one blank row between analyte blocks.
                    Row_Output += 2;
                }
            }
        }

        /// <summary>
        /// Analyze the data collected and based on criteria specified in the test description above, determine if the test passes of the test fails.
        /// </summary>
        /// <returns>Pass if all channels pass criteria, else FAIL</returns>
        public override TestResult AnalyzeTestResults() {
            TestResult result = TestResult.Passed;
            foreach (var analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                var high_gain_stdevs = new List<double>();
                var ref_stdevs = new List<double>();
                // Every available analyte must have been measured. An aborted run leaves some keys
                // missing, and the indexer then throws.
                var highGainData = _testData[analyte];
                var referenceData = _testDataRef[analyte];
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    var stdev = GetStdDev(highGainData, i);     // calculate standard deviation of specific channel
                    var stdevRef = GetStdDev(referenceData, i); // calculate standard deviation of specific channel
                    high_gain_stdevs.Add(stdev);
                    ref_stdevs.Add(stdevRef);

                    // Pass limits are the Minimum and Maximum of the MaximumNoise and
                    // MaximumNoiseRef parameters, not their Value. A deviation equal to a bound
                    // passes, and one failing channel fails the whole test without stopping the
                    // loop.
                    if (stdev < (double)TestParameters[2].Minimum)
                    {
                        result = TestResult.Failed;
                    }
                    if (stdevRef < (double)TestParameters[3].Minimum)
                    {
                        result = TestResult.Failed;
                    }

                    if (stdev > (double)TestParameters[2].Maximum)
                    {
                        result = TestResult.Failed;
                    }
                    if (stdevRef > (double)TestParameters[3].Maximum)
                    {
                        result = TestResult.Failed;
                    }
                }
                // Add throws if this analyte already has deviations, so this method relies on
                // ResetTest having run before the previous results were computed. DoReport reads
                // these lists by analyte and channel.
                _StdDev.Add(analyte, high_gain_stdevs);
                _StdDevRef.Add(analyte, ref_stdevs);
            }
            return result;
        }

        //Helper function
        /// <summary>
        /// Helper function to calculate the standard deviation
        /// </summary>
        /// <param name="data">Data</param>
        /// <param name="Channel">the channel to calculate</param>
        /// <returns>standard deviation of the data</returns>
        private double GetStdDev(List<List<int>> data, int Channel) {
            // Sums are kept in double, and each squared term is cast before multiplying, so large
            // counts do not overflow int.
            double sum = 0, sum2 = 0, count = 0;
            double variance = 0;
            double stdev = 0;

            // Reads the first NumSamples rows of the table, so it needs at least that many sample
            // rows, each holding an entry at index Channel.
            for (int i = 0; i < (int)TestParameters[0].Value; i++) {
                sum = sum + data[i][Channel];
                sum2 = sum2 + (double)data[i][Channel] * data[i][Channel];
                count++;
            }

            if (count > 1) {
                // Sample variance with the n-1 divisor, from running sums. For readings 10, 12 and
                // 14: sum 36, sum of squares 440, n 3, so (3*440 - 36*36) / (3*2) = 24/6 = 4, and
                // the deviation is 2.
                variance = (count * sum2 - sum * sum) / (count * (count - 1));
            }

            // Rounding in the running-sum formula can leave a tiny negative variance when all
            // readings are equal, and Math.Sqrt would return NaN for it, so anything not above
            // zero is reported as 0. With one sample or none, count stays at or below 1 and the
            // result is also 0.
            if (variance > 0) {
                stdev = Math.Sqrt(variance);
            }
            else {
                stdev = 0;
            }
            return stdev;
        }

        #region TestInterface Implementation
        //Property exposed by the ITestInterface interface that will directly pointing to the Test object that inherits from XFETestBase
        //Do not change.
        string ITestInterface.TestName { get { return TestName; } }
        Guid ITestInterface.TestId { get { return TestId; } }
        string ITestInterface.TestDescription { get { return TestDescription; } }
        List<string> ITestInterface.FullTestDescription { get { return FullTestDescription; } }
        List<string> ITestInterface.WhatYouNeed { get { return WhatYouNeed; } }
        string ITestInterface.TestType { get { return TestType; } }
        string ITestInterface.TestResultDescription { get { return TestResultDescription; } }
        TestResult ITestInterface.CurrentTestResult { get { return CurrentTestResult; } }
        TestStatus ITestInterface.CurrentTestStatus { get { return CurrentTestStatus; } }
        double ITestInterface.TestPriority { get { return TestPriority; } }
        bool ITestInterface.TestNeedUser { get { return TestNeedUser; } }
        double ITestInterface.TestVersion { get { return TestVersion; } }
        bool ITestInterface.AvailableInUtility { get { return AvailableInUtility; } }
        string ITestInterface.TestOutputFileName { get { return TestOutputFileName; } set { TestOutputFileName = value; } }
        bool ITestInterface.TestUseDefaultResultFileName { get { return TestUseDefaultResultFileName; } set { TestUseDefaultResultFileName = value; } }
        bool ITestInterface.TestIsReleased { get { return TestIsReleased; } }
        List<TestParameter> ITestInterface.TestParameters { get { return TestParameters; } }
        bool ITestInterface.TestMandatorySuccess { get { return TestMandatorySuccess; } }
        string ITestInterface.TestInfo { get { return TestInfo; } }
        TimeSpan ITestInterface.TestDuration { get { return TestDuration; } }
        TimeSpan ITestInterface.TestMinimumConnectionTime { get { return TestMinimumConnectionTime; } }
        List<Guid> ITestInterface.MandatoryTests { get { return MandatoryTests; } }
        bool ITestInterface.RunningFromUtility { get { return RunningFromUtility; } }
        string ITestInterface.Notes { get { return Notes; } set { Notes = value; } }

        bool ITestInterface.CanStartNextTest() {
            return CanStartNextTest();
        }

        bool ITestInterface.CanStartTest() {
            return CanStartTest();
        }

        bool ITestInterface.StartTest(bool FromUtility, bool NewLoop = false, int LoopIndex = 0, int NumLoops = 0) {
            return StartTest(FromUtility, NewLoop, LoopIndex, NumLoops);
        }

        bool ITestInterface.ModifyParameter(string Name, object NewValue) {
            return ModifyParameter(Name, NewValue);
        }

        bool ITestInterface.CreateReport() {
            return CreateReport();
        }

        bool ITestInterface.IsTestCompatible() {
            return IsTestCompatible();
        }

        TestParameter ITestInterface.GetParameter(string name) {
            return GetParameter(name);
        }

        void ITestInterface.ResendPreviousRequest() {
            ResendPreviousRequest();
        }

        #endregion
    }
}
