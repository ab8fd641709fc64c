/*
 * Runs an LED drift check: for each analyte it lights one row or one column of wells at a time,
 * sets O2 or pH wells to the configured LED power, and takes a configured number of timed bursts
 * of low-gain readings, storing them in _RowDatas by analyte. InitializeTest builds the parameter
 * list, which the rest of the class reads by position, and estimates the run time. DoTest saves
 * the gains and LED values, turns the LEDs off, moves the motors, captures the readings and
 * restores the saved settings. AnalyzeTestResults runs DoStatistics on each captured group and
 * fails if any slope's magnitude exceeds the limit. DoReport then writes the verdict, slopes,
 * gains, averages and raw readings into the spreadsheet template.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;

using MIRONO.Infrastructure.Instrument.Controller;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using TestBase = Test.TestBase;

namespace LEDDriftTest
{
    /// <summary>
    /// Exported through MEF as an ITestInterface, so the composition container creates the instance
    /// and calls OnImportsSatisfied once imports are in place.
    /// </summary>
    [Export(typeof(ITestInterface))]
    [ExportOrderMap("AdvancedMeasurementTestT")]
    public class LEDDriftTest : TestBase.XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {        
        /// <summary>
        /// GetExportTemplate prefixes this with the namespace to name the spreadsheet template that
        /// the report is written into.
        /// </summary>
        private static readonly string ASSAY_TEMPLATE_FILE = "LEDDriftTestTemplateRedux.xlsx";

        /// <summary>
        /// Default values that InitializeTest copies into TestParameters; after that the capture,
        /// analysis and report code read the parameter values by index, not these fields.
        /// </summary>
        int _numSamples;
        int _sampleSpacing;
        int _samplePerBurst;
        double _driftLimit;
        /// <summary>
        /// _position counts completed bursts and _range is the progress total passed to
        /// SetTestProgress; ResetTest sets _position back to zero and DoTest recomputes _range.
        /// </summary>
        int _position;
        int _range;
        int _O2LEDPower;
        int _pHLEDPower;
        int _dwellTime;
        int _target;

        /// <summary>
        /// Both are keyed by analyte name: reference gains per channel, and LED values flattened in
        /// row-major well order. SaveCurrentSettings fills them so RestoreCurrentSettings can write
        /// them back, and DoReport prints the gains.
        /// </summary>
        private Dictionary<string, List<int>> _OriginalGain;
        private Dictionary<string, List<int>> _OriginalLED;
        /// <summary>
        /// Per analyte, holds one RowData per row (row capture) or per column (column capture),
        /// each with one RowDataBurst per sample. An analyte's entry is added only after all its
        /// groups finish, so an interrupted run leaves that analyte missing.
        /// </summary>
        private Dictionary<string, List<RowData>> _RowDatas;

        /// <summary>
        /// Time allowed for switching every LED off; InitializeTest computes it and both
        /// InitializeTest and ResetTest use it as the starting Duration before adding the capture
        /// estimate.
        /// </summary>
        private TimeSpan _allLEDOFFTime;
        /// <summary>
        /// Used only as a timed pause for the dwell before each capture. No code in this class sets
        /// it, so WaitOne always returns after its timeout.
        /// </summary>
        private EventWaitHandle _waitHandle;

        public void OnImportsSatisfied()
        {
            // Sets the fixed identity and scheduling metadata and creates the manual-reset wait
            // handle that the capture methods use for the dwell pause.
            Id = new Guid("{03AE4CBE-D5A6-4B50-981D-89FE50F7406A}");
            Version = 1.4;
            Name = "LED Drift Test";
            Description = "This test will check if the LEDs are stable and not drifting.";
            MandatorySuccess = false;
            Priority = 8;
            Type = "LED";
            InstrumentList.Add(InstrumentDescriptor.XFp);
            InstrumentList.Add(InstrumentDescriptor.XFd);
            InstrumentList.Add(InstrumentDescriptor.XFe96);
            InstrumentList.Add(InstrumentDescriptor.XFe4x24);
            InstrumentList.Add(InstrumentDescriptor.XFe24);
            InstrumentList.Add(InstrumentDescriptor.XFe96L);
            InstrumentList.Add(InstrumentDescriptor.XFe4x6H);
            InstrumentList.Add(InstrumentDescriptor.XFeQ);
            MinimumConnectionTime = TimeSpan.FromMinutes(5);
            Released = true;
            NeedUser = false;
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            // Initial estimate only; InitializeTest replaces it with a value derived from the
            // instrument layout and the parameter values.
            Duration = TimeSpan.FromMinutes(33);

            FullTestDescription.Add("This test will check if the LEDs are stable and not drifting.");
            FullTestDescription.Add("If the power has not been ON for 5 minutes, wait 5 minutes.");
            FullTestDescription.Add("1.Data collection.");
            FullTestDescription.Add(" a.Data is taken for each LED, every 30 seconds for a specified number of samples.");
            FullTestDescription.Add(" b.Each data cluster will be collected as fast as possible.");
            FullTestDescription.Add(" c.Each sample data cluster will be averaged together to create a data point.");
            FullTestDescription.Add("2.Conduct a least squares fit of the data points for each LED over the entire set.");
            FullTestDescription.Add("3.For each LED determine the slope of the drift.");
            FullTestDescription.Add("4.Verify that the absolute value of the slope of the drift does not exceed 0.028 bits per second.");
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Registers only the two style names specific to this report; DoReport also uses keys such
        /// as GRID_GOOD_STYLE and BOLD_STYLE, which are not added here.
        /// </summary>
        public override void LoadStyles()
        {
            base.LoadStyles();

            string[] styles = new string[]
            {
                "GRID_CENTER_TITLE",
                "SLOPEDATA"
            };

            foreach (string s in styles)
            {
                StyleMap.Add(s, GetStyleRef(s));
            }
        }

        public override string GetExportTemplate()
        {
            // Yields LEDDriftTest.LEDDriftTestTemplateRedux.xlsx, a namespace-qualified name of
            // the form used for embedded resources.
            return "LEDDriftTest." + ASSAY_TEMPLATE_FILE;
        }

        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            // Runs once per instance. The dictionaries are created here because ResetTest clears
            // them without a null check, so ResetTest must not run before the first
            // InitializeTest.
            if (!Initialized)
            {
                _RowDatas = new Dictionary<string, List<RowData>>();
                _OriginalGain = new Dictionary<string, List<int>>();
                _OriginalLED = new Dictionary<string, List<int>>();

                base.InitializeTest(Controller, FromUtility);
                _numSamples = 12;
                _sampleSpacing = 10;
                _samplePerBurst = 3;
                _driftLimit = 0.155;
                _O2LEDPower = 2000;
                _pHLEDPower = 5000;
                _dwellTime = 800;
                _target = 55000;

                // Outside the utility the limit becomes 1.0, and that value is passed below as the
                // DriftLimit parameter's current value, while 0.155 stays as its other value.
                if (FromUtility == false)
                {
                    _driftLimit = 1.0; // always pass from uSystem
                }

                // The Add order below fixes the indices used everywhere else: 0 samples, 1 spacing
                // in seconds, 2 readings per burst, 3 drift limit, 4 O2 LED power, 5 pH LED power,
                // 6 dwell in ms, 7 target. Reordering them changes which value each method reads.
                TestParameters.Clear();
                MIRONO.Infrastructure.Diagnostics.TestParameter NumberOfSamples = new MIRONO.Infrastructure.Diagnostics.TestParameter("NumberOfSamples", _numSamples, _numSamples, 5, 50, "", false);
                MIRONO.Infrastructure.Diagnostics.TestParameter SampleSpacing = new MIRONO.Infrastructure.Diagnostics.TestParameter("SampleSpacing", _sampleSpacing, _sampleSpacing, 5, 60, "sec", false);
                MIRONO.Infrastructure.Diagnostics.TestParameter NumSamplesPerBurst = new MIRONO.Infrastructure.Diagnostics.TestParameter("NumSamplesPerBurst", _samplePerBurst, _samplePerBurst, 10, 40, "", false);
                MIRONO.Infrastructure.Diagnostics.TestParameter DriftLimit = new MIRONO.Infrastructure.Diagnostics.TestParameter("DriftLimit", _driftLimit, 0.155, 0, 5, "bits/sec", false);
                MIRONO.Infrastructure.Diagnostics.TestParameter O2LEDPower = new MIRONO.Infrastructure.Diagnostics.TestParameter("O2LEDPower", _O2LEDPower, _O2LEDPower, 1000, 5000, "", false);
                MIRONO.Infrastructure.Diagnostics.TestParameter pHLEDPower = new MIRONO.Infrastructure.Diagnostics.TestParameter("pHLEDPower", _pHLEDPower, 3000, 1000, 10000, "", false);
                MIRONO.Infrastructure.Diagnostics.TestParameter WaitingTime = new MIRONO.Infrastructure.Diagnostics.TestParameter("WaitTime", _dwellTime, _dwellTime, 500, 1000, "ms", false);
                MIRONO.Infrastructure.Diagnostics.TestParameter TargetReference = new MIRONO.Infrastructure.Diagnostics.TestParameter("TargetReference", _target, _target, 45000, 60000, "", false);

                TestParameters.Add(NumberOfSamples);
                TestParameters.Add(SampleSpacing);
                TestParameters.Add(NumSamplesPerBurst);
                TestParameters.Add(DriftLimit);
                TestParameters.Add(O2LEDPower);
                TestParameters.Add(pHLEDPower);
                TestParameters.Add(WaitingTime);
                TestParameters.Add(TargetReference);

                // Allows 16 ms per well per analyte; for example, 96 wells and 2 analytes give 16
                // × 96 × 2 = 3072 ms.
                _allLEDOFFTime = TimeSpan.FromMilliseconds(16 * Controller.ControllerEO.NumWellsPerAnalyte * Controller.ControllerEO.GetAvailableAnalytes().Count);
                Duration = _allLEDOFFTime;

                int NumAnalytes = Controller.ControllerEO.GetAvailableAnalytes().Count;
                int NumberOfSamples_ = (int)TestParameters[0].Value;
                int WaitingTime_ = (int)TestParameters[6].Value;
                int ColumnOrRows_;
                int NumRowOrCol = Controller.ControllerEO.NumWellsPerAnalyte;
                int SampleSpacing_ = (int)TestParameters[1].Value;
                int NumSamplesPerBurst_ = (int)TestParameters[2].Value;

                // Layouts with 8 or 96 wells per analyte count 8 LED groups and all other layouts
                // count 6; DoTest uses the same 8-or-96 test to choose between row and column
                // capture.
                if (Controller.ControllerEO.NumWellsPerAnalyte == 8 || Controller.ControllerEO.NumWellsPerAnalyte == 96)
                {
                    ColumnOrRows_ = 8;
                }
                else
                {
                    ColumnOrRows_ = 6;
                }

                // Per analyte and group, the estimate adds 2 ms per well, 30 ms, the dwell, and
                // for each sample 60 ms per reading plus the spacing. For example, with 2
                // analytes, 8 groups, 96 wells, an 800 ms dwell, 12 samples, 3 readings and 10 s
                // spacing: 12 × (180 + 10000) = 122160, plus 192 + 30 + 800 gives 123182, × 8 =
                // 985456, × 2 = 1970912 ms. That is about 32.8 minutes on top of the LED-off time.
                Duration += TimeSpan.FromMilliseconds(NumAnalytes * (ColumnOrRows_ * (2 * NumRowOrCol + 30 + WaitingTime_ + NumberOfSamples_ * (NumSamplesPerBurst_ * 60 + SampleSpacing_ * 1000))));

                // Every instrument descriptor other than XFe4x24 is marked as not available in the
                // utility.
                if (Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.XFe4x24)
                {
                    AvailableInUtility = false;
                }
            }
        }

        #region reporting
        /// <summary>
        /// Writes into the template's named ranges: the verdict and description, parameters 0
        /// through 6, and, for completed runs, three sections with slopes plus gains, averaged
        /// bursts, and raw readings. The Slope and Average values read here are the ones on which
        /// AnalyzeTestResults runs DoStatistics.
        /// </summary>
        public override void DoReport()
        {
            MIRONO.Infrastructure.DefinedNameVal ov;
            // FINAL_RESULT gives the sheet, column and row of the verdict cell; the result
            // description goes in column 4 of the same row.
            ov = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");
            if (Result == TestResult.Pass)
            {
                Xlsxwrapper.SetValue(ov.SheetName, ov.StartColumn, uint.Parse(ov.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.Fail)
            {
                Xlsxwrapper.SetValue(ov.SheetName, ov.StartColumn, uint.Parse(ov.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.Abort)
            {
                Xlsxwrapper.SetValue(ov.SheetName, ov.StartColumn, uint.Parse(ov.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.NotStarted)
            {
                Xlsxwrapper.SetValue(ov.SheetName, ov.StartColumn, uint.Parse(ov.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            Xlsxwrapper.SetValue(ov.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), uint.Parse(ov.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);

            // Each cast has to match the type the parameter was built from in InitializeTest, for
            // example double for the drift limit at index 3.
            Xlsxwrapper.SetValueForNamedRange("PARAMETER1", (int)TestParameters[0].Value);
            Xlsxwrapper.SetValueForNamedRange("PARAMETER2", (int)TestParameters[1].Value);
            Xlsxwrapper.SetValueForNamedRange("PARAMETER3", (int)TestParameters[2].Value);
            Xlsxwrapper.SetValueForNamedRange("PARAMETER4", (double)TestParameters[3].Value);
            Xlsxwrapper.SetValueForNamedRange("PARAM5", (int)TestParameters[4].Value);
            Xlsxwrapper.SetValueForNamedRange("PARAM6", (int)TestParameters[5].Value);
            Xlsxwrapper.SetValueForNamedRange("PARAM7", (int)TestParameters[6].Value);

            // Stops here because an interrupted capture returns before adding the current analyte
            // to _RowDatas, so the lookups below could find no entry.
            if (Result == TestResult.Abort || Result == TestResult.NotStarted)
            {
                return;
            }

            // OUTPUTPLACE anchors the slope and average sections; the code moves down rows by hand
            // from its start row.
            ov = Xlsxwrapper.GetDefinedNameByKey("OUTPUTPLACE");

            string outputSheet = ov.SheetName;
            uint outputStartingRow = uint.Parse(ov.StartRow);

            Xlsxwrapper.SetValue(outputSheet, ov.StartColumn, outputStartingRow, "Slopes", StyleMap["BOLD_STYLE"]);
            outputStartingRow++;

            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                Xlsxwrapper.SetValue(outputSheet, ov.StartColumn, outputStartingRow, "Analyte:", StyleMap["BOLD_STYLE"]);
                Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(2), outputStartingRow, analyte, StyleMap["NORMAL_STYLE"]);
                outputStartingRow += 2;

                // Column 1 holds the row letters, so the column headers 1 to N start at column 2.
                int column = 2;
                for (int x = 0; x < Controller.ControllerEO.NumColumnsPerAnalyte; x++)
                {
                    Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow, x + 1, StyleMap["GRID_CENTER_TITLE"]);
                    column++;
                }

                // In the 24-well layout the gains take an extra column with one value per row;
                // other layouts put them in a row under the grid with one value per column, which
                // matches how _OriginalGain is indexed below.
                if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                {
                    Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow, "Gain", StyleMap["GRID_CENTER_TITLE"]);
                }

                outputStartingRow++;

                // Row labels are letters counted from A, so row 0 is A and row 2 is C.
                int baseAlpha = Convert.ToByte('A');
                for (int y = 0; y < Controller.ControllerEO.NumRowsPerAnalyte; y++)
                {
                    char c = (char)(baseAlpha + y);
                    string row_alpha = c.ToString();
                    Xlsxwrapper.SetValue(outputSheet, ov.StartColumn, outputStartingRow, row_alpha, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                    column = 2;
                    for (int x = 0; x < Controller.ControllerEO.NumColumnsPerAnalyte; x++)
                    {
                        // 24-well data was captured per column, so the RowData index is the column
                        // x and the Slope index is the row y; other layouts were captured per row,
                        // so the two indices swap.
                        if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                        {
                            // Cell colouring uses the same absolute-value comparison against the limit
                            // that AnalyzeTestResults uses.
                            if (Math.Abs(_RowDatas[analyte][x].Slope[y]) > (double)TestParameters[3].Value)
                            {
                                Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow, _RowDatas[analyte][x].Slope[y], StyleMap["GRID_ERROR_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow, _RowDatas[analyte][x].Slope[y], StyleMap["GRID_GOOD_STYLE"]);
                            }
                        }
                        else
                        {
                            if (Math.Abs(_RowDatas[analyte][y].Slope[x]) > (double)TestParameters[3].Value)
                            {
                                Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow , _RowDatas[analyte][y].Slope[x], StyleMap["GRID_ERROR_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow , _RowDatas[analyte][y].Slope[x], StyleMap["GRID_GOOD_STYLE"]);
                            }
                        }
                        column++;
                    }

                    if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                    {
                        // _OriginalGain is indexed by row here, so this needs at least
                        // NumRowsPerAnalyte channel gains saved for the analyte.
                        Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow, _OriginalGain[analyte][y], StyleMap["CENTER_GRID_STYLE"]);
                    }
                    
                    outputStartingRow++;
                }

                if (Controller.ControllerEO.NumWellsPerAnalyte != 24)
                {
                    column = 2;
                    Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(1), outputStartingRow, "Gain", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                    for (int x = 0; x < Controller.ControllerEO.NumColumnsPerAnalyte; x++)
                    {
                        // Here the gains are indexed by column, so this needs at least
                        // NumColumnsPerAnalyte saved channel gains.
                        Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow, _OriginalGain[analyte][x], StyleMap["CENTER_GRID_STYLE"]);
                        column++;
                    }
                }
                
                // Leaves two rows between analytes.
                outputStartingRow += 2;
            }

            // Each analyte gets one spreadsheet row per sample, with the elapsed time in column 1
            // and then one averaged reading per well, ordered A1, A2, … B1 across the columns.
            Xlsxwrapper.SetValue(outputSheet, ov.StartColumn, outputStartingRow, "Average Data", StyleMap["BOLD_STYLE"]);
            outputStartingRow++;

            foreach(string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                Xlsxwrapper.SetValue(outputSheet, ov.StartColumn, outputStartingRow, "Analyte:", StyleMap["BOLD_STYLE"]);
                Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(2), outputStartingRow, analyte, StyleMap["NORMAL_STYLE"]);
                outputStartingRow += 2;


                int column = 2;
                Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(1), outputStartingRow, "Time", StyleMap["GRID_CENTER_TITLE"]);
                int baseAlpha = Convert.ToByte('A');
                for (int x = 0; x < Controller.ControllerEO.NumRowsPerAnalyte; x++)
                {
                    for (int y = 0; y < Controller.ControllerEO.NumColumnsPerAnalyte; y++)
                    {
                        char c = (char)(baseAlpha + x);
                        // Each header joins the row letter and the 1-based column number, such as
                        // B3 for row 1, column 2.
                        string r_c = c.ToString() + (y + 1).ToString();
                        Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow, r_c, StyleMap["GRID_CENTER_TITLE"]);
                        column++;
                    }
                }
                outputStartingRow++;

                for (int x = 0; x < (int)TestParameters[0].Value; x++)
                {
                    column = 2;
                    for (int y = 0; y < Controller.ControllerEO.NumRowsPerAnalyte; y++)
                    {
                        for (int z = 0; z < Controller.ControllerEO.NumColumnsPerAnalyte; z++)
                        {
                            if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                            {
                                // The time is written once per spreadsheet row and taken from the
                                // first group's RowData. Later groups were captured after it and
                                // have their own elapsed times, which this column does not show.
                                if (y == 0 && z == 0)
                                {
                                    Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(1), outputStartingRow, _RowDatas[analyte][z].Data[x].AverageTime.TotalSeconds, StyleMap["CENTER_GRID_STYLE"]);
                                }
                                Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow, _RowDatas[analyte][z].Data[x].Average[y], StyleMap["CENTER_GRID_STYLE"]);
                            }
                            else
                            {
                                if (y == 0 && z == 0)
                                {
                                    Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(1), outputStartingRow, _RowDatas[analyte][y].Data[x].AverageTime.TotalSeconds, StyleMap["CENTER_GRID_STYLE"]);
                                }
                                Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow, _RowDatas[analyte][y].Data[x].Average[z], StyleMap["CENTER_GRID_STYLE"]);
                            }
                            column++;
                        }
                    }
                    outputStartingRow++;
                }


                outputStartingRow += 2;
            }

            // RAWDATA is a separate anchor, so the raw section restarts at its own sheet and start
            // row.
            ov = Xlsxwrapper.GetDefinedNameByKey("RAWDATA");

            outputSheet = ov.SheetName;
            outputStartingRow = uint.Parse(ov.StartRow);

            Xlsxwrapper.SetValue(outputSheet, ov.StartColumn, outputStartingRow, "RAW Data", StyleMap["BOLD_STYLE"]);
            outputStartingRow += 2;

            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                Xlsxwrapper.SetValue(outputSheet, ov.StartColumn, outputStartingRow, "Analyte:", StyleMap["BOLD_STYLE"]); 
                Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(2), outputStartingRow, analyte, StyleMap["NORMAL_STYLE"]);
                outputStartingRow += 2;

                int column = 2;
                Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(1), outputStartingRow, "Time", StyleMap["GRID_CENTER_TITLE"]);
                int baseAlpha = Convert.ToByte('A');
                for (int x = 0; x < Controller.ControllerEO.NumRowsPerAnalyte; x++)
                {
                    for (int y = 0; y < Controller.ControllerEO.NumColumnsPerAnalyte; y++)
                    {
                        char c = (char)(baseAlpha + x);
                        string r_c = c.ToString() + (y + 1).ToString();
                        Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow, r_c, StyleMap["GRID_CENTER_TITLE"]);
                        column++;
                    }
                }
                outputStartingRow++;

                // Writes one spreadsheet row per reading, so each analyte gets samples ×
                // readings-per-burst rows, for example 12 × 3 = 36 with the defaults. Each
                // reading's list is indexed by row in the 24-well layout and by column in other
                // layouts.
                for (int v = 0; v < (int)TestParameters[0].Value; v++)
                {
                    for (int x = 0; x < (int)TestParameters[2].Value; x++)
                    {
                        column = 2;
                        for (int y = 0; y < Controller.ControllerEO.NumRowsPerAnalyte; y++)
                        {
                            for (int z = 0; z < Controller.ControllerEO.NumColumnsPerAnalyte; z++)
                            {
                                if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                                {
                                    if (y == 0 && z == 0)
                                    {
                                        // Time[x] is the elapsed time of that single reading,
                                        // measured from the end of its group's dwell.
                                        Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(1), outputStartingRow, _RowDatas[analyte][z].Data[v].Time[x].TotalSeconds, StyleMap["CENTER_GRID_STYLE"]);
                                    }
                                    Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow, _RowDatas[analyte][z].Data[v].Data[x][y], StyleMap["CENTER_GRID_STYLE"]);

                                }
                                else
                                {
                                    if (y == 0 && z == 0)
                                    {
                                        Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(1), outputStartingRow, _RowDatas[analyte][y].Data[v].Time[x].TotalSeconds, StyleMap["CENTER_GRID_STYLE"]);
                                    }
                                    Xlsxwrapper.SetValue(outputSheet, OpenXMLUtil.ColumnNumberToLabel(column), outputStartingRow, _RowDatas[analyte][y].Data[v].Data[x][z], StyleMap["CENTER_GRID_STYLE"]);

                                }
                                column++;
                            }
                        }
                        outputStartingRow++;
                    }
                }

                outputStartingRow += 2;
            }
        }
        #endregion

        #region test
        /// <summary>
        /// Computes the progress total and, if BeginTest allows it, saves settings, turns the LEDs
        /// off, moves the carousel and elevator, captures, restores settings and completes the
        /// test. In this class a true return from BeginTest, GoTo, WaitFor, CheckAbort or either
        /// capture method ends the current step early.
        /// </summary>
        public override void DoTest(object Data)
        {
            // _range is samples × groups × analytes, with groups counted as columns for 24 wells
            // and as rows otherwise; for example 12 × 8 × 2 = 192. Each completed burst moves
            // _position up by one.
            if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
            {
                _range = (int)TestParameters[0].Value * Controller.ControllerEO.NumColumnsPerAnalyte * Controller.ControllerEO.GetAvailableAnalytes().Count;
            }
            else
            {
                _range = (int)TestParameters[0].Value * Controller.ControllerEO.NumRowsPerAnalyte * Controller.ControllerEO.GetAvailableAnalytes().Count;
            }

            if (BeginTest(true) == false)
            {
                // save current LED settings and gain settings
                SaveCurrentSettings();

                // Only the LED-off call and the two motor moves are inside this try; an exception
                // there ends the test as aborted before any capture starts.
                try
                {
                    Controller.ControllerEO.AllLEDOff();
                    
                    if (GoTo(MotorAxis.Carousel, MotorPosition.BarcodeReader, _position, _range, true)) 
                        return;

                    if (GoTo(MotorAxis.Elevator, MotorPosition.Carousel, _position, _range, true)) 
                        return;
                }
                catch (Exception)
                {
                    CompleteTest(TestResult.Aborted, "Exception was thrown during LED-off or motor move");
                    return;
                }
                
                bool result;
                // Row capture is used for 8- or 96-well layouts and column capture for every other
                // layout.
                if (Controller.ControllerEO.NumWellsPerAnalyte == 8 || Controller.ControllerEO.NumWellsPerAnalyte == 96)
                {
                    result = CaptureRowData();
                }
                else
                {
                    result = CaptureColumnData();
                }

                // A true result means the capture stopped early. Settings are restored on that
                // path too, but CompleteTest is called only after a full capture.
                if(result)
                {
                    RestoreCurrentSettings();
                    return;
                }
                        
                RestoreCurrentSettings();

                CompleteTest();
            }
        }
        #endregion

        #region Test Analysis
        /// <summary>
        /// Clears the collected data and counters so the next DoTest can add analyte entries again,
        /// since Dictionary.Add throws on an existing key. It then recomputes Duration with the
        /// same formula as InitializeTest, using the current parameter values.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
            _position = 0;
            _OriginalGain.Clear();
            _OriginalLED.Clear();
            _RowDatas.Clear();

            // Skipped when no parameters exist, because the index lookups below would then be out
            // of range.
            if (TestParameters.Count > 0)
            {
                Duration = _allLEDOFFTime;

                int NumAnalytes = Controller.ControllerEO.GetAvailableAnalytes().Count;
                int NumberOfSamples_ = (int)TestParameters[0].Value;
                int WaitingTime_ = (int)TestParameters[6].Value;
                int ColumnOrRows_;
                int NumRowOrCol = Controller.ControllerEO.NumWellsPerAnalyte;
                int SampleSpacing_ = (int)TestParameters[1].Value;
                int NumSamplesPerBurst_ = (int)TestParameters[2].Value;

                if (Controller.ControllerEO.NumWellsPerAnalyte == 8 || Controller.ControllerEO.NumWellsPerAnalyte == 96)
                {
                    ColumnOrRows_ = 8;
                }
                else
                {
                    ColumnOrRows_ = 6;
                }
                Duration += TimeSpan.FromMilliseconds(NumAnalytes * (ColumnOrRows_ * (2 * NumRowOrCol + 30 + WaitingTime_ + NumberOfSamples_ * (NumSamplesPerBurst_ * 60 + SampleSpacing_ * 1000))));
            }
        }

        /// <summary>
        /// Needs an entry in _RowDatas for every available analyte, which a completed capture
        /// provides. Any one slope beyond the limit makes the result Fail. For example, with limit
        /// 0.155, slopes of 0.15 and -0.16 have magnitudes 0.15 (within) and 0.16 (above), so the
        /// second fails the test.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            TestResult result = TestResult.Pass;

            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                foreach (RowData rd in _RowDatas[analyte])
                {
                    // DoStatistics runs on each stored group every time this method is called,
                    // before any Slope value is read below.
                    rd.DoStatistics();
                }

                for (int x = 0; x < Controller.ControllerEO.NumRowsPerAnalyte; x++)
                {
                    for (int y = 0; y < Controller.ControllerEO.NumColumnsPerAnalyte; y++)
                    {
                        // The index order follows the capture: for 24 wells the RowData is the
                        // column and the slope index is the row; for other layouts the RowData is
                        // the row and the slope index is the column.
                        if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                        {
                            // A slope whose absolute value is above the limit fails the test, as
                            // the description specifies.
                            if (Math.Abs(_RowDatas[analyte][y].Slope[x]) > (double)TestParameters[3].Value)
                            {
                                result = TestResult.Fail;
                            }
                        }
                        else
                        {
                            if (Math.Abs(_RowDatas[analyte][x].Slope[y]) > (double)TestParameters[3].Value)
                            {
                                result = TestResult.Fail;
                            }
                        }
                    }
                }
            }
            return result;
        }
        #endregion

        #region Local Functions
        private bool FindGainForTarget(string analyte)
        {
            return false; // if false keep going
        }

        /// <summary>
        /// For each analyte, goes through its rows in turn. It powers every well in the row,
        /// enables acquisition for that row, pauses for the dwell, then takes the configured number
        /// of bursts spaced by SampleSpacing. It returns true as soon as an abort or wait
        /// interruption occurs, after disabling that row's acquisition, and returns false once all
        /// analytes finish.
        /// </summary>
        private bool CaptureRowData()
        {
            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                BoardAddress bAddr = Controller.ControllerEO.MapBoard(analyte);

                List<RowData> temp_RowDatas = new List<RowData>();


                for (int x = 0; x < Controller.ControllerEO.NumRowsPerAnalyte; x++)
                {
                    RowData rwd = new RowData(x);
                    for (int y = 0; y < Controller.ControllerEO.NumColumnsPerAnalyte; y++)
                    {
                        IXfePoint2D p = Controller.ControllerEO.MapAnalyteOnBoard(analyte, x, y);
                        // string.Equals is an ordinal, case-sensitive comparison, and only O2 and
                        // pH get a power value; wells of any other analyte keep their current LED
                        // setting.
                        if (string.Equals("O2", analyte))
                        {
                            int bitsInt = (int)TestParameters[4].Value;
                            Controller.ControllerEO.SetLEDValue(bAddr, p.Row, p.Column, bitsInt);
                        }
                        else if (string.Equals("pH", analyte))
                        {
                            int bitsInt = (int)TestParameters[5].Value;
                            Controller.ControllerEO.SetLEDValue(bAddr, p.Row, p.Column, bitsInt);
                        }
                    }

                    Controller.SetAcqLEDStatus(analyte, x, true);

                    // dump first sample because LEDs start cold
                    _waitHandle.Reset();
                    // The pause length is parameter 6 in milliseconds, 800 by default.
                    _waitHandle.WaitOne((int)TestParameters[6].Value);

                    // Times are measured from the end of the dwell, so the first reading is near
                    // zero and later readings include every spacing wait.
                    DateTime time = DateTime.Now;
                    for (int ss = 0; ss < (int)TestParameters[0].Value; ss++)
                    {
                        RowDataBurst sample = new RowDataBurst();
                        for (int i = 0; i < (int)TestParameters[2].Value; i++) // collect x number of data points quickly
                        {
                            // Each reading stamps its own elapsed time before it reads, so
                            // readings within a burst differ by the time each read takes.
                            TimeSpan tasp = DateTime.Now - time;
                            sample.Time.Add(tasp);

                            // The whole list returned by ReadLowGains is stored per reading; the
                            // report indexes it by column for row capture and by row for column
                            // capture.
                            List<long> values = Controller.ControllerEO.ReadLowGains(analyte);
                            sample.Data.Add(values);
                            if (CheckAbort())
                            {
                                Controller.SetAcqLEDStatus(analyte, x, false);
                                return true;
                            }
                        }

                        // The spacing wait comes after the burst, so the burst's read time adds to
                        // the interval between the starts of bursts.
                        if (WaitFor(TimeSpan.FromSeconds((int)TestParameters[1].Value),
                                    1000, 1000)) // wait until total time is x seconds
                        {
                            Controller.SetAcqLEDStatus(analyte, x, false);
                            return true;
                        }

                        // A burst is counted and added to its group only after its wait succeeds,
                        // so a burst that is interrupted is discarded.
                        _position++;
                        SetTestProgress("Capturing Data", _position,
                            _range);
                        rwd.Data.Add(sample);
                    }
                    Controller.SetAcqLEDStatus(analyte, x, false);

                    temp_RowDatas.Add(rwd);
                }
                // Added only after every row is captured; Add throws on an existing key, which
                // ResetTest prevents by clearing the dictionary.
                _RowDatas.Add(analyte, temp_RowDatas);
            }

            return false;
        }

        /// <summary>
        /// Follows the same sequence as CaptureRowData with columns as the outer loop. Each RowData
        /// is built with the column index, every well in column y is powered, and SetAcqLEDStatus
        /// receives the column index instead of a row index.
        /// </summary>
        private bool CaptureColumnData()
        {
            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                BoardAddress bAddr = Controller.ControllerEO.MapBoard(analyte);

                List<RowData> temp_RowDatas = new List<RowData>();

                for (int y = 0; y < Controller.ControllerEO.NumColumnsPerAnalyte; y++)
                {
                    RowData rwd = new RowData(y);
                    for (int x = 0; x < Controller.ControllerEO.NumRowsPerAnalyte; x++)
                    {
                        IXfePoint2D p = Controller.ControllerEO.MapAnalyteOnBoard(analyte, x, y);
                        if (string.Equals("O2", analyte))
                        {
                            int bitsInt = (int)TestParameters[4].Value;
                            Controller.ControllerEO.SetLEDValue(bAddr, p.Row, p.Column, bitsInt);
                        }
                        else if (string.Equals("pH", analyte))
                        {
                            int bitsInt = (int)TestParameters[5].Value;
                            Controller.ControllerEO.SetLEDValue(bAddr, p.Row, p.Column, bitsInt);
                        }
                    }

                    Controller.SetAcqLEDStatus(analyte, y, true);

                    // dump first sample because LEDs start cold
                    _waitHandle.Reset();
                    _waitHandle.WaitOne((int)TestParameters[6].Value);

                    // As in row capture, elapsed times start after the dwell and run across all
                    // bursts of this column.
                    DateTime time = DateTime.Now;
                    for (int ss = 0; ss < (int)TestParameters[0].Value; ss++)
                    {
                        RowDataBurst sample = new RowDataBurst();
                        for (int i = 0; i < (int)TestParameters[2].Value; i++) // collect x number of data points quickly
                        {
                            TimeSpan tasp = DateTime.Now - time;
                            sample.Time.Add(tasp);

                            List<long> values = Controller.ControllerEO.ReadLowGains(analyte);
                            sample.Data.Add(values);
                            if (CheckAbort())
                            {
                                Controller.SetAcqLEDStatus(analyte, y, false);
                                return true;
                            }
                        }

                        if (WaitFor(TimeSpan.FromSeconds((int)TestParameters[1].Value),
                                    1000, 1000)) // wait until total time is x seconds
                        {
                            Controller.SetAcqLEDStatus(analyte, y, false);
                            return true;
                        }

                        _position++;
                        SetTestProgress("Capturing Data", _position,
                            _range);
                        rwd.Data.Add(sample);
                        
                    }
                    Controller.SetAcqLEDStatus(analyte, y, false);

                    temp_RowDatas.Add(rwd);
                }
                // The analyte entry is added only after all its columns finish, so an interrupted
                // run leaves it out.
                _RowDatas.Add(analyte, temp_RowDatas);
            }

            return false;
        }

        /// <summary>
        /// Records, for each analyte, the reference gain of each channel and the LED value of each
        /// well, flattened row by row (row 0 columns 0 to N-1, then row 1). RestoreCurrentSettings
        /// walks the wells in the same order with a running index, so the two loop orders must stay
        /// the same.
        /// </summary>
        private void SaveCurrentSettings()
        {
            // Cleared first so a second call does not hit Dictionary.Add's duplicate-key
            // exception.
            _OriginalGain.Clear();
            _OriginalLED.Clear();
            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                List<int> gainL = new List<int>();
                List<int> ledL = new List<int>();
                for (int y = 0; y < Controller.ControllerEO.NumChannelsPerAnalyte; y++)
                {
                    gainL.Add(Controller.ControllerEO.GetReferenceGain(Controller.ControllerEO.MapBoard(analyte), Controller.ControllerEO.MapChannelOnBoard(analyte, y)));
                }

                for (int x = 0; x < Controller.ControllerEO.NumRowsPerAnalyte; x++)
                {
                    for (int y = 0; y < Controller.ControllerEO.NumColumnsPerAnalyte; y++)
                    {                        
                        IXfePoint2D p = Controller.ControllerEO.MapAnalyteOnBoard(analyte, x, y);
                        ledL.Add((int)Controller.ControllerEO.GetLEDValue(Controller.ControllerEO.MapBoard(analyte), p.Row, p.Column));
                    }
                }
                _OriginalGain.Add(analyte, gainL);
                _OriginalLED.Add(analyte, ledL);
            }
        }

        /// <summary>
        /// Writes back the saved gains by channel and the saved LED values by well;
        /// SaveCurrentSettings must already have run for every current analyte, or the dictionary
        /// lookups throw.
        /// </summary>
        private void RestoreCurrentSettings()
        {
            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                for (int y = 0; y < Controller.ControllerEO.NumChannelsPerAnalyte; y++)
                {
                    Controller.ControllerEO.SetReferenceGain(Controller.ControllerEO.MapBoard(analyte), Controller.ControllerEO.MapChannelOnBoard(analyte, y), _OriginalGain[analyte][y], false);
                }

                // index counts wells in the same row-major order used when saving; for example,
                // with 12 columns, row 1 column 3 is entry 15.
                int index = 0;
                for (int x = 0; x < Controller.ControllerEO.NumRowsPerAnalyte; x++)
                {
                    for (int y = 0; y < Controller.ControllerEO.NumColumnsPerAnalyte; y++)
                    {
                        IXfePoint2D p = Controller.ControllerEO.MapAnalyteOnBoard(analyte, x, y);
                        Controller.ControllerEO.SetLEDValue(Controller.ControllerEO.MapBoard(analyte), p.Row, p.Column, _OriginalLED[analyte][index]);
                        index++;
                    }
                }
            }
        }
        #endregion
    }
}
