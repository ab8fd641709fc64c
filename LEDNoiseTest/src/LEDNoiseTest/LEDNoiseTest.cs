/*
 * Runs an LED noise check. For each analyte it switches on one row or column group of LEDs at a
 * set power, reads the low-gain values repeatedly, and fails the test if any well's standard
 * deviation exceeds the MaximumNoise parameter. InitializeTest builds six parameters whose list
 * order every other method relies on, plus a duration estimate that ResetTest recomputes. DoTest
 * parks the motors, saves the reference gains and LED values, fills _NoiseData, and restores the
 * saved settings on every exit from the capture step. AnalyzeTestResults computes the statistics
 * and decides the verdict. DoReport writes the verdict, parameters, standard deviations, gains and
 * raw samples into the spreadsheet template.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using Test.TestBase;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace LEDNoiseTest
{
    /// <summary>
    /// Exported through MEF as an ITestInterface, so the host builds it and then calls
    /// OnImportsSatisfied to fill in its metadata.
    /// </summary>
    [Export(typeof(ITestInterface))]
    [ExportOrderMap("AdvancedMeasurementTestU")]
    public class LEDNoiseTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// _position counts samples taken so far and _range is the total expected; both feed the
        /// GoTo and SetTestProgress calls in DoTest and the capture loops.
        /// </summary>
        private int _position, _range;
        /// <summary>
        /// These only seed the initial parameter values; during a run the LED powers and wait time
        /// are read back from TestParameters.
        /// </summary>
        private int _O2LEDPower, _pHLEDPower, _dwellTime;
        private int _numSamples, _interval;
        private double _maxNoise;
        /// <summary>
        /// Keyed by analyte name. Gains hold one reference gain per channel, and LEDs hold one
        /// value per well in row-major order (all columns of row 0, then row 1, and so on).
        /// </summary>
        private Dictionary<string, List<int>> _OriginalGain, _OriginalLED;
        /// <summary>
        /// Per analyte, one entry per row group (8 or 96 wells) or per column group (other
        /// layouts). The list position is the group index that AnalyzeTestResults and DoReport use.
        /// </summary>
        private Dictionary<string, List<LEDNoiseData>> _NoiseData;
        private static readonly string ASSAY_TEMPLATE_FILE = "LEDNoiseTestTemplateRedux.xlsx";
        /// <summary>
        /// Fixed part of the duration estimate, set in InitializeTest and used as the base that
        /// ResetTest adds the capture time onto.
        /// </summary>
        private TimeSpan _allLEDOFFTime;
        /// <summary>
        /// Nothing in this class calls Set on this handle, so each Reset followed by WaitOne simply
        /// blocks for the full timeout and acts as a timed delay.
        /// </summary>
        private EventWaitHandle _waitHandle;

        /// <summary>
        /// Runs once the MEF imports are satisfied. It sets identity, scheduling and instrument
        /// metadata and creates the collections the rest of the class assumes are non-null.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Id = new Guid("{BDF4AC98-531A-4A72-B0CA-04FE28971557}");
            Version = 1.4;
            Name = "LED Noise Test";
            Description = "This test will analyze the amplitude of the noise level on each LEDs.";
            MandatorySuccess = false;
            Priority = 9;
            Type = "LED";
            InstrumentList.Add(InstrumentDescriptor.NetSDP);
            InstrumentList.Add(InstrumentDescriptor.NetMedium);
            InstrumentList.Add(InstrumentDescriptor.NetSmall);
            InstrumentList.Add(InstrumentDescriptor.NetUltraHighGain);
            InstrumentList.Add(InstrumentDescriptor.NetUltraHighGainRedux);
            InstrumentList.Add(InstrumentDescriptor.NetUltraHighGainReduxAgilent);
            InstrumentList.Add(InstrumentDescriptor.NetUltraHighGainReduxAgilentLowVoltage);
            InstrumentList.Add(InstrumentDescriptor.NetXLUltraHighGain);
            // The connection-time requirement matches the warm-up wait given in the description
            // lines below.
            MinimumConnectionTime = TimeSpan.FromMinutes(5); //Warmup is 5
            Released = true;
            NeedUser = false;
            // Manual-reset and created unsignalled, so a WaitOne call returns only after its
            // timeout unless something sets the handle.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            _OriginalGain = new Dictionary<string, List<int>>();
            _OriginalLED = new Dictionary<string, List<int>>();
            _NoiseData = new Dictionary<string, List<LEDNoiseData>>();
            // Placeholder duration; InitializeTest replaces it with an estimate based on the
            // instrument and the parameters.
            Duration = TimeSpan.FromMinutes(3);
            FullTestDescription.Add("This test will analyze the amplitude of the noise level on each LED when it is ON.");
            FullTestDescription.Add("If the power has not been ON for 5 minutes, wait 5 minutes.");
            FullTestDescription.Add("1. 100 samples are taken at 40ms spacing for each LED after being turned ON.");
            FullTestDescription.Add("2.Take the standard deviation of each channel.");
            FullTestDescription.Add("3.The standard deviation of the data for a given channel must not exceed 10 counts.");
            FullTestDescription.Add("4.Save the data.");
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Clears the previous run's data and progress so that the capture methods' Dictionary.Add
        /// calls do not hit duplicate keys. It then recomputes Duration from the current parameter
        /// values, which may have been edited since InitializeTest.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
            _NoiseData.Clear();
            _position = 0;
            // Parameters exist only after InitializeTest, so before that the duration estimate is
            // left as it is.
            if (TestParameters.Count > 0)
            {
                // Starting from the fixed part, instead of adding to the old Duration, keeps
                // repeated resets from piling up time.
                Duration = _allLEDOFFTime;
                int NumAnalytes = Controller.ControllerEO.GetAvailableAnalytes().Count;
                // Indexes follow the order in which InitializeTest adds the parameters: 0
                // NumSamples, 1 TimeInterval, 5 WaitTime.
                int NumSamples = (int)TestParameters[0].Value;
                int WaitTime = (int)TestParameters[5].Value;
                int MotorPasses;
                int NumWells = Controller.ControllerEO.NumWellsPerAnalyte;
                int SampleInterval = (int)TestParameters[1].Value;
                if ((Controller.ControllerEO.NumWellsPerAnalyte == 8) || (Controller.ControllerEO.NumWellsPerAnalyte == 96))
                {
                    MotorPasses = 8;
                }
                else
                {
                    MotorPasses = 6;
                }
                // Worked example with 2 analytes, 24 wells, 6 passes and the defaults (100
                // samples, 40 ms interval, 800 ms wait): 48+30+800+100*(60+40) = 10878 ms per
                // pass, times 6 passes is 65268 ms, times 2 analytes is 130536 ms. This is added
                // to the 768 ms fixed part.
                Duration += TimeSpan.FromMilliseconds(NumAnalytes * (MotorPasses * ((2 * NumWells) + 30 + WaitTime + (NumSamples * (60 + SampleInterval)))));
                /* Estimated time (in ms) of test duration is =  2 motor movements (one in z, one in theta) + extremes for 8 or 6 passes + time to
                   turn LEDs on/off + number of samples + (number of samples in regular intervals)
                 */
            }
        }

        /// <summary>
        /// The Initialized guard means that only the first call builds the parameter list and the
        /// estimate; later calls leave user-edited parameters alone.
        /// </summary>
        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {

            if (!Initialized)
            {
                base.InitializeTest(Controller, FromUtility);
                _numSamples = 100;
                _interval = 40;
                _maxNoise = 10;
                _O2LEDPower = 2000;
                _pHLEDPower = 5000; // from LEDBeadarraySignalLevelsTest
                _dwellTime = 800;
                // Runs started outside the utility allow a looser noise limit (40 counts instead
                // of 10).
                if (!FromUtility)
                {
                    _maxNoise = 40;
                }
                // The order of the Add calls below defines the indexes that every other method
                // reads, so any new parameter must go at the end.
                TestParameters.Clear();
                TestParameter Param1 = new TestParameter("NumSamples", _numSamples, 2, 2, 500, "", false);
                TestParameter Param2 = new TestParameter("TimeInterval", _interval, 10, 10, 1000, "ms", false);
                // Built from the double field _maxNoise; every reader of index 2 casts it to
                // double.
                TestParameter Param3 = new TestParameter("MaximumNoise", _maxNoise, 10, 1, 50, "", false);
                TestParameter Param4 = new TestParameter("O2LEDPower", _O2LEDPower, 2000, 1000, 5000, "", false);
                TestParameter Param5 = new TestParameter("pHLEDPower", _pHLEDPower, 3000, 1000, 10000, "", false);
                TestParameter Param6 = new TestParameter("WaitTime", _dwellTime, 800, 500, 1000, "ms", false);
                TestParameters.Add(Param1);
                TestParameters.Add(Param2);
                TestParameters.Add(Param3);
                TestParameters.Add(Param4);
                TestParameters.Add(Param5);
                TestParameters.Add(Param6);
                // Example: 96 wells and 2 analytes give 16*96*2 = 3072 ms.
                _allLEDOFFTime = TimeSpan.FromMilliseconds(16 * Controller.ControllerEO.NumWellsPerAnalyte * Controller.ControllerEO.GetAvailableAnalytes().Count); // min 2 motor passes per analyte + time to make new LED power settings
                /* Conservatively 16ms is needed to read a gain value.  On the first pass the theta axis is at the extreme so it has some time to turn
                 * the LEDs off.  On the second pass, theta is back at the original position, and the total time is the fixed time of each
                 * measurement.  These passes are fast so time is conservative.
                 */
                Duration = _allLEDOFFTime;
                // Same estimate as in ResetTest, computed here so that Duration is correct before
                // the first reset.
                int NumAnalytes = Controller.ControllerEO.GetAvailableAnalytes().Count;
                int NumSamples = (int)TestParameters[0].Value;
                int WaitTime = (int)TestParameters[5].Value;
                int MotorPasses;
                int NumWells = Controller.ControllerEO.NumWellsPerAnalyte;
                int SampleInterval = (int)TestParameters[1].Value;
                if ((Controller.ControllerEO.NumWellsPerAnalyte == 8) || (Controller.ControllerEO.NumWellsPerAnalyte == 96))
                {
                    MotorPasses = 8;
                }
                else
                {
                    MotorPasses = 6;
                }
                Duration += TimeSpan.FromMilliseconds(NumAnalytes * (MotorPasses * ((2 * NumWells) + 30 + WaitTime + (NumSamples * (60 + SampleInterval)))));
                /* Estimated time (in ms) of test duration is 2 motor movements (one in z, one in theta) + extremes for 8 or 6 passes + time to
                   turn LEDs on/off + number of samples + number of samples in regular intervals */

                if (Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.NetUltraHighGain)
                {
                    AvailableInUtility = false;
                }
            }
        }

        /// <summary>
        /// Adds the two style keys this test needs beyond the base set. DoReport also uses other
        /// keys (GRID_GOOD_STYLE, BOLD_STYLE and more), which must already be in StyleMap after
        /// base.LoadStyles, or the lookup throws.
        /// </summary>
        public override void LoadStyles()
        {
            base.LoadStyles();
            string[] styles = new string[] { 
                "GRID_CENTER_TITLE", 
                "SLOPEDATA" };
            foreach (string s in styles)
            {
                StyleMap.Add(s, GetStyleRef(s));
            }
        }

        public override string GetExportTemplate()
        {
            // Yields "LEDNoiseTest.LEDNoiseTestTemplateRedux.xlsx".
            return "LEDNoiseTest." + ASSAY_TEMPLATE_FILE;
        }

        /// <summary>
        /// Runs a full capture. If BeginTest or a GoTo move returns true, the method returns before
        /// SaveCurrentSettings, so nothing needs restoring. Once the settings are saved, every exit
        /// path restores them.
        /// </summary>
        public override void DoTest(object Data)
        {
            // Resetting first empties _NoiseData and zeroes _position before new groups are added.
            ResetTest();
            if (BeginTest(true))
            {
                return;
            }
            // The total sample count for the progress bar is analytes × groups × NumSamples,
            // matching one _position step per sample. For example, 2 analytes with 8 groups and
            // 100 samples gives 1600.
            if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
            {
                _range = Controller.ControllerEO.GetAvailableAnalytes().Count * Controller.ControllerEO.NumColumnsPerAnalyte * (int)TestParameters[0].Value;
            }
            else
            {
                _range = Controller.ControllerEO.GetAvailableAnalytes().Count * Controller.ControllerEO.NumRowsPerAnalyte * (int)TestParameters[0].Value;
            }
            try
            {
                // All LEDs are switched off before the motors move, so that only the group lit by
                // the capture loop contributes to the readings.
                Controller.ControllerEO.AllLEDOff("", false);
                if (GoTo(MotorAxis.Theta, MotorPosition.Bottom, _position, _range))
                {
                    return;
                }
                if (GoTo(MotorAxis.R, MotorPosition.WaitPosition, _position, _range))
                {
                    return;
                }
            }
            catch (Exception)
            {
                CompleteTest(TestResult.Fail, "Exception during Test preparation");
                return;
            }
            // Must come before any SetLEDValue call in the capture methods, because
            // RestoreCurrentSettings writes back exactly what is stored here.
            SaveCurrentSettings();
            try
            {
                // Plates with 8 or 96 wells per analyte are lit one row at a time; any other
                // layout is lit one column at a time. The same split decides how _NoiseData is
                // indexed.
                if ((Controller.ControllerEO.NumWellsPerAnalyte == 8) || (Controller.ControllerEO.NumWellsPerAnalyte == 96))
                {
                    // A true result means CheckAbort fired. The settings are restored, and the
                    // method returns without CompleteTest.
                    if (CaptureRowData())
                    {
                        RestoreCurrentSettings();
                        return;
                    }
                }
                else
                {
                    if (CaptureColumnData())
                    {
                        RestoreCurrentSettings();
                        return;
                    }
                }
            }
            catch (Exception)
            {
                Controller.ControllerEO.AllLEDOff("", false);
                RestoreCurrentSettings();
                CompleteTest(TestResult.Fail, "Exception during data capture");
                return;
            }
            RestoreCurrentSettings();
            CompleteTest();
        }

        /// <summary>
        /// Writes the verdict and the parameters in every case. The noise tables and raw data are
        /// written only for a run that went on to the analysis, and they rely on the StdDev values
        /// produced when AnalyzeTestResults calls DoStatistics.
        /// </summary>
        public override void DoReport()
        {
            // extra.9 the result
            DefinedNameVal Val = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");
            if (Result == TestResult.Pass)
            {
                Xlsxwrapper.SetValue(Val.SheetName, Val.StartColumn, uint.Parse(Val.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.Fail)
            {
                Xlsxwrapper.SetValue(Val.SheetName, Val.StartColumn, uint.Parse(Val.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.Aborted)
            {
                Xlsxwrapper.SetValue(Val.SheetName, Val.StartColumn, uint.Parse(Val.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.NotStarted)
            {
                Xlsxwrapper.SetValue(Val.SheetName, Val.StartColumn, uint.Parse(Val.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            // extra.10 the optional message with the reason of failure
            Xlsxwrapper.SetValue(Val.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), uint.Parse(Val.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);
            //Apply parameters to the final report file
            Xlsxwrapper.SetValueForNamedRange("PARAMETER1", (int)TestParameters[0].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAMETER2", (int)TestParameters[1].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAMETER3", (double)TestParameters[2].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAMETER4", (int)TestParameters[3].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAM5", (int)TestParameters[4].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAM6", (int)TestParameters[5].Value, null);
            // Aborted or unstarted runs can have missing or partial _NoiseData, so the report
            // stops after the parameters.
            if ((Result == TestResult.Aborted) || (Result == TestResult.NotStarted))
            {
                return;
            }
            //Write the test result
            DefinedNameVal dnv = Xlsxwrapper.GetDefinedNameByKey("OUTPUTPLACE");
            string sheetName = dnv.SheetName;
            uint currentRow = uint.Parse(dnv.StartRow);
            Xlsxwrapper.SetValue(sheetName, dnv.StartColumn, currentRow, "Std Dev", StyleMap["BOLD_STYLE"]);
            currentRow += 1;
            // Each analyte block is a label row, a blank row, a header row with column numbers
            // 1..N starting at sheet column 2, then one row per plate row labelled A, B, C and so
            // on.
            foreach (string Analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                Xlsxwrapper.SetValue(sheetName, dnv.StartColumn, currentRow, "Analyte:", StyleMap["BOLD_STYLE"]);
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2), currentRow, Analyte, StyleMap["NORMAL_STYLE"]);
                currentRow += 2;
                int Col = 2;
                for (int ColNum = 0; ColNum < Controller.ControllerEO.NumColumnsPerAnalyte; ColNum++)
                {
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(Col), currentRow, ColNum + 1, StyleMap["GRID_CENTER_TITLE"]);
                    Col += 1;
                }
                // With 24 wells the gain is shown as an extra column at the end of each row; with
                // other layouts it is a separate row below the grid (see below).
                if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                {
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(Col), currentRow, "Gain", StyleMap["GRID_CENTER_TITLE"]);
                }
                currentRow += 1;
                // 65 is the character code of 'A', so plate row 2 is labelled 'C'.
                int RowStart = 65;
                for (int RowNum = 0; RowNum < Controller.ControllerEO.NumRowsPerAnalyte; RowNum++)
                {
                    string rowLabel;
                    char chr = (char)(RowStart + RowNum);
                    rowLabel = chr.ToString();
                    Xlsxwrapper.SetValue(sheetName, dnv.StartColumn, currentRow, rowLabel, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                    Col = 2;
                    for (int ColNum = 0; ColNum < Controller.ControllerEO.NumColumnsPerAnalyte; ColNum++)
                    {
                        // The index order follows the capture layout. With 24 wells the outer list
                        // is per column and StdDev is indexed by row; otherwise the outer list is
                        // per row and StdDev is indexed by column.
                        if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                        {
                            // Cells above the MaximumNoise limit get the error style; this is the
                            // same comparison that AnalyzeTestResults uses to fail the test.
                            if (_NoiseData[Analyte][ColNum].StdDev[RowNum] > (double)TestParameters[2].Value)
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(Col), currentRow, _NoiseData[Analyte][ColNum].StdDev[RowNum], StyleMap["GRID_ERROR_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(Col), currentRow, _NoiseData[Analyte][ColNum].StdDev[RowNum], StyleMap["GRID_GOOD_STYLE"]);
                            }
                        }
                        else
                        {
                            if (_NoiseData[Analyte][RowNum].StdDev[ColNum] > (double)TestParameters[2].Value)
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(Col), currentRow, _NoiseData[Analyte][RowNum].StdDev[ColNum], StyleMap["GRID_ERROR_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(Col), currentRow, _NoiseData[Analyte][RowNum].StdDev[ColNum], StyleMap["GRID_GOOD_STYLE"]);
                            }
                        }
                        Col += 1;
                    }
                    if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                    {
                        // The saved reference gain for the 24-well layout is indexed by row
                        // number.
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(Col), currentRow, _OriginalGain[Analyte][RowNum], StyleMap["CENTER_GRID_STYLE"]);
                    }
                    currentRow += 1;
                }
                if (Controller.ControllerEO.NumWellsPerAnalyte != 24)
                {
                    Col = 2;
                    // For non-24-well layouts the saved gains are listed one per column, in a row
                    // labelled Gain.
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(1), currentRow, "Gain", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                    for (int ColNum = 0; ColNum < Controller.ControllerEO.NumColumnsPerAnalyte; ColNum++)
                    {
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(Col), currentRow, _OriginalGain[Analyte][ColNum], StyleMap["CENTER_GRID_STYLE"]);
                        Col += 1;
                    }
                }
                // One blank row separates analyte blocks.
                currentRow += 2;
            }
            // The raw-data section has a header row of well labels (A1, A2, ... row-major) for
            // each analyte, then one sheet row per sample whose first cell is the elapsed time.
            DefinedNameVal dnv2 = Xlsxwrapper.GetDefinedNameByKey("RAWDATA");
            string sheetName2 = dnv2.SheetName;
            currentRow = uint.Parse(dnv2.StartRow);
            Xlsxwrapper.SetValue(sheetName2, dnv2.StartColumn, currentRow, "RAW Data", StyleMap["BOLD_STYLE"]);
            currentRow += 2;
            foreach (string Analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                Xlsxwrapper.SetValue(sheetName2, dnv2.StartColumn, currentRow, "Analyte:", StyleMap["BOLD_STYLE"]);
                Xlsxwrapper.SetValue(sheetName2, OpenXMLUtil.ColumnNumberToLabel(2), currentRow, Analyte, StyleMap["NORMAL_STYLE"]);
                currentRow += 2;
                int Col = 2;
                Xlsxwrapper.SetValue(sheetName2, OpenXMLUtil.ColumnNumberToLabel(1), currentRow, "Time", StyleMap["GRID_CENTER_TITLE"]);
                int RowStart = 65;
                for (int RowNum = 0; RowNum < Controller.ControllerEO.NumRowsPerAnalyte; RowNum++)
                {
                    for (int ColNum = 0; ColNum < Controller.ControllerEO.NumColumnsPerAnalyte; ColNum++)
                    {
                        char chr = (char)(RowStart + RowNum);
                        string wellLabel = chr.ToString() + (ColNum + 1).ToString();
                        Xlsxwrapper.SetValue(sheetName2, OpenXMLUtil.ColumnNumberToLabel(Col), currentRow, wellLabel, StyleMap["GRID_CENTER_TITLE"]);
                        Col += 1;
                    } //End for loop over all the columns
                }// End for loop over all the rows
                currentRow += 1;
                // Now write the data to the file
                for (int SampleNum = 0; SampleNum < (int)TestParameters[0].Value; SampleNum++)
                {
                    Col = 2;
                    for (int RowNum = 0; RowNum < Controller.ControllerEO.NumRowsPerAnalyte; RowNum++)
                    {
                        for (int ColNum = 0; ColNum < Controller.ControllerEO.NumColumnsPerAnalyte; ColNum++)
                        {
                            if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                            {
                                // The time cell is written once per sheet row and is taken from
                                // group 0, so it shows that group's sample times, not those of the
                                // group each value belongs to.
                                if (RowNum == 0 && ColNum == 0)
                                {
                                    Xlsxwrapper.SetValue(sheetName2, OpenXMLUtil.ColumnNumberToLabel(1), currentRow, _NoiseData[Analyte][ColNum].Time[SampleNum].TotalMilliseconds, StyleMap["CENTER_GRID_STYLE"]);
                                }
                                // Data[SampleNum] is the list that ReadLowGains returned for that
                                // sample; in the 24-well layout it is indexed by row.
                                Xlsxwrapper.SetValue(sheetName2, OpenXMLUtil.ColumnNumberToLabel(Col), currentRow, _NoiseData[Analyte][ColNum].Data[SampleNum][RowNum], StyleMap["CENTER_GRID_STYLE"]);
                            }
                            else
                            {
                                if (RowNum == 0 && ColNum == 0)
                                {
                                    Xlsxwrapper.SetValue(sheetName2, OpenXMLUtil.ColumnNumberToLabel(1), currentRow, _NoiseData[Analyte][RowNum].Time[SampleNum].TotalMilliseconds, StyleMap["CENTER_GRID_STYLE"]);
                                }
                                Xlsxwrapper.SetValue(sheetName2, OpenXMLUtil.ColumnNumberToLabel(Col), currentRow, _NoiseData[Analyte][RowNum].Data[SampleNum][ColNum], StyleMap["CENTER_GRID_STYLE"]);
                            }
                            Col += 1;
                        } //End for loop over all the columns
                    } //End for loop over all the rows
                    currentRow += 1;
                } // End for loop over all the samples
                currentRow += 2;
            } // End foreach loop over all the Analytes
        }

        /// <summary>
        /// Starts as Pass and switches to Fail if any well's standard deviation is above parameter
        /// 2; once Fail, it never returns to Pass. Every group's DoStatistics is called first so
        /// that StdDev is filled in before the comparison.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            TestResult Result = TestResult.Pass;
            foreach (string Analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                List<LEDNoiseData> Data = _NoiseData[Analyte];
                foreach (LEDNoiseData Info in Data)
                {
                    Info.DoStatistics();
                }
                for (int RowNum = 0; RowNum < Controller.ControllerEO.NumRowsPerAnalyte; RowNum++)
                {
                    for (int ColumnNum = 0; ColumnNum < Controller.ControllerEO.NumColumnsPerAnalyte; ColumnNum++)
                    {
                        // Uses the same 24-well versus other-layout indexing as DoReport's
                        // standard-deviation table.
                        if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                        {
                            if (Data[ColumnNum].StdDev[RowNum] > (double)TestParameters[2].Value)
                            {
                                Result = TestResult.Fail;
                            }
                        }
                        else
                        {
                            if (Data[RowNum].StdDev[ColumnNum] > (double)TestParameters[2].Value)
                            {
                                Result = TestResult.Fail;
                            }
                        }
                    }
                }
            }
            return Result;
        }

        /// <summary>
        /// Records the current reference gain for each channel and the LED value for each well of
        /// each analyte, so that the capture can change LED power freely. The dictionaries are
        /// cleared first because the Add calls below would otherwise throw on a second run.
        /// </summary>
        private void SaveCurrentSettings()
        {
            _OriginalGain.Clear();
            _OriginalLED.Clear();
            foreach (string Analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                List<int> Gains = new List<int>();
                List<int> LEDs = new List<int>();
                for (int ChannelNum = 0; ChannelNum < Controller.ControllerEO.NumChannelsPerAnalyte; ChannelNum++)
                {
                    Gains.Add((int)Controller.ControllerEO.GetReferenceGain(Controller.ControllerEO.MapBoard(Analyte),
                        Controller.ControllerEO.MapChannelOnBoard(Analyte, ChannelNum)));
                }
                for (int RowNum = 0; RowNum < Controller.ControllerEO.NumRowsPerAnalyte; RowNum++)
                {
                    for (int ColumnNum = 0; ColumnNum < Controller.ControllerEO.NumColumnsPerAnalyte; ColumnNum++)
                    {
                        IXfePoint2D Position = Controller.ControllerEO.MapAnalyteOnBoard(Analyte, RowNum, ColumnNum);
                        // LED values are appended row by row, column by column;
                        // RestoreCurrentSettings depends on exactly this order through its running
                        // LEDIndex.
                        LEDs.Add((int)Controller.ControllerEO.GetLEDValue(Controller.ControllerEO.MapBoard(Analyte), Position.Row, Position.Column));
                    }
                }
                _OriginalGain.Add(Analyte, Gains);
                _OriginalLED.Add(Analyte, LEDs);
            }
        }

        /// <summary>
        /// Writes back the gains and LED values stored by SaveCurrentSettings. It must only run
        /// after that method, or the dictionary lookups throw KeyNotFoundException.
        /// </summary>
        private void RestoreCurrentSettings()
        {
            foreach (string Analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                for (int ChannelNum = 0; ChannelNum < Controller.ControllerEO.NumChannelsPerAnalyte; ChannelNum++)
                {
                    Controller.ControllerEO.SetReferenceGain(Controller.ControllerEO.MapBoard(Analyte), Controller.ControllerEO.MapChannelOnBoard(Analyte, ChannelNum),
                        _OriginalGain[Analyte][ChannelNum]);
                }
                // LEDIndex walks the flat list in the same row-major order in which it was filled,
                // e.g. with 12 columns, row 1 column 3 is entry 15.
                int LEDIndex = 0;
                for (int RowNum = 0; RowNum < Controller.ControllerEO.NumRowsPerAnalyte; RowNum++)
                {
                    for (int ColumnNum = 0; ColumnNum < Controller.ControllerEO.NumColumnsPerAnalyte; ColumnNum++)
                    {
                        IXfePoint2D Position = Controller.ControllerEO.MapAnalyteOnBoard(Analyte, RowNum, ColumnNum);
                        Controller.ControllerEO.SetLEDValue(Controller.ControllerEO.MapBoard(Analyte), Position.Row, Position.Column, _OriginalLED[Analyte][LEDIndex]);
                        LEDIndex += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Captures one row group at a time for each analyte. Each group's LEDs are set to the O2
        /// or pH power, switched on, given WaitTime to settle, sampled NumSamples times
        /// TimeInterval apart, then switched off. Returns true on abort.
        /// </summary>
        private bool CaptureRowData()
        {
            foreach (string Analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                BoardAddress Address = Controller.ControllerEO.MapBoard(Analyte);
                List<LEDNoiseData> Position = new List<LEDNoiseData>();
                for (int RowNum = 0; RowNum < Controller.ControllerEO.NumRowsPerAnalyte; RowNum++)
                {
                    LEDNoiseData RowData = new LEDNoiseData(RowNum);
                    for (int ColumnNum = 0; ColumnNum < Controller.ControllerEO.NumColumnsPerAnalyte; ColumnNum++)
                    {
                        IXfePoint2D Pos = Controller.ControllerEO.MapAnalyteOnBoard(Analyte, RowNum, ColumnNum);
                        // Only O2 and pH analytes get a new LED power; any other analyte is
                        // sampled at its current LED values.
                        if (String.Equals(Analyte, "O2"))
                        {
                            int NewValue = (int)TestParameters[3].Value;
                            Controller.ControllerEO.SetLEDValue(Address, Pos.Row, Pos.Column, NewValue);
                        }
                        else if (String.Equals(Analyte, "pH"))
                        {
                            int NewValue = (int)TestParameters[4].Value;
                            Controller.ControllerEO.SetLEDValue(Address, Pos.Row, Pos.Column, NewValue);
                        }
                    }
                    // The group is switched on only after every well in it has its new power.
                    Controller.SetAcqLEDStatus(Analyte, RowNum, true);
                    _waitHandle.Reset();
                    _waitHandle.WaitOne((int)TestParameters[5].Value);
                    // Elapsed times are measured from just before the first sample, so the first
                    // entry is close to zero. Later entries include the read time as well as the
                    // interval wait.
                    DateTime StartTime = DateTime.Now;
                    for (int SampleNum = 0; SampleNum < (int)TestParameters[0].Value; SampleNum++)
                    {
                        TimeSpan Elapsed = DateTime.Now - StartTime;
                        RowData.Time.Add(Elapsed);
                        List<long> Values = Controller.ControllerEO.ReadLowGains(Analyte);
                        RowData.Data.Add(Values);
                        // An abort switches off the lit row and returns before this analyte's data
                        // is added to _NoiseData, leaving that analyte without an entry.
                        if (CheckAbort())
                        {
                            Controller.SetAcqLEDStatus(Analyte, RowNum, false);
                            return true;
                        }
                        // This pause sets the spacing between samples; it also runs after the last
                        // sample.
                        _waitHandle.Reset();
                        _waitHandle.WaitOne((int)TestParameters[1].Value);
                        _position += 1;
                        SetTestProgress("Capturing Data", _position, _range);
                    }
                    Controller.SetAcqLEDStatus(Analyte, RowNum, false);
                    Position.Add(RowData);
                }
                // Added only after all rows of the analyte are complete, under the analyte name;
                // ResetTest's Clear keeps this Add from failing on a rerun.
                _NoiseData.Add(Analyte, Position);
            }
            return false;
        }

        /// <summary>
        /// Same procedure as CaptureRowData, but it lights and samples one column group at a time,
        /// so _NoiseData holds one entry per column. This is the layout the 24-well branches in
        /// AnalyzeTestResults and DoReport expect.
        /// </summary>
        private bool CaptureColumnData()
        {
            foreach (string Analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                BoardAddress Address = Controller.ControllerEO.MapBoard(Analyte);
                List<LEDNoiseData> Position = new List<LEDNoiseData>();
                for (int ColumnNum = 0; ColumnNum < Controller.ControllerEO.NumColumnsPerAnalyte; ColumnNum++)
                {
                    LEDNoiseData ColumnData = new LEDNoiseData(ColumnNum);
                    for (int RowNum = 0; RowNum < Controller.ControllerEO.NumRowsPerAnalyte; RowNum++)
                    {
                        IXfePoint2D Pos = Controller.ControllerEO.MapAnalyteOnBoard(Analyte, RowNum, ColumnNum);
                        // As in the row capture, only O2 and pH wells get a new LED power before
                        // the column is lit.
                        if (String.Equals(Analyte, "O2"))
                        {
                            int NewValue = (int)TestParameters[3].Value;
                            Controller.ControllerEO.SetLEDValue(Address, Pos.Row, Pos.Column, NewValue);
                        }
                        else if (String.Equals(Analyte, "pH"))
                        {
                            int NewValue = (int)TestParameters[4].Value;
                            Controller.ControllerEO.SetLEDValue(Address, Pos.Row, Pos.Column, NewValue);
                        }
                    }
                    Controller.SetAcqLEDStatus(Analyte, ColumnNum, true);
                    _waitHandle.Reset();
                    _waitHandle.WaitOne((int)TestParameters[5].Value);
                    // Times start just before the first read, so each entry is the actual elapsed
                    // time, including read latency, not a multiple of the interval.
                    DateTime StartTime = DateTime.Now;
                    for (int SampleNum = 0; SampleNum < (int)TestParameters[0].Value; SampleNum++)
                    {
                        TimeSpan Elapsed = DateTime.Now - StartTime;
                        ColumnData.Time.Add(Elapsed);
                        List<long> Values = Controller.ControllerEO.ReadLowGains(Analyte);
                        ColumnData.Data.Add(Values);
                        // On abort the lit column is switched off and the method returns at once;
                        // the partial column is discarded.
                        if (CheckAbort())
                        {
                            Controller.SetAcqLEDStatus(Analyte, ColumnNum, false);
                            return true;
                        }
                        _waitHandle.Reset();
                        _waitHandle.WaitOne((int)TestParameters[1].Value);
                        _position += 1;
                        SetTestProgress("Capturing Data", _position, _range);
                    }
                    Controller.SetAcqLEDStatus(Analyte, ColumnNum, false);
                    Position.Add(ColumnData);
                }
                // Stored only once every column of the analyte has been sampled.
                _NoiseData.Add(Analyte, Position);
            }
            return false;
        }
    }
}
