/*
 * Runs a hands-on check that each LED and fiber sits on the right well and reference channel,
 * exported through MEF as an ITestInterface plug-in. OnImportsSatisfied sets the metadata and
 * creates the per-analyte dictionaries, and InitializeTest registers the LEDPower parameter and a
 * duration estimate. DoTest calls ResetTest, turns all LEDs off, refuses to run with a cartridge
 * loaded, then asks the operator for each analyte to watch as TestLEDs lights the wells one by
 * one. While each LED is lit, its drive value is doubled step by step and a reference reading is
 * taken at each step. The operator's yes/no answers fill _LEDSequenceConfirmation, which
 * AnalyzeTestResults, GetResultDescription and DoReport read, and DoReport also writes the stored
 * readings into the Excel template.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using Test.TestBase;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace LEDAndFiberTest
{
    [Export(typeof(ITestInterface))]
    public class LEDAndFiberTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Per-analyte flag that turns true only after the operator answers Yes for that analyte;
        /// ResetTest seeds every available analyte with false so later lookups by analyte find a
        /// key.
        /// </summary>
        private Dictionary<string, bool> _LEDSequenceConfirmation;
        /// <summary>
        /// Per-analyte readings: the outer list has one entry per well in the row-major order
        /// TestLEDs walks, and each inner list holds one DACTestData per drive step; an analyte is
        /// added only when TestLEDs finishes it without an abort.
        /// </summary>
        private Dictionary<string, List<List<DACTestData>>> _data;
        /// <summary>
        /// Per-analyte, per-well reading from the reference channel taken before the LED is lit;
        /// DoReport writes it as the OFF Reference row, and ResetTest fills it with one zero per
        /// well so TestLEDs can assign by index.
        /// </summary>
        private Dictionary<string, List<long>> _dReferences;
        /// <summary>
        /// Count of wells finished across all analytes, shown against _range by SetTestProgress;
        /// ResetTest zeroes it.
        /// </summary>
        private int _position;
        /// <summary>
        /// Total wells to light: NumberOfWells times the analyte count, e.g. 96 wells and 2
        /// analytes give 192.
        /// </summary>
        private int _range;

        private static readonly string ASSAY_TEMPLATE_FILE = "LEDFiberTestTemplateRedux.xlsx";

        /// <summary>
        /// Seeds the LEDPower test parameter; TestLEDs does not read it and steps its own drive
        /// values instead.
        /// </summary>
        int _LEDPower;

        /// <summary>
        /// Runs once MEF has composed the part; the dictionaries are created here, so this must run
        /// before ResetTest or DoTest touch them.
        /// </summary>
        public void OnImportsSatisfied()
        {
            // Mandatory metadata
            Id = new Guid("{FDBAE4DB-7515-49C7-9B34-1C411E367AF7}");
            Version = 1.7;
            Name = "LED & DAC Test";
            Description = "This test will check if the Fibers are connected to the right LED and reference channel. This test requires user interaction.";
            MandatorySuccess = true;
            Priority = 13;
            Type = "LED";

            // Instrument configurations this test is offered for.
            InstrumentList.Add(InstrumentDescriptor.CapillaryRack);
            InstrumentList.Add(InstrumentDescriptor.WellPlateRack);
            InstrumentList.Add(InstrumentDescriptor.AutosamplerTray);
            InstrumentList.Add(InstrumentDescriptor.TubeRack384Wells);
            InstrumentList.Add(InstrumentDescriptor.SimpleTubeRack);
            InstrumentList.Add(InstrumentDescriptor.InstrumentFixedCommand);
            InstrumentList.Add(InstrumentDescriptor.PlateTestFixedCommand);
            InstrumentList.Add(InstrumentDescriptor.CartridgeTestFixedCommand);

            NeedUser = true;

            _LEDSequenceConfirmation = new Dictionary<string, bool>();
            _data = new Dictionary<string, List<List<DACTestData>>>();
            _dReferences = new Dictionary<string, List<long>>();
            _LEDPower = 3000;

            Released = false;

            FullTestDescription.Add("This test requires user interaction.");
            FullTestDescription.Add("Turns ON the LEDs sequentially and ask the user to confirm that the sequence");
            FullTestDescription.Add("correspond to the normal raster pattern well sequence.");

            WhatYouNeed.Add("1. A Mirror.");
        }

        /// <summary>
        /// Adds two template styles to StyleMap after the base ones; DoReport also reads keys such
        /// as NORMAL_STYLE and BOLD_STYLE that this method does not add.
        /// </summary>
        public override void LoadStyles()
        {
            base.LoadStyles();

            string[] stylesToLoad = {
                                        "GRID_CENTER_TITLE",
                                        "SLOPEDATA"};

            foreach (string style in stylesToLoad)
            {
                StyleMap.Add(style, GetStyleRef(style));
            }
        }

        public override string GetExportTemplate()
        {
            // The name is prefixed with the namespace, giving
            // LEDAndFiberTest.LEDFiberTestTemplateRedux.xlsx.
            return "LEDAndFiberTest." + ASSAY_TEMPLATE_FILE;
        }

        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            // The guard keeps a repeated initialization from adding the LEDPower parameter a
            // second time.
            if (!Initialized)
            {
                base.InitializeTest(Controller, FromUtility);

                // DoReport casts TestParameters[0].Value to int and writes it to PARAM1, so this
                // parameter is expected at index 0.
                TestParameter param1 = new TestParameter("LEDPower", this._LEDPower, 3000, 1000, 5000);

                TestParameters.Add(param1);

                // Seconds = analytes × wells per analyte / 2 in integer arithmetic; for example 2
                // analytes with 96 wells each give 96 seconds, while 1 analyte with 3 wells gives
                // 1 second.
                Duration = TimeSpan.FromSeconds(Controller.ControllerEO.GetAvailableAnalytes().Count * Controller.ControllerEO.NumWellsPerAnalyte / 2);
            }
        }

        public override void DoTest(object Data)
        {
            // Reseeds the flags and reference lists for the current analyte list before any well
            // is lit, since TestLEDs indexes _dReferences by analyte and well.
            ResetTest();

            // When BeginTest returns true the test body is skipped entirely.
            if (BeginTest(true))
                return;

            // Any exception while switching the LEDs off fails the test before the operator is
            // asked anything.
            try
            {
                Controller.ControllerEO.AllLEDOff();
            }
            catch (Exception)
            {
                CompleteTest(TestResult.Fail, "Exception was thrown during test preparation");
                return;
            }

            if (Controller.CartridgeDetected)
            {
                CompleteTest(TestResult.Fail, "A cartridge is loaded.");
                return;
            }

            // The default prompt describes a 96-well layout (A1 to H12); 24-well and 8-well
            // instruments get their own message ID and range, A1 to D6 and A1 to A8.
            TestMessageID ID = TestMessageID.User; //Invalid ID
            string UserText =
                "For this test you will have to open the cover and put a mirror under the probes " +
                "to be able to see the LEDs when they are turned ON. The LEDs will will be powered " +
                "gradually from A1 to H12, " +
                "One analyte at a time.  You will have to confirm visually the result of the test. " +
                "Click start when ready.";

            if (Controller.ControllerCommunication.NumberOfWells == 24)
            {
                ID = TestMessageID.TestUserInput_1;
                UserText = "For this test you will have to open the cover and put a mirror under the probes " +
                    "to be able to see the LEDs when they are turned ON. The LEDs will will be powered " +
                    "gradually from A1 to D6, " +
                    "One analyte at a time.  You will have to confirm visually the result of the test. " +
                    "Click start when ready.";
            }
            else if (Controller.ControllerCommunication.NumberOfWells == 8)
            {
                ID = TestMessageID.TestUserInput_16;
                UserText = "For this test you will have to open the cover and put a mirror under the probes " +
                    "to be able to see the LEDs when they are turned ON. The LEDs will will be powered " +
                    "gradually from A1 to A8, " +
                    "One analyte at a time.  You will have to confirm visually the result of the test. " +
                    "Click start when ready.";
            }

            TestAnswer tanswer = AskForUserInput(ID, UserText, TestAnswerType.OKCancel);

            // Cancel aborts, then keeps asking for the mirror to be removed while CoverStatus is
            // true; on an 8-well instrument the loop condition is false, so the prompt is shown
            // once.
            if (tanswer == TestAnswer.Cancel)
            {
                AbortTest();

                ID = TestMessageID.TestUserInput_4;
                do
                {
                    AskForUserInput(ID, "Please remove the mirror and close the cover before pressing the OK button.", TestAnswerType.Ok);
                } while (Controller.ControllerCommunication.NumberOfWells != 8 && Controller.ControllerMonitoring.CoverStatus);

                CompleteTest();
                return;
            }

            ID = TestMessageID.TestUserInput_3;
            string text = "Please confirm that all LEDs are OFF.";
            tanswer = AskForUserInput(ID, text, TestAnswerType.YesNo);

            // No counts the same as Cancel: the run ends with every analyte flag still false.
            if (tanswer == TestAnswer.Cancel || tanswer == TestAnswer.No)
            {
                AbortTest();

                ID = TestMessageID.TestUserInput_4;

                do
                {
                    AskForUserInput(ID, "Please remove the mirror and close the cover before pressing the OK button.", TestAnswerType.Ok);
                } while (Controller.ControllerCommunication.NumberOfWells != 8 && Controller.ControllerMonitoring.CoverStatus);

                CompleteTest();
                return;
            }

            // Analytes are tested in the order GetAvailableAnalytes returns them, and each one
            // must be confirmed before the next is lit.
            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                // When WaitFor returns true DoTest leaves at once, without the closing prompt or
                // CompleteTest.
                if (WaitFor(TimeSpan.FromSeconds(5), 1000, 1000))
                    return;

                // True means an abort was seen mid-analyte; TestLEDs has already switched that LED
                // off and restored its value.
                if (TestLEDs(analyte))
                    return;

                // O2 uses its own message ID; every other analyte shares LedAndFiber_21.
                if (string.Equals(analyte, "O2"))
                {
                    ID = TestMessageID.TestUserInput_5;
                }
                else
                {
                    ID = TestMessageID.LedAndFiber_21;
                }

                text = "Please confirm that all LEDs of " + analyte + " were powered correctly in the right order.";
                tanswer = AskForUserInput(ID, text, TestAnswerType.YesNo);

                if (tanswer == TestAnswer.Cancel || tanswer == TestAnswer.No)
                {
                    AbortTest();

                    ID = TestMessageID.TestUserInput_4;

                    do
                    {
                        AskForUserInput(ID, "Please remove the mirror and close the cover before pressing the OK button.", TestAnswerType.Ok);
                    } while (Controller.ControllerCommunication.NumberOfWells != 8 && Controller.ControllerMonitoring.CoverStatus);

                    CompleteTest();
                    return;
                }

                // Set only after a Yes, so AnalyzeTestResults passes only when every analyte
                // reached this line.
                _LEDSequenceConfirmation[analyte] = true;
            }

            // The normal end uses the same mirror-removal prompt loop as the abort paths.
            ID = TestMessageID.TestUserInput_4;

            do
            {
                AskForUserInput(ID, "Please remove the mirror and close the cover before pressing the OK button.", TestAnswerType.Ok);
            } while (Controller.ControllerCommunication.NumberOfWells != 8 && Controller.ControllerMonitoring.CoverStatus);

            CompleteTest();
        }

        /// <summary>
        /// Abort clean-up: outside the utility it repeats the mirror prompt while CoverStatus is
        /// true, stopping after one prompt on 8-well instruments; from the utility it shows one
        /// message pointing to the Motor tab. All LEDs are switched off afterwards in both cases.
        /// </summary>
        public override void TestAbortTask()
        {
            base.TestAbortTask();

            TestMessageID ID = TestMessageID.TestUserInput_4;

            if (!RunningFromUtility)
            {
                //Start test canceled
                do
                {
                    AskForUserInput(ID, "Please remove the mirror and close the cover before pressing the OK button.", TestAnswerType.Ok);
                    if (Controller.ControllerCommunication.NumberOfWells == 8)
                        break;

                } while (Controller.ControllerMonitoring.CoverStatus);
            }
            else
            {
                string text = "It is possible the mirror is still in the instrument. " +
                "Go to the Motor Tab and make the necessary actions to remove it.";

                //Start test canceled from Utility
                AskForUserInput(ID,
                    text,
                    TestAnswerType.Ok);
            }

            Controller.ControllerEO.AllLEDOff("", false);
        }

        /// <summary>
        /// Rebuilds all run state from the controller's current analyte list and well count, so
        /// results from an earlier run never carry over.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
            _LEDSequenceConfirmation.Clear();
            _data.Clear();
            _dReferences.Clear();
            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                _LEDSequenceConfirmation.Add(analyte, false);
                _dReferences.Add(analyte, new List<long>());
                for (int i = 0; i < Controller.ControllerCommunication.NumberOfWells; ++i)
                {
                    _dReferences[analyte].Add(0);
                }

            }
            _position = 0;
            // _range must match the number of _position increments in TestLEDs for progress to
            // reach the end.
            _range = Controller.ControllerCommunication.NumberOfWells * Controller.ControllerEO.GetAvailableAnalytes().Count;
        }

        /// <summary>
        /// Passes and aborts get fixed texts; for any other defined result the first unconfirmed
        /// analyte in list order is named, and the text stays empty if every analyte was confirmed.
        /// </summary>
        public override string GetResultDescription()
        {
            if (Result == TestResult.Undefined)
                return "";
            if (Result == TestResult.Abort)
                return "Test aborted";

            if (Result == TestResult.Pass)
                return "Test was successful";

            string description = string.Empty;

            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                if (!_LEDSequenceConfirmation[analyte])
                {
                    description = analyte + " LEDs did not turned ON in the right sequence.";
                    return description;
                }
            }

            return description;
        }

        /// <summary>
        /// Fails on the first analyte whose flag is still false; a run that stopped early leaves
        /// later flags false and so fails.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                if (!_LEDSequenceConfirmation[analyte])
                    return TestResult.Fail;
            }

            return TestResult.Pass;
        }

        /// <summary>
        /// Writes the overall result into the FINAL_RESULT cell, the description three columns over
        /// in column D, and the LEDPower value into PARAM1. For runs that were neither aborted nor
        /// unstarted, it then writes one block per analyte below OUTPUTPLACE.
        /// </summary>
        public override void DoReport()
        {
            // StartRow is converted through its string form into the uint row index that SetValue
            // takes.
            DefinedNameVal rTestResultsCell = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");
            if (Result == TestResult.Pass)
            {
                Xlsxwrapper.SetValue(rTestResultsCell.SheetName, rTestResultsCell.StartColumn,
                        uint.Parse(rTestResultsCell.StartRow.ToString()), "PASSED",
                        StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.Fail)
            {
                Xlsxwrapper.SetValue(rTestResultsCell.SheetName, rTestResultsCell.StartColumn,
                        uint.Parse(rTestResultsCell.StartRow.ToString()), "FAILED",
                        StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.Abort)
            {
                Xlsxwrapper.SetValue(rTestResultsCell.SheetName, rTestResultsCell.StartColumn,
                        uint.Parse(rTestResultsCell.StartRow.ToString()), "ABORTED",
                        StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.None) //NOT STARTED
            {
                Xlsxwrapper.SetValue(rTestResultsCell.SheetName, rTestResultsCell.StartColumn,
                        uint.Parse(rTestResultsCell.StartRow.ToString()), "NOT STARTED",
                        StyleMap["GRID_ABORT_STYLE"]);
            }

            Xlsxwrapper.SetValue(rTestResultsCell.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), uint.Parse(rTestResultsCell.StartRow.ToString()),
                   ResultDescription, StyleMap["NORMAL_STYLE"]);

            Xlsxwrapper.SetValueForNamedRange("PARAM1", (int)this.TestParameters[0].Value);

            // Aborted or unstarted runs get only the summary row and parameter.
            if (Result == TestResult.Abort || Result == TestResult.None)
                return;

            DefinedNameVal rLEDFiberInputLocation = Xlsxwrapper.GetDefinedNameByKey("OUTPUTPLACE");
            string sheetName = rLEDFiberInputLocation.SheetName;
            // init_row advances through the sheet as each block is written; every block is
            // followed by a blank row.
            uint init_row = uint.Parse(rLEDFiberInputLocation.StartRow);
            uint start_row;

            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                Xlsxwrapper.SetValue(sheetName, rLEDFiberInputLocation.StartColumn, init_row,
                    "Analyte:", StyleMap["BOLD_STYLE"]);

                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2), init_row,
                    analyte, this.StyleMap["NORMAL_STYLE"]);

                if (_LEDSequenceConfirmation[analyte])
                {
                    Xlsxwrapper.SetValue(rTestResultsCell.SheetName, OpenXMLUtil.ColumnNumberToLabel(3), init_row,
                        "PASSED", StyleMap["GRID_GOOD_STYLE"]);
                }
                else
                {
                    Xlsxwrapper.SetValue(rTestResultsCell.SheetName, OpenXMLUtil.ColumnNumberToLabel(3), init_row,
                        "FAILED", StyleMap["GRID_ERROR_STYLE"]);
                }

                // This status row is written for each analyte even when it has no stored readings.
                init_row = init_row + 2;

                // Returns from the whole method, not just the loop: with no readings stored at
                // all, only the first analyte's status row is written.
                if (_data.Count == 0)
                    return;

                Xlsxwrapper.SetValue(sheetName, rLEDFiberInputLocation.StartColumn, init_row,
                    "OFF Reference:", StyleMap["BOLD_STYLE"]);
                init_row = init_row + 2;
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(1), init_row,
                    "Power", this.StyleMap["GRID_CENTER_TITLE"]);
                // The increment sits inside the label, so the column is taken before it and the
                // text after: well 0 writes "W 1" in column 2 (B), well 1 writes "W 2" in column
                // 3.
                for (int well = 0; well < Controller.ControllerEO.NumWellsPerAnalyte;)
                {
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + well), init_row,
                        "W " + (++well).ToString(), this.StyleMap["GRID_CENTER_TITLE"]);
                }
                init_row++;
                // The OFF row is labelled with power 0 because these readings are taken before the
                // LED is lit.
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(1), init_row,
                    0, StyleMap["CENTER_GRID_STYLE"]);
                for (int well = 0; well < Controller.ControllerEO.NumWellsPerAnalyte; ++well)
                {
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + well), init_row,
                        _dReferences[analyte][well], StyleMap["CENTER_GRID_STYLE"]);
                }
                init_row = init_row + 2;

                Xlsxwrapper.SetValue(sheetName, rLEDFiberInputLocation.StartColumn, init_row,
                    "ON Reference:", StyleMap["BOLD_STYLE"]);
                init_row = init_row + 2;
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(1), init_row,
                    "Power", this.StyleMap["GRID_CENTER_TITLE"]);
                for (int well = 0; well < Controller.ControllerEO.NumWellsPerAnalyte;)
                {
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + well), init_row,
                        "W " + (++well).ToString(), this.StyleMap["GRID_CENTER_TITLE"]);
                }
                init_row++;
                // Each well's column starts again at start_row and gets one row per drive step, so
                // the steps line up row by row across wells.
                start_row = init_row;
                // An analyte aborted mid-way has no entry, leaving its ON Reference block with
                // headers only.
                if (_data.ContainsKey(analyte))
                {
                    for (int well = 0; well < Controller.ControllerEO.NumWellsPerAnalyte; ++well)
                    {
                        init_row = start_row;
                        for (int power = 0; power < _data[analyte][well].Count; ++power)
                        {
                            // The power column is filled from well 0 only, since every well is
                            // stepped through the same drive values.
                            if (well == 0)
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(1), init_row,
                                    _data[analyte][well][power].DAC, StyleMap["CENTER_GRID_STYLE"]);
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2 + well), init_row,
                                _data[analyte][well][power].Reference, StyleMap["CENTER_GRID_STYLE"]);
                            init_row++;
                        }
                    }
                }
                init_row = init_row + 2;
            }

            init_row = init_row + 2;
        }

        /// <summary>
        /// Lights every well of one analyte in turn and stores its readings in _data. For each well
        /// it saves the LED value, records the unlit reference, switches the LED on and doubles the
        /// drive value while logging each reading. It then switches the LED off and restores the
        /// saved value. Returns true on abort, with nothing added to _data for this analyte.
        /// </summary>
        private bool TestLEDs(string Analyte)
        {
            int rows = this.Controller.ControllerEO.NumRowsPerAnalyte;
            int columns = this.Controller.ControllerEO.NumColumnsPerAnalyte;
            BoardAddress board = this.Controller.ControllerEO.MapBoard(Analyte);
            List<List<DACTestData>> TestPerWell = new List<List<DACTestData>>();
            int Well = 0;
            for (int i = 0; i < rows; ++i)
            {
                for (int j = 0; j < columns; ++j)
                {
                    int maxPower = 1;
                    // Converts the analyte-local row and column into the board's own LED position.
                    IXfePoint2D point = Controller.ControllerEO.MapAnalyteOnBoard(Analyte, i, j);
                    // Saved so the LED goes back to its previous drive value whether the well
                    // finishes or the test aborts.
                    long backup = Controller.ControllerEO.GetLEDValue(board, point.Row, point.Column);
                    // Read before the LED is switched on, giving the OFF reference for this well;
                    // Well counts in step with i * columns + j.
                    _dReferences[Analyte][Well] = Controller.ControllerEO.GetReferencePINDiodeData(board, point.Column);
                    Controller.ControllerEO.SetLEDValue(board, point.Row, point.Column, maxPower);
                    Controller.ControllerEO.SetLEDStatus(board, point.Row, point.Column, true);
                    List<DACTestData> PwrRefPerWell = new List<DACTestData>();
                    // Drive values run 1, 2, 4 … 16384, that is 15 steps; the loop stops when the
                    // value reaches 32768 (1 << 15).
                    while (maxPower < (1 << 15))
                    {
                        Controller.ControllerEO.SetLEDValue(board, point.Row, point.Column, maxPower);
                        DACTestData MyData = new DACTestData();
                        // Row-major well index: row 1, column 2 with 12 columns gives 14.
                        MyData.Well = i * columns + j;
                        MyData.DAC = maxPower;
                        // A 200 ms wait before each reading, so 15 steps take at least 3 seconds
                        // per well.
                        Thread.Sleep(200);
                        MyData.Reference = (Controller.ControllerEO.GetReferencePINDiodeData(board, point.Column));
                        maxPower *= 2;
                        PwrRefPerWell.Add(MyData);
                        // Checked after every step, so an abort takes effect within one step and
                        // still switches the LED off.
                        if (CheckAbort())
                        {
                            Controller.ControllerEO.SetLEDStatus(board, point.Row, point.Column, false);
                            Controller.ControllerEO.SetLEDValue(board, point.Row, point.Column, backup);
                            return true;
                        }
                    }
                    TestPerWell.Add(PwrRefPerWell);
                    Controller.ControllerEO.SetLEDStatus(board, point.Row, point.Column, false);
                    Controller.ControllerEO.SetLEDValue(board, point.Row, point.Column, backup);
                    _position++;
                    SetTestProgress("Testing " + Analyte, _position, _range);
                    Well++;
                }
            }
            // Dictionary.Add throws on a duplicate key; ResetTest clears _data at the start of
            // each run, so each analyte is added at most once per run.
            _data.Add(Analyte, TestPerWell);
            return false;
        }

    }

    /// <summary>
    /// One reading: the well index, the drive value applied, and the reference-channel value read
    /// at that drive.
    /// </summary>
    public struct DACTestData
    {
        public int Well;
        public long DAC;
        public long Reference;
    }
}
