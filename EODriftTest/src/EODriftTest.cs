/*
 * Runs a channel drift check on the EO instrument and writes the results into a spreadsheet
 * report. InitializeTest sets four parameters that the other methods read by index, and subscribes
 * OnCalibrationData. DoTest switches the LEDs off, moves two motor axes and runs an autozero,
 * whose per-channel events fill the offset and emission tables. It then reads high-gain PIN diode
 * values in bursts, with a wait between samples. AnalyzeTestResults averages each burst, fits a
 * least-squares line per channel against elapsed time, and fails when any negated slope exceeds
 * the drift limit. DoReport writes results, averages and raw data below named ranges in the
 * template, and ResetTest clears all collected state between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using DocumentFormat.OpenXml;

namespace EODriftTest
{
    /// <summary>
    /// Exported through MEF as an ITestInterface. OnImportsSatisfied fills in its identity and
    /// description, but the data dictionaries stay null until InitializeTest runs.
    /// </summary>
    [ExportOrderMap("AdvancedMeasurementTestM")]
    [System.ComponentModel.Composition.Export(typeof(ITestInterface))]
    public class EODriftTest : Test.TestBase.XFETestBase, ITestInterface, System.ComponentModel.Composition.IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Returned by GetExportTemplate with an "EODriftTest." prefix.
        /// </summary>
        private static readonly string ASSAY_TEMPLATE_FILE = "EODriftTestTemplateRedux.xlsx";

        // test parameters as shown in UI test duration= (test parameters)
        private int _numSamples;
        private int _sampleSpacing;
        private int _samplePerBurst;
        private double _driftLimit;
        /// <summary>
        /// Progress counter shared by two methods. OnCalibrationData adds one per autozero channel
        /// event, DoTest adds one per completed sample, and ResetTest sets it back to zero.
        /// </summary>
        private int _position;
        /// <summary>
        /// Progress denominator that DoTest sets to samples plus analytes times channels, so the
        /// autozero events and the sample loop together fill the bar. For example, 15 + 4 × 4 = 31.
        /// </summary>
        private int _range;

        // store of whole test data raw
        private Dictionary<string, List<long[]>> _DriftTestData;

        // slope per channel
        private Dictionary<string, List<double>> _ResultData;

        // actual time of signal captured
        private Dictionary<string, List<double>> _TimeData;

        // average processed data
        private Dictionary<string, List<double[]>> _AverageTestData;
        /// <summary>
        /// Per analyte, one flag per channel: false when that channel's autozero event reported
        /// FailIgnore, otherwise true.
        /// </summary>
        private Dictionary<string, List<bool>> _autozero;

        /// <summary>
        /// Autozero SetValue per analyte and channel. It stays zero until that channel's event
        /// arrives, and DoReport prints it as Offsets.
        /// </summary>
        private Dictionary<string, List<long>> _Offsets;
        /// <summary>
        /// Autozero OutputValue per analyte and channel, filled alongside _Offsets and printed as
        /// Emissions.
        /// </summary>
        private Dictionary<string, List<long>> _Emissions;


        /// <summary>
        /// Time added to Duration for switching LEDs off: 16 ms per well per analyte.
        /// </summary>
        private TimeSpan _allLEDOFFTime;
        private EventWaitHandle _waitHandle;
        private List<object> _list1;

        /// <summary>
        /// Called by MEF once imports are satisfied. It sets the metadata, the required instrument
        /// descriptors, the step text shown to the user, and a default Duration that InitializeTest
        /// later replaces with one computed from the parameters.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Id = new Guid("{9BDB7836-5B0B-4279-8C48-1DBCF0789CFA}");
            Version = 1.8;
            Name = "Drift Test";
            Description =
                "This test will check if the channels are stable and not drifting. First a autozero is done then data will be captured for the specified duration. If the data from the high gain channels are not stable, and error will be recorded. You will need an hydrated cartridge and an utility plate filled with calibrant. This test requires user interaction.";
            MandatorySuccess = false;
            Priority = 18;
            Type = "EO";
            InstrumentList.Add(InstrumentDescriptor.AUTOZERO);
            InstrumentList.Add(InstrumentDescriptor.MOVEMENT);
            InstrumentList.Add(InstrumentDescriptor.MIXING_SPEED);
            InstrumentList.Add(InstrumentDescriptor.MIXING_TIME);
            InstrumentList.Add(InstrumentDescriptor.BOARD_TEMPERATURE);
            InstrumentList.Add(InstrumentDescriptor.ANALOG_BOARD_VERSION);
            InstrumentList.Add(InstrumentDescriptor.AVERAGE);
            InstrumentList.Add(InstrumentDescriptor.BACKGROUND);
            FullTestDescription.Add("This test will check if the channels are stable and not drifting.");
            FullTestDescription.Add("If the power has not been ON for 5 minutes, wait 5 minutes.");
            FullTestDescription.Add("1.Autozero calibration.");
            FullTestDescription.Add("2.Data collection.");
            FullTestDescription.Add(" a.Clusters of data are taken for each channel for a specified number of samples.");
            FullTestDescription.Add(" b.Each data cluster will be collected as fast as possible.");
            FullTestDescription.Add(" c.Each sample data cluster will be averaged together to create a data point.");
            FullTestDescription.Add("3.Conduct a least squares fit of the data points for each channel over the entire set.");
            FullTestDescription.Add("4.For each channel determine the slope of the drift.");
            FullTestDescription.Add("5.If the drift on one channel is greater than the DRIFTLIMIT, the test fails.");

            Released = true;
            NeedUser = false;

            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

            // Five minutes, the same warm-up the description asks for.
            MinimumConnectionTime = TimeSpan.FromMinutes(5);

            _list1 = new List<object> { true, false };
            // Placeholder value; InitializeTest and ResetTest recompute Duration from the
            // parameters and the controller's analyte layout.
            Duration = TimeSpan.FromMinutes(8);
        }


        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Registers the two extra style keys DoReport reads from StyleMap for channel headers and
        /// slope cells. The other keys DoReport uses are not added here.
        /// </summary>
        public override void LoadStyles()
        {
            base.LoadStyles();

            string[] aux = { "GRID_CENTER_TITLE", "SLOPEDATA" };
            foreach (string st in aux)
            {
                StyleMap.Add(st, GetStyleRef(st));
            }
        }

        public override string GetExportTemplate()
        {
            return "EODriftTest." + ASSAY_TEMPLATE_FILE;
        }

        /// <summary>
        /// Runs its body only while Initialized is false, so OnCalibrationData is subscribed, on a
        /// background thread, once per initialization. The defaults are 15 samples, 30 s spacing,
        /// 20 readings per burst and a drift limit of 0.028 bits/sec, loosened to 0.1 when not
        /// started from the utility.
        /// </summary>
        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            if (!Initialized)
            {
                _DriftTestData = new Dictionary<string, List<long[]>>();
                _ResultData = new Dictionary<string, List<double>>();
                _TimeData = new Dictionary<string, List<double>>();
                _AverageTestData = new Dictionary<string, List<double[]>>();
                _autozero = new Dictionary<string, List<bool>>();
                _Offsets = new Dictionary<string, List<long>>();
                _Emissions = new Dictionary<string, List<long>>();

                base.InitializeTest(Controller, FromUtility);

                _numSamples = 15;
                _sampleSpacing = 30;
                _samplePerBurst = 20;
                _driftLimit = .028;
                if (!FromUtility)
                {
                    _driftLimit = 0.1;
                }

                // The order of these adds matters. DoTest, AnalyzeTestResults, DoReport and
                // ResetTest read the parameters by index: 0 is samples, 1 spacing, 2 burst size
                // and 3 drift limit. They cast Value to int or double accordingly.
                TestParameters.Clear();
                TestParameter parameter1 = new TestParameter("NumberOfSamples", _numSamples, 15, 10, 50, "", false);
                TestParameter parameter2 = new TestParameter("SampleSpacing", _sampleSpacing, 30, 30, 60, "sec", false);
                TestParameter parameter3 = new TestParameter("NumSamplesPerBurst", _samplePerBurst, 20, 10, 40, "", false);
                // The current value is _driftLimit, so outside the utility it starts at 0.1 while
                // the next argument stays 0.028.
                TestParameter parameter4 = new TestParameter("DriftLimit", _driftLimit, .028, 0, 5, "bits/sec", false);


                TestParameters.Add(parameter1);
                TestParameters.Add(parameter2);
                TestParameters.Add(parameter3);
                TestParameters.Add(parameter4);

                // Estimated length is the LED-off allowance, plus samples times spacing in
                // seconds, plus 10 ms per channel. With 8 wells and 4 analytes of 4 channels: 512
                // ms + 15 × 30 s + 160 ms = 450.672 s.
                _allLEDOFFTime = TimeSpan.FromMilliseconds(Controller.ControllerEO.NumWellsPerAnalyte * Controller.ControllerEO.GetAvailableAnalytes().Count * 16);
                Duration = _allLEDOFFTime + TimeSpan.FromSeconds((int)TestParameters[0].Value * (int)TestParameters[1].Value);
                Duration += TimeSpan.FromMilliseconds(Controller.ControllerEO.GetAvailableAnalytes().Count * Controller.ControllerEO.NumChannelsPerAnalyte * 10);

                //subscription
                EventAggregator.GetEvent<CalibrationEvent_BG>().Subscribe(OnCalibrationData, ThreadOption.BackgroundThread);
                AvailableInUtility = false;

            }
        }

        /// <summary>
        /// Writes the verdict beside the FINAL_RESULT name and the four parameter values into
        /// PARAMETER1 to PARAMETER4, and stops there for aborted or not-started runs. Otherwise it
        /// writes three sections downward from the OUTPUTPLACE cell: per-analyte results,
        /// per-sample averages and raw readings. One _startRow counter advances through all of
        /// them.
        /// </summary>
        public override void DoReport()
        {
            DefinedNameVal finalResultInfo = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");

            if (Result == TestResult.Passed)
            {
                Xlsxwrapper.SetValue(finalResultInfo.SheetName, finalResultInfo.StartColumn, uint.Parse(finalResultInfo.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.Failed)
            {
                Xlsxwrapper.SetValue(finalResultInfo.SheetName, finalResultInfo.StartColumn, uint.Parse(finalResultInfo.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.Aborted)
            {
                Xlsxwrapper.SetValue(finalResultInfo.SheetName, finalResultInfo.StartColumn, uint.Parse(finalResultInfo.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.Waiting)
            {
                Xlsxwrapper.SetValue(finalResultInfo.SheetName, finalResultInfo.StartColumn, uint.Parse(finalResultInfo.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
            }

            // Column 4 of the FINAL_RESULT row gets the description for every outcome; a failed
            // run also gets it in bold in column 3 below.
            Xlsxwrapper.SetValue(finalResultInfo.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), uint.Parse(finalResultInfo.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);
            Xlsxwrapper.SetValueForNamedRange("PARAMETER1", (int)TestParameters[0].Value);
            Xlsxwrapper.SetValueForNamedRange("PARAMETER2", (int)TestParameters[1].Value);
            Xlsxwrapper.SetValueForNamedRange("PARAMETER3", (int)TestParameters[2].Value);
            Xlsxwrapper.SetValueForNamedRange("PARAMETER4", (double)TestParameters[3].Value);

            if (Result == TestResult.Aborted || Result == TestResult.Waiting)
            {
                return;
            }
            if (Result == TestResult.Failed)
            {
                Xlsxwrapper.SetValue(finalResultInfo.SheetName, OpenXMLUtil.ColumnNumberToLabel(3), uint.Parse(finalResultInfo.StartRow.ToString()), ResultDescription, StyleMap["BOLD_STYLE"]);
            }

            DefinedNameVal _outputPlace = Xlsxwrapper.GetDefinedNameByKey("OUTPUTPLACE");
            string _sheetName = _outputPlace.SheetName;
            // StartRow is parsed from text into the row counter that every later write in this
            // method shares.
            uint _startRow = uint.Parse(_outputPlace.StartRow);

            Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Results per Channels", StyleMap["BOLD_STYLE"]);
            _startRow++;

            // Each analyte block contains an analyte row, a blank row, the Offsets heading, a
            // channel header, offsets, emissions and a blank row. It continues with a channel
            // header, slope, per-channel verdict, board ID, board channel and two blank rows.
            // Channel i always lands in column 2 + i.
            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Analyte:", StyleMap["BOLD_STYLE"]);
                Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2), _startRow, analyte, StyleMap["NORMAL_STYLE"]);
                _startRow += 2;
                Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Offsets", StyleMap["BOLD_STYLE"]);
                _startRow++;
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), _startRow, "Ch " + (i + 1), StyleMap["GRID_CENTER_TITLE"]);
                }
                _startRow++;
                Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Offsets:", StyleMap["BOLD_STYLE"]);
                // Offsets and emissions exist only for analytes that produced an autozero event;
                // otherwise the row gets only its label.
                if (_Offsets.ContainsKey(analyte))
                {
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        long offset = _Offsets[analyte][i];
                        Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), _startRow, offset, StyleMap["CENTER_GRID_STYLE"]);
                    }
                }
                _startRow++;
                Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Emissions:", StyleMap["BOLD_STYLE"]);
                if (_Emissions.ContainsKey(analyte))
                {
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        long emission = _Emissions[analyte][i];
                        Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), _startRow, emission, StyleMap["CENTER_GRID_STYLE"]);
                    }
                }
                _startRow += 2;
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), _startRow, "Ch " + (i + 1), StyleMap["GRID_CENTER_TITLE"]);
                }
                _startRow++;
                Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Slope", StyleMap["BOLD_STYLE"]);
                if (_ResultData.ContainsKey(analyte))
                {
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), _startRow, _ResultData[analyte][i], StyleMap["SLOPEDATA"]);
                    }
                }
                _startRow++;
                Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Result", StyleMap["BOLD_STYLE"]);
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    // A channel is marked PASSED when its absolute slope is below the drift limit.
                    // Otherwise FAILED is written only when the overall result is Failed, and the
                    // cell is left unwritten in other cases. These cells and the board rows below
                    // are addressed through the FINAL_RESULT sheet name rather than _sheetName.
                    if (Math.Abs(_ResultData[analyte][i]) < (double)TestParameters[3].Value)
                    {
                        Xlsxwrapper.SetValue(finalResultInfo.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), _startRow, "PASSED", StyleMap["GRID_GOOD_STYLE"]);
                    }
                    else
                        if (Result == TestResult.Failed)
                    {
                        Xlsxwrapper.SetValue(finalResultInfo.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), _startRow, "FAILED", StyleMap["GRID_ERROR_STYLE"]);
                    }
                }
                _startRow++;
                Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Board ID", StyleMap["BOLD_STYLE"]);
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    // Board ID repeats the analyte's board address in every channel column, while
                    // Board Channel gives each channel's mapped channel on that board.
                    Xlsxwrapper.SetValue(finalResultInfo.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), _startRow, Controller.ControllerEO.MapBoard(analyte).ToString(), StyleMap["CENTER_GRID_STYLE"]);
                }
                _startRow++;
                Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Board Channel", StyleMap["BOLD_STYLE"]);
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    Xlsxwrapper.SetValue(finalResultInfo.SheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), _startRow, Controller.ControllerEO.MapChannelOnBoard(analyte, i), StyleMap["CENTER_GRID_STYLE"]);
                }
                _startRow += 2;
            }
            _startRow += 2;

             Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Averaged data bursts per Channels", StyleMap["BOLD_STYLE"]);
            _startRow++;

            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Analyte:", StyleMap["BOLD_STYLE"]);
                Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2), _startRow, analyte, StyleMap["NORMAL_STYLE"]);

                _startRow++;

                Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Time", StyleMap["GRID_CENTER_TITLE"]);

                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), _startRow, "Ch " + (i + 1), StyleMap["GRID_CENTER_TITLE"]);
                }
                _startRow++;

                // One row per averaged sample. The time shown is that of the sample's first burst
                // reading, at index i × burst size, so sample 2 with 20 readings per burst uses
                // time[40].
                if (_AverageTestData.ContainsKey(analyte) && _TimeData.ContainsKey(analyte))
                {
                    for (int i = 0; i < _AverageTestData[analyte].Count(); i++)
                    {
                        var time = _TimeData[analyte];
                        Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, time[i * (int)TestParameters[2].Value], StyleMap["GRID_CENTER_TITLE"]);

                        for (int j = 0; j < Controller.ControllerEO.NumChannelsPerAnalyte; j++)
                        {
                            var aux = _AverageTestData[analyte];
                            Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + j), _startRow, aux[i][j], StyleMap["GRID_CENTER_TITLE"]);
                        }
                        _startRow++;
                    }

                }

                _startRow += 2;
            }
            _startRow += 2;

            Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Raw Data per Channels", StyleMap["BOLD_STYLE"]);
            _startRow++;

            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Analyte:", StyleMap["BOLD_STYLE"]);
                Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2), _startRow, analyte, StyleMap["NORMAL_STYLE"]);

                _startRow++;

                Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, "Time", StyleMap["GRID_CENTER_TITLE"]);

                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), _startRow, "Ch " + (i + 1), StyleMap["GRID_CENTER_TITLE"]);
                }
                _startRow++;

                // Raw section: one row per reading, so samples × burst size rows per analyte (300
                // by default), each with its own elapsed time.
                if (_DriftTestData.ContainsKey(analyte) && _TimeData.ContainsKey(analyte))
                {
                    for (int i = 0; i < _DriftTestData[analyte].Count(); i++)
                    {
                        var time = _TimeData[analyte];
                        Xlsxwrapper.SetValue(_sheetName, _outputPlace.StartColumn, _startRow, time[i], StyleMap["GRID_CENTER_TITLE"]);

                        for (int j = 0; j < Controller.ControllerEO.NumChannelsPerAnalyte; j++)
                        {
                            var aux = _DriftTestData[analyte];
                            Xlsxwrapper.SetValue(_sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + j), _startRow, aux[i][j], StyleMap["GRID_CENTER_TITLE"]);
                        }
                        _startRow++;
                    }

                }

                _startRow += 2;
            }
        }

        /// <summary>
        /// Collects the drift data. It returns early whenever BeginTest, GoTo, CheckAbort or
        /// WaitFor report true; the exception and calibration-failure paths instead end the test as
        /// Aborted here.
        /// </summary>
        public override void DoTest(object DoTestData)
        {
            // Progress total is one step per sample plus one per channel autozero event.
            _range = (int)TestParameters[0].Value;
            _range += Controller.ControllerEO.NumChannelsPerAnalyte * Controller.ControllerEO.GetAvailableAnalytes().Count;

            if (BeginTest(true))
                return;

            // Reference point for every recorded time. Times are seconds since this moment, so
            // they include the motor moves and the calibration before the first reading.
            DateTime startTime = DateTime.Now;

            try
            {
                // The LEDs are switched off and both axes positioned before the autozero; a true
                // result from either GoTo ends the method at once.
                Controller.ControllerEO.AllLEDOff();

                if (GoTo(MotorAxis.Diff1, MotorPosition.FirstWell, _position, _range))
                {
                    return;
                }

                if (GoTo(MotorAxis.Diff2, MotorPosition.Home, _position, _range))
                {
                    return;
                }
            }
            catch (Exception gotException)
            {
                // Exceptions during LED-off or moves abort the test.
                TraceHelper.WriteInfo("DoTest; Exception : {0}", gotException.Message);
                CompleteTest(TestResult.Aborted, "Exception was thrown during LED-off or motor move");
                return;
            }

            // Do autozero

            try
            {
                // Runs calibration for all available analytes with only the first flag set, and
                // treats a true result as failure. While it runs, OnCalibrationData receives the
                // AutoZero events that fill the offsets, emissions and progress.
                if (Controller.DoCalibration(Controller.ControllerEO.GetAvailableAnalytes(), true, false,
                    false, false, false, false, false, false,
                    false, false))
                {
                    CompleteTest(TestResult.Aborted, "The calibration was not successful.");
                    return;
                }
            }
            catch (Exception gotException)
            {
                TraceHelper.WriteInfo("DoTest; Exception : {0}", gotException.Message);
                CompleteTest(TestResult.Aborted, "Exception was thrown during calibration");
                return;
            }

            // Perform test
            for (int sampleNumber = 0; sampleNumber < (int)TestParameters[0].Value; sampleNumber++)
            {
                // Each sample is a burst of back-to-back readings followed by a wait of
                // SampleSpacing seconds, which also follows the last sample.
                SetTestProgress("Capturing Data", _position, _range);
                for (int burstIndex = 0; burstIndex < (int)TestParameters[2].Value; burstIndex++)
                {
                    foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
                    {
                        // The time is taken once per analyte per reading, before its channels are
                        // read. It is appended alongside the reading, so both lists keep the same
                        // length and index.
                        TimeSpan currTime = DateTime.Now - startTime;
                        BoardAddress boardAddress = Controller.ControllerEO.MapBoard(analyte);
                        long[] signals = new long[Controller.ControllerEO.NumChannelsPerAnalyte];
                        for (int j = 0; j < Controller.ControllerEO.NumChannelsPerAnalyte; j++)
                        {
                            int channel = Controller.ControllerEO.MapChannelOnBoard(analyte, j);
                            // Channel j of the analyte is mapped to its physical channel on the
                            // analyte's board before the read. An abort between channels returns
                            // before this analyte's partial reading is stored.
                            signals[j] = Controller.ControllerEO.GetHighGainPINDiodeData(boardAddress, channel);

                            if (CheckAbort())
                                return;
                        }
                        // Readings are appended in sample-major order, so reading b of sample s
                        // sits at index s × burst size + b; AnalyzeTestResults and DoReport rely
                        // on this layout.
                        if (!_DriftTestData.Keys.Contains(analyte))
                        {
                            List<long[]> aux = new List<long[]>();
                            aux.Add(signals);
                            _DriftTestData.Add(analyte, aux);
                        }
                        else
                        {
                            _DriftTestData[analyte].Add(signals);
                        }


                        if (!_TimeData.Keys.Contains(analyte))
                        {
                            List<double> aux = new List<double>();
                            aux.Add(currTime.TotalSeconds);
                            _TimeData.Add(analyte, aux);
                        }
                        else
                        {
                            _TimeData[analyte].Add(currTime.TotalSeconds);
                        }
                    }
                }

                SetTestProgress("Waiting", _position, _range);
                // A true result from WaitFor ends the method before CompleteTest. _position
                // advances only after a full sample and its wait.
                if (WaitFor(TimeSpan.FromSeconds((int)TestParameters[1].Value)))
                {
                    return;
                }

                _position++;
            }
            if (CheckAbort())
                return;  // return before CompleteTest because we already did it in the abort

            CompleteTest();
        }

        /// <summary>
        /// Clears all collected data and progress so a rerun starts from empty lists.
        /// AnalyzeTestResults needs this because it appends averages and adds slopes per analyte.
        /// Duration is recomputed only when parameters exist, using the same formula as
        /// InitializeTest.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
            _position = 0;
            _DriftTestData.Clear();
            _ResultData.Clear();
            _TimeData.Clear();
            _AverageTestData.Clear();
            _autozero.Clear();
            _Offsets.Clear();
            _Emissions.Clear();

            if (TestParameters.Count > 0)
            {
                Duration = _allLEDOFFTime + TimeSpan.FromSeconds((int)TestParameters[0].Value * (int)TestParameters[1].Value);
                Duration += TimeSpan.FromMilliseconds(Controller.ControllerEO.GetAvailableAnalytes().Count * Controller.ControllerEO.NumChannelsPerAnalyte * 10);
            }
        }

        /// <summary>
        /// Starts as Passed and becomes Failed when any channel of any analyte exceeds the drift
        /// limit. The first pass sums each sample's burst readings per channel and divides by the
        /// burst size; for example, 20 readings summing to 2000 give 100. It indexes samples ×
        /// burst size readings per analyte in _DriftTestData, as a full DoTest run stores them.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        //calculation is called after finish the test
        {
            TestResult _myResult = TestResult.Passed;
            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                List<long[]> lsigns = _DriftTestData[analyte];
                for (int sampleNumber = 0; sampleNumber < (int)TestParameters[0].Value; sampleNumber++)
                {
                    double[] asigns = new double[Controller.ControllerEO.NumChannelsPerAnalyte];
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        asigns[i] = 0;
                    }
                    for (int burstIndex = 0; burstIndex < (int)TestParameters[2].Value; burstIndex++)
                    {
                        for (int j = 0; j < Controller.ControllerEO.NumChannelsPerAnalyte; j++)
                        {
                            asigns[j] += lsigns[sampleNumber * (int)TestParameters[2].Value + burstIndex][j];
                        }
                    }
                    // average the sample burst data
                    for (int j = 0; j < Controller.ControllerEO.NumChannelsPerAnalyte; j++)
                    {
                        asigns[j] = asigns[j] / (int)TestParameters[2].Value;
                    }
                    if (!_AverageTestData.Keys.Contains(analyte))
                    {
                        List<double[]> data = new List<double[]>();
                        data.Add(asigns);
                        _AverageTestData.Add(analyte, data);
                    }
                    else
                    {
                        _AverageTestData[analyte].Add(asigns);
                    }
                }
            }
            // The second pass fits an ordinary least-squares slope of average value against time
            // for each channel, using each sample's first-reading time as x.
            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                List<double> aux = new List<double>();
                //doing least square fitting
                for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    double d_xy = 0;
                    double d_x = 0;
                    double d_y = 0;
                    double dxx = 0;
                    double n = 0;
                    for (int sampleNumber = 0; sampleNumber < _AverageTestData[analyte].Count(); sampleNumber++)
                    {
                        var samples = _AverageTestData[analyte];
                        var time = _TimeData[analyte];
                        d_y += samples[sampleNumber][i];
                        double localtime = time[(sampleNumber * (int)TestParameters[2].Value)];
                        d_xy += localtime * samples[sampleNumber][i];
                        d_x += localtime;
                        dxx += localtime * localtime;
                        n++;
                    }
                    double dResult = 0;
                    // A zero count or zero denominator, as with a single sample or identical
                    // times, leaves the slope at 0, which passes.
                    if (n != 0 && ((n * dxx) - (d_x * d_x)) != 0)
                    {
                        // The slope is −(nΣxy − ΣxΣy)/(nΣxx − (Σx)²), so a falling signal gives a
                        // positive value. For times 0, 30, 60 s and averages 100, 99, 98: n = 3,
                        // Σx = 90, Σy = 297, Σxy = 8850 and Σxx = 4500. The numerator is −180 and
                        // the denominator 5400, giving 0.0333, which exceeds 0.028 and fails.
                        dResult = -1 * ((n * d_xy - d_x * d_y) / ((n * dxx) - (d_x * d_x)));
                    }
                    aux.Add(dResult);
                    // The absolute value is compared, so drift in either direction counts.
                    if (Math.Abs(dResult) > (double)TestParameters[3].Value)
                    {
                        _myResult = TestResult.Failed;
                    }
                }
                // Dictionary.Add throws if the analyte already has slopes, so _ResultData must be
                // cleared by ResetTest before another analysis.
                _ResultData.Add(analyte, aux);
            }
            return _myResult;
        }

        /// <summary>
        /// Handles calibration events delivered on a background thread during DoCalibration,
        /// counting only AutoZero events received while Status is Running. The first event for an
        /// analyte creates its flag, offset and emission lists with one slot per channel. Each
        /// event then overwrites the slot at its Channel, which must lie from 0 to channels − 1.
        /// </summary>
        private void OnCalibrationData(CalibrationEventData calibrationEventData)
        {
            if (Status != TestStatus.Running)
                return;
            if (calibrationEventData.Step == CalibrationStep.AutoZero && Status == TestStatus.Running)
            {
                if (!_autozero.ContainsKey(calibrationEventData.Analyte))
                {
                    List<bool> aux = new List<bool>();
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        aux.Add(true);
                    }
                    _autozero.Add(calibrationEventData.Analyte, aux);

                    List<long> offsets = new List<long>();
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        offsets.Add(0);
                    }
                    _Offsets.Add(calibrationEventData.Analyte, offsets);
                    List<long> emissions = new List<long>();
                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        emissions.Add(0);
                    }
                    _Emissions.Add(calibrationEventData.Analyte, emissions);


                }
                // FailIgnore sets the flag false and any other quality sets it true, so a later
                // event for the same channel replaces an earlier flag.
                if (calibrationEventData.Quality == CalibrationQuality.FailIgnore)
                {
                    _autozero[calibrationEventData.Analyte][calibrationEventData.Channel] = false;
                }
                else
                {
                    _autozero[calibrationEventData.Analyte][calibrationEventData.Channel] = true;
                }
                _Offsets[calibrationEventData.Analyte][calibrationEventData.Channel] = calibrationEventData.SetValue;
                _Emissions[calibrationEventData.Analyte][calibrationEventData.Channel] = calibrationEventData.OutputValue;
                // Shares _position with DoTest; each AutoZero event counts one step toward _range.
                _position++;
                SetTestProgress("Autozero " + calibrationEventData.Analyte, _position, _range, true);
            }
        }
    }
}
