/*
 * Runs an interactive light-leak check: it calibrates with a hydrated cartridge, has the operator
 * swap in an unspotted cartridge, measures emissions and writes the outcome into an Excel
 * template. InitializeTest creates the assay, subscribes the progress handlers and builds three
 * parameters that DoTest, AnalyzeTestResults, DoReport and ResetTest all read by index. DoTest
 * drives the prompts, motor moves, calibration and measurement, while OnCalibrationData and
 * OnNewRate advance the shared _position counter toward _range on background threads.
 * AnalyzeTestResults turns the first plate tick, or data loaded by LoadTestData and
 * LoadCalibrationData when no assay exists, into per-analyte entries in _TestData. DoReport then
 * renders those entries and the raw per-tick level data into the workbook.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Practices.Prism.Events;
using Test.TestBase;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace LightLeakTest
{
    /// <summary>
    /// Exported through MEF as an ITestInterface so the host can discover it; OnImportsSatisfied is
    /// required by IPartImportsSatisfiedNotification but has nothing to do here.
    /// </summary>
    [Export(typeof (ITestInterface))]
    public class LightLeakTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {   
        #region Constructor

        public override void Dispose()
        {
            base.Dispose();
        }

        public LightLeakTest()
        {
            // Fixed identity and metadata the host uses to list and order this test; the Id must
            // stay constant across builds so results stay matched to the same test.
            Id = new Guid("{CCD28EA5-421C-4493-969F-201B622DF547}");
            Version = 1.9;
            Name = "EO Light Leak Test";
            Description = "This test checks for light leaks. This test requires user interaction.";
            MandatorySuccess = false;
            Priority = 16;
            Type = "EO";
            // Instrument types this test can run on.
            InstrumentList.Add(InstrumentDescriptor.EO800);
            InstrumentList.Add(InstrumentDescriptor.EO900);
            InstrumentList.Add(InstrumentDescriptor.EO1200);
            InstrumentList.Add(InstrumentDescriptor.EO1500);
            InstrumentList.Add(InstrumentDescriptor.EO2400);
            InstrumentList.Add(InstrumentDescriptor.EOOptical);
            InstrumentList.Add(InstrumentDescriptor.EODragon);
            InstrumentList.Add(InstrumentDescriptor.EORobot);
            // The run stops for the operator several times to swap cartridges and plates, so it
            // cannot run unattended.
            NeedUser = true;
            MinimumConnectionTime = TimeSpan.FromMinutes(5);
            Released = false;
            // Created here rather than in InitializeTest because ResetTest and DoManualTest clear
            // it and can be reached before initialization.
            _TestData = new Dictionary<string, List<LightLeakData>>();
            FullTestDescription.Add("This test checks for light leaks.  This test requires user interaction.");
            FullTestDescription.Add("If the power has not been ON for 5 minutes, wait 5 minutes.");
            FullTestDescription.Add("1.Load a cartridge and do a calibration.");
            FullTestDescription.Add("2.Eject the cartridge.");
            FullTestDescription.Add("3.Load the test cartridge.");
            FullTestDescription.Add("4.Record in Excel the first tick (configurable default setting) in a measurement for each well.");
            FullTestDescription.Add("5.Verify that all the data of the first tick are within the low and high limits.");
            FullTestDescription.Add("6.Save the data.");
            WhatYouNeed.Add("1. Properly Hydrated Cartridge.");
            WhatYouNeed.Add("2. Plate filled with calibrant.");
            WhatYouNeed.Add("3. Test Cartridge (unspotted).");
            // Filled by LoadCalibrationData and LoadTestData and read by AnalyzeTestResults only
            // when no assay exists (myCurrentAssay is null), keyed by analyte name.
            _manualCalibrationData = new Dictionary<string, AnalyteCalibration>();
            _manualTestData = new Dictionary<string, List<List<double>>>();
        }

        public void OnImportsSatisfied()
        {
            // Do nothing
        }

        #endregion

        #region Override members

        /// <summary>
        /// Adds the extra style names DoReport needs for column headers, statistics and % Diff
        /// cells on top of the base styles, resolving each through GetStyleRef.
        /// </summary>
        public override void LoadStyles()
        {
            base.LoadStyles();
            var listOfStyles = new List<string>() {"GRID_CENTER_TITLE", "DOUBLE_NUMBER", 
                                                    "GRID_ERROR_STYLE_PRCT", "GRID_GOOD_STYLE_PRCT"};

            foreach (var item in listOfStyles)
            {
                StyleMap.Add(item, GetStyleRef(item));
            }
        }

        public override string GetExportTemplate()
        {
            // Resolves to "LightLeakTest.LightLeakTestTemplateRedux.xlsx", the test's own report
            // template.
            return "LightLeakTest." + ASSAY_TEMPLATE_FILE;
        }

        public override void ResetTest()
        {
            // Reset test
            base.ResetTest();

            // _position counts progress steps from zero and _range is the total those steps head
            // toward.
            _position = 0;
            // Before InitializeTest the parameter list is empty, so NumPoints cannot be read and
            // is left out of the total. Otherwise, with for example 2 analytes, 8 channels, 24
            // wells and NumPoints 1, _range is 2 * (8 + 24 + 1) = 66.
            if (TestParameters.Count == 0)
            {
                _range = ControllerNumAnalytes * (ControllerNumChannels + ControllerNumWells);
            }
            else
            {
                _range = ControllerNumAnalytes *
                         (ControllerNumChannels + ControllerNumWells + (int) TestParameters[2].Value);
            }

            // The assay object is reused between runs, so its earlier contents are cleared before
            // new calibration and tick data arrive.
            if (myCurrentAssay != null)
                AssayHelper.ClearAssay(myCurrentAssay, true, true);

            _cartridgeBarcode = string.Empty;

            // AnalyzeTestResults fills _TestData with Dictionary.Add, which throws on a key that
            // is already present, so the previous run's entries must be gone first.
            if (_TestData != null)
                _TestData.Clear();
        }

        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            // Later calls keep the existing assay, subscriptions and parameter values.
            if (Initialized)
                return;

            // Seed values for the three parameters built below.
            _HighLimit = 2;
            _LowLimit = 0.1;
            _NumPoints = 1;

            base.InitializeTest(Controller, FromUtility);

            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

            if (Controller != null)
            {
                // The `as` cast gives null when the instrument's assay is not an XfeAssay; DoTest
                // then sets a null CurrentAssay, and AnalyzeTestResults switches to the manually
                // loaded data.
                myCurrentAssay = Controller.InstrumentType.CreateAssay() as XfeAssay;

                // Both handlers run on background threads and only advance the progress counter
                // while the test is running.
                EventAggregator.GetEvent<CalibrationEvent_BG>().Subscribe(OnCalibrationData, ThreadOption.BackgroundThread);
                EventAggregator.GetEvent<NewRateRangeEvent_BG>().Subscribe(OnNewRate, ThreadOption.BackgroundThread);
            }
            else
            {
                myCurrentAssay = null;
            }

            // Parameter order is significant: index 0 is the high-limit multiplier, 1 the
            // low-limit multiplier and 2 NumPoints, and all readers use these fixed indices.
            TestParameters.Clear();

            var tp1 = new TestParameter("HighLimitMultiplicator", _HighLimit, 2.0, 1.0, 3.0);
            var tp2 = new TestParameter("LowLimitMultiplicator", _LowLimit, 0.1, 0.1, 2.0);
            // NumPoints is passed to DoMeasure and is also added into _range by ResetTest.
            var tp3 = new TestParameter("NumPoints", _NumPoints, 1, 1, 15);

            TestParameters.Add(tp1);
            TestParameters.Add(tp2);
            TestParameters.Add(tp3);
            Duration = TimeSpan.FromMinutes(10);
        }

        /// <summary>
        /// Writes the overall result and parameters first and stops there for aborted or
        /// not-started runs. Otherwise it writes the cartridge details and, for each analyte in
        /// _TestData, one block per LightLeakData (emissions, then calibration LED). Each block
        /// holds a value grid with statistics and a % Diff grid, moving rowLabel down the sheet. It
        /// ends with WriteLevelData.
        /// </summary>
        public override void DoReport()
        {
            // Get Range definition in excel template
            var rangeFinalResult = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");

            if (Result == TestResult.Passed)
            {
                // StartRow is turned back into a number so it can be passed as the row index.
                Xlsxwrapper.SetValue(rangeFinalResult.SheetName, rangeFinalResult.StartColumn,
                    uint.Parse(rangeFinalResult.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.Failed)
            {
                Xlsxwrapper.SetValue(rangeFinalResult.SheetName, rangeFinalResult.StartColumn,
                    uint.Parse(rangeFinalResult.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.Aborted)
            {
                Xlsxwrapper.SetValue(rangeFinalResult.SheetName, rangeFinalResult.StartColumn,
                    uint.Parse(rangeFinalResult.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.NotStarted)
            {
                Xlsxwrapper.SetValue(rangeFinalResult.SheetName, rangeFinalResult.StartColumn,
                    uint.Parse(rangeFinalResult.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
            }

            // The result description always goes in column number 4 of the FINAL_RESULT row, next
            // to the status text.
            Xlsxwrapper.SetValue(rangeFinalResult.SheetName, OpenXMLUtil.ColumnNumberToLabel(4),
                uint.Parse(rangeFinalResult.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);

            // Parameters are cast to the types they were created with in InitializeTest; a
            // different boxed type would make the unboxing cast throw.
            Xlsxwrapper.SetValueForNamedRange("PARAM1", (double)TestParameters[0].Value);
            Xlsxwrapper.SetValueForNamedRange("PARAM2", (double)TestParameters[1].Value);
            Xlsxwrapper.SetValueForNamedRange("PARAM3", (int)TestParameters[2].Value);

            // These runs have no barcode or analysed data to show, so only the result and
            // parameters appear.
            if (Result == TestResult.Aborted || Result == TestResult.NotStarted)
            {
                return; // by design
            }

            Xlsxwrapper.SetValueForNamedRange("CARTRIDGE_BARCODE", _cartridgeBarcode);
            // Serial and lot are derived from the barcode DoTest reads while the calibration
            // cartridge is still loaded.
            Xlsxwrapper.SetValueForNamedRange("CSERIAL", Controller.ControllerBarcode.GetCartridgeSerial(_cartridgeBarcode));
            Xlsxwrapper.SetValueForNamedRange("CLOT", Controller.ControllerBarcode.GetCartridgeLot(_cartridgeBarcode));

            // OUTPUTPLACE anchors the data section, and rowLabel only grows from there as each
            // label, grid and spacer is written.
            var rangeOutputPlace = Xlsxwrapper.GetDefinedNameByKey("OUTPUTPLACE");
            string sheetName = rangeOutputPlace.SheetName; // the spreadsheet's name
            var rowLabel = uint.Parse(rangeOutputPlace.StartRow);
            var columnLabel = rangeOutputPlace.StartColumn;

            // Analytes with no entry in _TestData, for example after an early abort, produce no
            // block.
            foreach (var analyteName in Controller.ControllerEO.GetAvailableAnalytes())
            {
                if (_TestData.ContainsKey(analyteName))
                {
                    Xlsxwrapper.SetValue(sheetName, rangeOutputPlace.StartColumn, rowLabel, "Analyte:",
                        StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2), rowLabel,
                        analyteName, StyleMap["CENTER_GRID_STYLE"]);
                    // Adding 2 leaves a blank spacer row between sections.
                    rowLabel += 2;
                    foreach (var ledata in _TestData[analyteName])
                    {
                        Xlsxwrapper.SetValue(sheetName, rangeOutputPlace.StartColumn, rowLabel, ledata.Name,
                            StyleMap["BOLD_STYLE"]);
                        rowLabel += 2;

                        Xlsxwrapper.SetValue(sheetName, rangeOutputPlace.StartColumn, rowLabel, "Average:",
                            StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2), rowLabel,
                            ledata.Average, StyleMap["CENTER_GRID_STYLE"]);
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(3), rowLabel,
                            "High Limit:", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(4), rowLabel,
                            ledata.HighLimit, StyleMap["CENTER_GRID_STYLE"]);
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(5), rowLabel,
                            "Low Limit:", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(6), rowLabel,
                            ledata.LowLimit, StyleMap["CENTER_GRID_STYLE"]);

                        rowLabel += 2;

                        // Header row of 1-based column numbers: with 12 columns per analyte the
                        // headers fill sheet columns 2 to 13.
                        var colNameIndex = 2;                        
                        for (var col = 0; col < Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                        {
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                rowLabel, (col + 1),
                                StyleMap["GRID_CENTER_TITLE"]);
                            colNameIndex++;
                        }

                        // In horizontal-channel mode the per-row statistics sit to the right of
                        // the grid. With 12 columns, AVG, SD, % CV and % Diff go in columns 14 to
                        // 17.
                        if (!ledata.VerticalChannel)
                        {
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                rowLabel, "AVG",
                                StyleMap["GRID_CENTER_TITLE"]);
                            colNameIndex++;
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                rowLabel, "SD", StyleMap["GRID_CENTER_TITLE"]);
                            colNameIndex++;
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                rowLabel, "% CV", StyleMap["GRID_CENTER_TITLE"]);
                            colNameIndex++;
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                rowLabel, "% Diff", StyleMap["GRID_CENTER_TITLE"]);
                        }
                        
                        rowLabel++;

                        // 65 is 'A', so grid rows are labelled A, B, C and so on.
                        var rowLetter = 65;
                        for (var row = 0; row < Controller.ControllerEO.NumRowsPerAnalyte; row++, rowLetter++)
                        {
                            var rowPos = Convert.ToChar(rowLetter).ToString();
                            Xlsxwrapper.SetValue(sheetName, rangeOutputPlace.StartColumn,
                                rowLabel, rowPos, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                            colNameIndex = 2;
                            for (var col = 0; col < Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                            {
                                // Data is flat and row-major: with 12 columns, row 1 and column 3
                                // map to 1 * 12 + 3 = 15.
                                int ind = row*Controller.ControllerEO.NumColumnsPerAnalyte + col;
                                // The pass flag set by CalculateStatistics picks the error or good
                                // style for each value.
                                if (!ledata.DataPass[ind])
                                {
                                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                        rowLabel, ledata.Data[ind], StyleMap["GRID_ERROR_STYLE"]);
                                }
                                else
                                {
                                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                        rowLabel, ledata.Data[ind], StyleMap["GRID_GOOD_STYLE"]);
                                }
                                colNameIndex++;
                            }
                            // Horizontal mode indexes the channel statistics by row, matching the
                            // header columns written above.
                            if (!ledata.VerticalChannel)
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                    rowLabel, ledata.ChAverage[row], StyleMap["DOUBLE_NUMBER"]);
                                colNameIndex++;
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                    rowLabel, ledata.ChSD[row], StyleMap["DOUBLE_NUMBER"]);
                                colNameIndex++;
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                    rowLabel, ledata.ChCV[row], StyleMap["DOUBLE_NUMBER"]);
                                colNameIndex++;
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                    rowLabel, ledata.ChDiff[row], StyleMap["DOUBLE_NUMBER"]);
                            }
                            rowLabel++;
                        }

                        // Vertical-channel mode indexes the statistics by column instead, writing
                        // four labelled rows under the grid with one value per column.
                        if (ledata.VerticalChannel)
                        {
                            colNameIndex = 2;

                            Xlsxwrapper.SetValue(sheetName, rangeOutputPlace.StartColumn,
                                    rowLabel, "AVG", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                            for (var col = 0; col < Controller.ControllerEO.NumColumnsPerAnalyte; col++) // WE put the Data of each channel in the columns
                            {
                                // colNameIndex stays at 2 in these loops, so the sheet column is
                                // offset by col directly.
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex + col), 
                                    rowLabel, ledata.ChAverage[col], StyleMap["DOUBLE_NUMBER"]);
                            }
                            rowLabel++;

                            Xlsxwrapper.SetValue(sheetName, rangeOutputPlace.StartColumn,
                                   rowLabel, "SD", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                            for (var col = 0; col < Controller.ControllerEO.NumColumnsPerAnalyte; col++) // WE put the Data of each channel in the columns
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex + col),
                                    rowLabel, ledata.ChSD[col], StyleMap["DOUBLE_NUMBER"]);
                            }
                            rowLabel++;

                            Xlsxwrapper.SetValue(sheetName, rangeOutputPlace.StartColumn,
                                   rowLabel, "% CV", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                            for (var col = 0; col < Controller.ControllerEO.NumColumnsPerAnalyte; col++) // WE put the Data of each channel in the columns
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex + col),
                                    rowLabel, ledata.ChCV[col], StyleMap["DOUBLE_NUMBER"]);
                            }
                            rowLabel++;

                            Xlsxwrapper.SetValue(sheetName, rangeOutputPlace.StartColumn,
                                  rowLabel, "% Diff", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                            for (var col = 0; col < Controller.ControllerEO.NumColumnsPerAnalyte; col++) // WE put the Data of each channel in the columns
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex + col),
                                    rowLabel, ledata.ChDiff[col], StyleMap["DOUBLE_NUMBER"]);
                            }
                            rowLabel++;
                        }

                        // A second grid follows with the percentage difference of each value,
                        // using the same row-major index and pass flags.
                        rowLabel += 2;

                        Xlsxwrapper.SetValue(sheetName, rangeOutputPlace.StartColumn,
                            rowLabel, "% Diff", StyleMap["BOLD_STYLE"]);
                        rowLabel += 2;

                        colNameIndex = 2;
                        for (var col = 0; col < Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                        {
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                rowLabel, (col + 1),
                                StyleMap["GRID_CENTER_TITLE"]);
                            colNameIndex++;
                        }
                        rowLabel++;

                        int index = 0;
                        rowLetter = 65;
                        for (var row = 0; row < Controller.ControllerEO.NumRowsPerAnalyte; row++, rowLetter++)
                        {
                            var rowPos = Convert.ToChar(rowLetter).ToString();
                            Xlsxwrapper.SetValue(sheetName, rangeOutputPlace.StartColumn,
                                rowLabel, rowPos, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                            colNameIndex = 2;
                            for (var col = 0; col < Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                            {
                                index = row * Controller.ControllerEO.NumColumnsPerAnalyte + col;
                                var diff = ledata.PrctDiffData[index];
                                if (!ledata.DataPass[index])
                                {
                                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                        rowLabel, diff, StyleMap["GRID_ERROR_STYLE_PRCT"]);
                                }
                                else
                                {
                                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(colNameIndex),
                                        rowLabel, diff, StyleMap["GRID_GOOD_STYLE_PRCT"]);
                                }
                                colNameIndex++;
                            }
                            rowLabel++;
                        }
                        rowLabel += 2;
                    }
                    // Extra spacing separates one analyte's blocks from the next.
                    rowLabel += 2;
                }
            }

            // The raw per-tick data goes on the sheet named by LEVEL_DATA_LZ2 after all the
            // summary blocks.
            WriteLevelData();
        }

        /// <summary>
        /// After the base abort, asks the operator to clear whichever cartridge the run had
        /// reached, using _step from DoTest.
        /// </summary>
        public override void TestAbortTask()
        {
            base.TestAbortTask();

            if (!RunningFromUtility)
            {
                // Step 1 means the calibration cartridge and calibrant plate may still be in the
                // tray, so progress stays at _position. Later steps concern the unspotted
                // cartridge and show progress as complete.
                if (_step == 1)
                {
                    UnloadCartridge(_position, _range,
                        "Please remove the cartridge and the calibrant plate from the thermal tray. Press OK when it is done.",
                        true, true, ClientAttentionRequest.Eject);
                }
                else
                {
                    UnloadCartridge(_range, _range,
                        "Please remove the unspotted cartridge and the supporting plate from the tray.", true, true,
                        ClientAttentionRequest.Eject);
                }
            }
            else
            {
                // When run from the utility, no automatic eject is attempted and the operator is
                // only warned.
                AskForUserInput(TestMessageID.AbortMessage,
                    "It is possible that a cartridge was left in the instrument. Please go to the Motor Tab and do the necessary actions to remove it.",
                    TestAnswerType.Warning);
            }
        }

        public override void DoTest(object Data)
        {
            // ResetTest runs first so _range, the assay and _TestData start fresh for every run.
            ResetTest();
            // Here, and with every helper below, a true return means the step did not go ahead and
            // DoTest ends at once.
            if (BeginTest())
                return;

            Controller.CurrentAssay = myCurrentAssay; // this could be null if some issues got presented
            
            // Tells TestAbortTask that the calibration cartridge is the one in use.
            _step = 1;

            try
            {
                // An already-loaded cartridge can be kept (Yes), swapped after an eject (No) or
                // the whole test cancelled.
                if (Controller.CartridgeDetected)
                {
                    TestAnswer answer = AskForUserInput(TestMessageID.LoadCartridge,
                        "A cartridge is already loaded. Do you want to use this cartridge?", TestAnswerType.YesNoCancel);
                    if (answer == TestAnswer.Cancel)
                    {
                        AbortTest();
                        CompleteTest();
                        return;
                    }
                    if (answer == TestAnswer.No)
                    {
                        if (UnloadCartridge(_position, _range,
                            "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.",
                            true, true, ClientAttentionRequest.Eject))
                            return;
                    }
                }

                //NOTE: In this case this is okay because we want the chamber to be open.
                if (!Controller.CartridgeDetected &&
                    LoadCartridge(true, true, _position, _range, false, "", ClientAttentionRequest.None, true))
                    return;
            }
            catch (Exception)
            {
                // Any exception while preparing the cartridge ends the run as Failed.
                CompleteTest(TestResult.Failed, "Exception during Test preparation");
                return;
            }

            // All LEDs are switched off and the Y then X axes move to the Door_AirIn_Filter
            // position before the connection-time wait and calibration.
            Controller.ControllerEO.AllLEDOff("");
            if (GoTo(MotorAxis.Motor_Y, MotorPosition.Door_AirIn_Filter, _position, _range, true))
                return;
            if (GoTo(MotorAxis.Motor_X, MotorPosition.Door_AirIn_Filter, _position, _range, true))
                return;
            // The constructor sets MinimumConnectionTime to five minutes, matching the warm-up in
            // the instructions.
            if (WaitForConnectionTime())
                return;

            //NOTE: Do not remove the cartridge, as we would like to recreate a condition that is close to the users
            try
            {
                // Calibrates every available analyte with the cartridge in place, and
                // OnCalibrationData advances progress as steps are reported. A true return is
                // treated as a failed calibration, so the cartridge is ejected and the run
                // aborted.
                if ( Controller.DoCalibration(Controller.ControllerEO.GetAvailableAnalytes(), true, true) )
                {
                    UnloadCartridge(_position, _range,
                        "Please remove the cartridge and the calibrant plate from the thermal tray. Press OK when it is done.",
                        true, true, ClientAttentionRequest.Eject);
                    CompleteTest(TestResult.Aborted, "The calibration was not successful.");
                    return;
                }
            }
            catch (Exception)
            {
                // An exception during calibration is handled the same way as an unsuccessful one.
                UnloadCartridge(_position, _range,
                    "Please remove the cartridge and the calibrant plate from the thermal tray. Press OK when it is done.",
                    true, true, ClientAttentionRequest.Eject);
                CompleteTest(TestResult.Aborted, "Exception was thrown during calibration");
                return;
            }

            if (CheckAbort())
                return;

            // Read while the calibration cartridge is still loaded, before the swap; DoReport
            // derives the serial and lot from it.
            _cartridgeBarcode = Controller.ControllerBarcode.CurrentCartridgeBarcode;

            try
            {
                if (UnloadCartridge(_position, _range,
                        "Please remove the calibration cartridge and replace with an unspotted light leak cartridge. Press OK when it is done.",
                        true, true, ClientAttentionRequest.Eject))
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            // Cartridge detection is turned off while the unspotted cartridge is loaded and the
            // previous setting is put back afterwards, including in the exception path.
            var useCartridgeDetection = Controller.UseCartridgeDetection;
            Controller.UseCartridgeDetection = false;

            // From here TestAbortTask asks for the unspotted cartridge to be removed.
            _step = 2;

            try
            {
                if (LoadCartridge(false, false, _position, _range, false,
                        "Please replace the cartridge and the calibrant plate by an unspotted cartridge on a supporting plate. Make sure to remove the lid. Press OK when it is done.",
                        ClientAttentionRequest.LoadUnspottedCartridge_LightLeak, false, true, true))
                    return;
                // Marks the cartridge as loaded after the load succeeds, since detection was off
                // during it.
                Controller.CartridgeWasLoaded = true;
            }
            catch (Exception)
            {
                Controller.UseCartridgeDetection = useCartridgeDetection;
                return;
            }

            Controller.UseCartridgeDetection = useCartridgeDetection;

            try
            {
                SetTestProgress("Capturing Data", _position, _range, true);
                // Measures all available analytes for NumPoints ticks (parameter index 2), and
                // OnNewRate advances progress for each rate-range event.
                Controller.DoMeasure(Controller.ControllerEO.GetAvailableAnalytes(), (int) TestParameters[2].Value);

                if (CheckAbort())
                    return;
            }
            catch (Exception)
            {
                // A measurement exception still ejects the unspotted cartridge before the run is
                // marked Failed.
                UnloadCartridge(_range, _range,
                    "Please remove the unspotted cartridge and the supporting plate from the tray.", true, true,
                    ClientAttentionRequest.Eject);
                CompleteTest(TestResult.Failed, "Exception was thrown during measure");
                return;
            }


            try
            {
                // Progress is shown as complete, and the EjectEndOfTest request marks this as the
                // normal end-of-test eject.
                if (UnloadCartridge(_range, _range,
                        "Please remove the unspotted cartridge and the supporting plate from the tray.", true, true,
                        ClientAttentionRequest.EjectEndOfTest, true))
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            CompleteTest();

        }

        /// <summary>
        /// Returns Aborted when an assay exists but recorded no plate ticks. Otherwise it builds
        /// two LightLeakData per analyte, "Emissions" from tick 0's corrected emission values and
        /// "Calibration LED" from the calibration LED values, and runs CalculateStatistics on each.
        /// The result is Failed if any pass flag among the first ControllerNumWells entries of
        /// either list is false.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            if (myCurrentAssay != null)
            {
                if (myCurrentAssay.AssayDataSet.PlateTickDataSets.Count == 0)
                {
                    return TestResult.Aborted;
                }
            }

            foreach (var item in ControllerAvailableAnalytes)
            {
                var data = new LightLeakData("Emissions");
                var calData = new LightLeakData("Calibration LED");
                AnalyteCalibration cal;
                if (myCurrentAssay != null)
                {
                    // _manualCalibrationData is a Dictionary, so an analyte never loaded through
                    // LoadCalibrationData throws KeyNotFoundException.
                    cal = myCurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName[item];
                }
                else
                {
                    cal = _manualCalibrationData[item];
                }
                for (int row = 0; row < ControllerNumRows; row++)
                {
                    for (int col = 0; col < ControllerNumColumns; col++)
                    {
                        // Row-major flat index: with 12 columns, row 2 and column 5 give 2 * 12 +
                        // 5 = 29. Manual data is read as [row][col] instead.
                        int index = row * ControllerNumColumns + col;
                        double val;
                        if (myCurrentAssay != null)
                        {
                            // Only the first tick is analysed, matching "record the first tick" in
                            // the instructions.
                            val = myCurrentAssay.AssayDataSet.PlateTickDataSets[0].AnalyteDataSetsByAnalyteName[item]
                            .CorrectedEmissionValues[index];
                        }
                        else
                        {
                            val = _manualTestData[item][row][col];
                        }
                        data.Data.Add(val);
                        calData.Data.Add(cal.LedValues[row][col]);
                        // Every value starts as passing; CalculateStatistics gets the limits to
                        // mark failures against.
                        data.DataPass.Add(true);
                        calData.DataPass.Add(true);
                    }
                }
                // The low-limit multiplier (index 1) is passed before the high-limit multiplier
                // (index 0).
                data.CalculateStatistics(ControllerNumWells, ControllerNumChannels, ControllerNumRows, 
                    ControllerNumColumns, (double)TestParameters[1].Value, (double)TestParameters[0].Value);
                calData.CalculateStatistics(ControllerNumWells, ControllerNumChannels, ControllerNumRows, 
                    ControllerNumColumns, (double)TestParameters[1].Value, (double)TestParameters[0].Value);
                var list = new List<LightLeakData>();
                list.Add(data);
                list.Add(calData);
                // Add throws if the analyte is already present, which is why ResetTest and
                // DoManualTest clear _TestData first.
                _TestData.Add(item, list);
            }

            TestResult tr = TestResult.Passed;
            foreach (var analyte in ControllerAvailableAnalytes)
            {
                foreach (var emData in _TestData[analyte])
                {
                    // Only the first ControllerNumWells flags of each list decide the result.
                    for (int i = 0; i < ControllerNumWells; i++)
                    {
                        if (!emData.DataPass[i])
                        {
                            tr = TestResult.Failed;
                        }
                    }
                }
            }
            return tr;
           
        }

        #endregion

        #region private methods

        /// <summary>
        /// Writes one sheet row per (well, tick) pair, well-major. With 2 wells and 3 ticks,
        /// offsets 0 to 2 hold well 0 and offsets 3 to 5 hold well 1. Each row holds the tick, the
        /// well label, the timestamp and the O2 and pH reference, emission and corrected values in
        /// the columns of the named ranges. Rows are built in memory and appended to the sheet in
        /// one step.
        /// </summary>
        private void WriteLevelData()
        {
            var spotNameRange = Xlsxwrapper.GetDefinedNameByKey("LEVEL_DATA_LZ2");
            var wellDatumrange = Xlsxwrapper.GetDefinedNameByKey("WELL_DATUM2");
            var timeLevelDatumRange = Xlsxwrapper.GetDefinedNameByKey("TIME_LEVEL_DATUM2");
            var o2RefDarkDatumRange = Xlsxwrapper.GetDefinedNameByKey("O2_REF_DARK_DATUM2");
            var o2RefLightDatumRange = Xlsxwrapper.GetDefinedNameByKey("O2_REF_LIGHT_DATUM2");
            var o2DarkDatumRange = Xlsxwrapper.GetDefinedNameByKey("O2_DARK_DATUM2");
            var o2LightDatumRange = Xlsxwrapper.GetDefinedNameByKey("O2_LIGHT_DATUM2");
            var o2CorrEmDatumRange = Xlsxwrapper.GetDefinedNameByKey("O2_COR_EM_DATUM2");
            var phRefDarkDatumRange = Xlsxwrapper.GetDefinedNameByKey("PH_REF_DARK_DATUM2");
            var phRefLightDatumRange = Xlsxwrapper.GetDefinedNameByKey("PH_REF_LIGHT_DATUM2");
            var phDarkDatumRange = Xlsxwrapper.GetDefinedNameByKey("PH_DARK_DATUM2");
            var phLightDatumRange = Xlsxwrapper.GetDefinedNameByKey("PH_LIGHT_DATUM2");
            var phCorrEmDatumRange = Xlsxwrapper.GetDefinedNameByKey("PH_COR_EM_DATUM2");

            // Offset from the LEVEL_DATA_LZ2 start row, advanced once per written row.
            uint exceloffset = 0;

            IList<DocumentFormat.OpenXml.Spreadsheet.Row> rows2 = new List<DocumentFormat.OpenXml.Spreadsheet.Row>();
            for (int well = 0; well < Controller.ControllerEO.NumWellsPerAnalyte; well++) 
            {
                for (int tick = 0; tick < myCurrentAssay.AssayDataSet.PlateTickDataSets.Count; tick++)
                {
                    var excelRowIndex = uint.Parse(spotNameRange.StartRow) + exceloffset;
                    Row currentRow = new Row() {RowIndex = excelRowIndex};
                    AddCell(currentRow, spotNameRange.StartColumn, tick);
                    AddCell(currentRow, wellDatumrange.StartColumn, 
                        GetWellText(myCurrentAssay, well));
                    // Colons are escaped as the custom format string requires, giving values like
                    // 00:05:30.
                    AddCell(currentRow, timeLevelDatumRange.StartColumn, 
                        myCurrentAssay.AssayDataSet.PlateTickDataSets[tick].TimeStamp.ToString("hh\\:mm\\:ss"));
                    // Every tick must carry "O2" and "pH" entries, since both are looked up by
                    // fixed name.
                    var o2Analyte = myCurrentAssay.AssayDataSet.PlateTickDataSets[tick].AnalyteDataSetsByAnalyteName["O2"];
                    AddCell(currentRow, o2RefDarkDatumRange.StartColumn, o2Analyte.LedOffReferenceValues[well]);
                    AddCell(currentRow, o2RefLightDatumRange.StartColumn, o2Analyte.LedOnReferenceValues[well]);
                    AddCell(currentRow, o2DarkDatumRange.StartColumn, o2Analyte.LedOffEmissionValues[well]);
                    AddCell(currentRow, o2LightDatumRange.StartColumn, o2Analyte.LedOnEmissionValues[well]);
                    // Only the corrected emission columns get the number style; the other cells
                    // use the type AddCell picks.
                    AddCell(currentRow, o2CorrEmDatumRange.StartColumn, o2Analyte.CorrectedEmissionValues[well], StyleMap["NUMBER_STYLE"]);

                    var phAnalyte = myCurrentAssay.AssayDataSet.PlateTickDataSets[tick].AnalyteDataSetsByAnalyteName["pH"];
                    AddCell(currentRow, phRefDarkDatumRange.StartColumn, phAnalyte.LedOffReferenceValues[well]);
                    AddCell(currentRow, phRefLightDatumRange.StartColumn, phAnalyte.LedOnReferenceValues[well]);
                    AddCell(currentRow, phDarkDatumRange.StartColumn, phAnalyte.LedOffEmissionValues[well]);
                    AddCell(currentRow, phLightDatumRange.StartColumn, phAnalyte.LedOnEmissionValues[well]);
                    AddCell(currentRow, phCorrEmDatumRange.StartColumn, phAnalyte.CorrectedEmissionValues[well], StyleMap["NUMBER_STYLE"]);

                    exceloffset++;
                    rows2.Add(currentRow);
                }
            }



            // The worksheet is cast to OpenXmlElement so its SheetData child can be found and the
            // rows appended.
            var parentSheet = (OpenXmlElement) Xlsxwrapper.GetWorksheetPart(spotNameRange.SheetName).Worksheet;
            var sheetData = parentSheet.GetFirstChild<SheetData>();
            sheetData.Append(rows2);
                                            
        }

        /// <summary>
        /// Returns "" when there is no assay or plate or wellId is past the last well. Otherwise it
        /// returns the row letter and a two-digit 1-based column: RowIndex 1 and ColumnIndex 4 give
        /// "B05", while ColumnIndex 11 gives "B12".
        /// </summary>
        protected static string GetWellText(XfeAssay assay, int wellId)
        {
            if (assay == null || assay.Plate == null || assay.Plate.Wells.Count <= wellId)
                return "";
            
            var well = assay.Plate.Wells[wellId];

            return string.Format("{0}{1}{2}", Convert.ToChar(65 + well.RowIndex),
                (well.ColumnIndex + 1 < 10 ? "0" : string.Empty), (well.ColumnIndex + 1));
        }

        /// <summary>
        /// Builds a cell referenced as the column label plus the row number, for example "C" and
        /// row 7 give "C7", with the value stored as text (null becomes ""). It sets the optional
        /// style and a data type chosen from the value's runtime type, then inserts the cell before
        /// the first existing cell with a higher column number. This keeps cells in ascending
        /// column order within the row, as the spreadsheet format requires.
        /// </summary>
        private void AddCell(Row row, string columnName, object value, UInt32Value styleref=null)
        {
            var newCell = new Cell() { CellReference = columnName + (uint)row.RowIndex };
            newCell.CellValue = new CellValue(value == null ? "" : value.ToString());
  
            if (styleref != null)
                newCell.StyleIndex = styleref;
            if (value is DateTime)
            {
                newCell.DataType = new EnumValue<CellValues>(CellValues.Date);
            }
            else if (value is bool)
            {
                newCell.DataType = new EnumValue<CellValues>(CellValues.Date);
            }
            else if (value is int || value is decimal || value is double || value is long)
            {
                // Only int, decimal, double and long are marked as numbers; other types, including
                // strings and float, fall through to String.
                newCell.DataType = new EnumValue<CellValues>(CellValues.Number);
            }
            else
            {
                newCell.DataType = new EnumValue<CellValues>(CellValues.String);
            }

            Cell refCell = row.Elements<Cell>()
                .Where(cref => OpenXMLUtil.GetColumnNumberFromCoordinate(cref.CellReference) > OpenXMLUtil.ColumnLabelToNumber(columnName))
                .OrderBy(cref => OpenXMLUtil.GetColumnNumberFromCoordinate(cref.CellReference))
                .FirstOrDefault();
            // No later column exists, so the new cell goes at the end.
            if (refCell == null)
            {
                row.AppendChild(newCell);
            }
            else 
            {
                row.InsertBefore(newCell, refCell);
            }
        }

        #endregion

        #region EventAggregator member

        /// <summary>
        /// Ignored unless the test is running; only autozero and LED calibration steps advance
        /// progress, labelled with the analyte name.
        /// </summary>
        private void OnCalibrationData(CalibrationEventData obj)
        {
            if (Status != TestStatus.Running)
                return;

            if (obj.Step == CalibrationStep.AZ || obj.Step == CalibrationStep.LED)
            {
                if (Status == TestStatus.Running)
                {
                    _position++;
                    if (obj.Step == CalibrationStep.AZ)
                        SetTestProgress("Autozero " + obj.Analyte, _position, _range, true);
                    else if (obj.Step == CalibrationStep.LED)
                        SetTestProgress("AutoLED " + obj.Analyte, _position, _range, true);
                }
            }
        }

        /// <summary>
        /// Each rate-range event during measurement advances progress by one step toward _range.
        /// </summary>
        private void OnNewRate(RateRangeEventData obj)
        {
            if (Status != TestStatus.Running)
                return;

            _position++;
            SetTestProgress("Capturing Data ", _position, _range, true);
        }

        /// <summary>
        /// Replaces any earlier data for the analyte. The cast throws InvalidCastException unless
        /// TestData is a List&lt;List&lt;double&gt;&gt;, which AnalyzeTestResults reads as
        /// [row][col].
        /// </summary>
        public override bool LoadTestData(string analyte, object TestData)
        {
            if (_manualTestData.ContainsKey(analyte))
            {
                _manualTestData[analyte].Clear();
                _manualTestData.Remove(analyte);
            }
            var levselist = (List<List<double>>)TestData;
            _manualTestData.Add(analyte, levselist);
            return true;
        }

        /// <summary>
        /// Disposes the calibration already stored for the analyte before replacing it. The cast
        /// throws unless the object is an AnalyteCalibration.
        /// </summary>
        public override bool LoadCalibrationData(string analyte, object CalibrationData)
        {
            if (_manualCalibrationData.ContainsKey(analyte))
            {
                _manualCalibrationData[analyte].Dispose();
                _manualCalibrationData.Remove(analyte);
            }
            var val = (AnalyteCalibration)CalibrationData;
            _manualCalibrationData.Add(analyte, val);
            return true;
        }

        /// <summary>
        /// Analyses the manually loaded data directly without running the instrument. _TestData is
        /// cleared first because AnalyzeTestResults adds each analyte with Add; the returned result
        /// is discarded, and the analysed data stays readable through TestData.
        /// </summary>
        public override void DoManualTest()
        {
            _TestData.Clear();
            AnalyzeTestResults(); // bypass the release
        }

        #endregion

        #region Private members

        /// <summary>
        /// Progress counter shared by DoTest and the background event handlers, and the total it
        /// counts toward.
        /// </summary>
        private int _position;
        private int _range;
        private EventWaitHandle _waitHandle;

        private string _cartridgeBarcode = string.Empty;
        private XfeAssay myCurrentAssay;
        private double _HighLimit;
        private double _LowLimit;
        private Dictionary<string, List<LightLeakData>> _TestData;
        private int _NumPoints;
        /// <summary>
        /// 1 while the calibration cartridge is in use and 2 once the unspotted cartridge is being
        /// loaded; read by TestAbortTask.
        /// </summary>
        private int _step;
        private Dictionary<string, AnalyteCalibration> _manualCalibrationData;
        private Dictionary<string, List<List<double>>> _manualTestData;

        #endregion

        #region Properties

        /// <summary>
        /// Returns the live dictionary itself, so callers see later clears and additions.
        /// </summary>
        public Dictionary<string, List<LightLeakData>> TestData
        {
            get { return _TestData; }
        }

        private static readonly string ASSAY_TEMPLATE_FILE = "LightLeakTestTemplateRedux.xlsx";
        #endregion
    }
}
