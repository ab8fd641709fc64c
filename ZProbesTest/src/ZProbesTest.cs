/*
 * Steps the instrument's Z axis through a list of heights. At each height it lights the LEDs of
 * every available analyte one row, column or well at a time, and stores the high-gain and the
 * low-gain or reference readings for a spreadsheet report. OnImportsSatisfied and InitializeTest
 * set the metadata, the assay and six parameters; ResetTest then builds _Positions from the
 * calibrated cartridge height and sizes the progress range from it. DoTest prepares the cartridge,
 * calibrates, and calls one capture method per run, chosen by the plate's well count. The capture
 * methods share _Positions, _currentHeight, _position and _AlTestData, and DoReport reads
 * _AlTestData back by analyte, run, position and well. ResetTest must run after InitializeTest and
 * before DoTest, because it clears the collections InitializeTest creates and fills the position
 * list the capture loops walk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml;
using Test.TestBase;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;



namespace ZProbesTest
{
    /// <summary>
    /// The MEF Export makes this class discoverable as an ITestInterface part. Because the class
    /// implements IPartImportsSatisfiedNotification, MEF calls OnImportsSatisfied once composition
    /// has filled its imports.
    /// </summary>
    [Export(typeof (ITestInterface))]
    public class ZProbesTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
       #region private data members

        /// <summary>
        /// Holds only the file name. GetExportTemplate prefixes it with the namespace to form the
        /// resource name.
        /// </summary>
        private static readonly string ASSAY_TEMPLATE_FILE 
            = "ZProbesTestTemplateRedux.xlsx";

        /// <summary>
        /// Seeds the current value of the StepSize parameter in InitializeTest. After that, the
        /// position loop in ResetTest reads TestParameters[2], not this field.
        /// </summary>
        private int _stepSize;

        /// <summary>
        /// Seeds TestParameters[0]. DoTest and ResetTest read the parameter, not this field.
        /// </summary>
        private int _NumRuns;

        /// <summary>
        /// Seeds TestParameters[1], the distance below the cartridge height where the position list
        /// begins.
        /// </summary>
        private int _MaximumDistance;

        /// <summary>
        /// Z cartridge position, read in ResetTest. It is _Positions[0] and the height each capture
        /// method assumes at position 0.
        /// </summary>
        private long _originalMeasure;

        /// <summary>
        /// Z height as tracked by MoveToPosition, which moves by the difference from this value.
        /// The capture methods set it to _originalMeasure at position 0 and to 0 when the homing
        /// branch runs.
        /// </summary>
        private long _currentHeight;

        /// <summary>
        /// Keyed by analyte, with one AlTestData per run in run order. Each holds Data and RefData
        /// lists with one well array per position, plus one DarkData and one RefDarkData array for
        /// the run.
        /// </summary>
        private Dictionary<string, List<AlTestData>> _AlTestData;

        /// <summary>
        /// Z heights the capture loops visit, in order. Index 0 is the cartridge height, and
        /// ResetTest rebuilds the list each time it runs.
        /// </summary>
        private List<Int64> _Positions;

        /// <summary>
        /// Seeds TestParameters[3]. The capture methods read the parameter, not this field.
        /// </summary>
        private Boolean _UseGripper;

        /// <summary>
        /// Seeds TestParameters[5]. The capture methods read the parameter.
        /// </summary>
        private Boolean _DoHome;

        /// <summary>
        /// Seeds TestParameters[4], which MoveToPosition and the capture methods read.
        /// </summary>
        private Boolean _DontMove;

        /// <summary>
        /// Created in InitializeTest, set as the controller's current assay at the start of DoTest,
        /// and cleared by ResetTest.
        /// </summary>
        private XfeAssay myCurrentAssay;

        /// <summary>
        /// Progress counter shared by DoTest and the capture methods. ResetTest sets it to 0, and
        /// each step compares it against _range.
        /// </summary>
        private Int32 _position;

        /// <summary>
        /// Progress total, computed in ResetTest from runs, positions, analytes and LED steps.
        /// </summary>
        private Int32 _range;


        /// <summary>
        /// LED-off time estimate from InitializeTest. ResetTest reuses it when it recomputes
        /// Duration.
        /// </summary>
        private TimeSpan _allLEDOFFTime;

        #endregion      


        
        // called when imports have been satisfied. 
        //Use this event to fine tune the part based
        //on properties, like version, availability, etc. 
        public void OnImportsSatisfied()
        {
            // A fixed GUID, the same on every composition of this part.
            Id = new Guid("{B21F00E4-7910-4680-BC8D-80517887F99F}");
            Version = 1.7;
            Name = "Z Probes Test";
            Description = "This test analyze the measured emission in relation to the probes position.";
            MandatorySuccess = true;
            Priority = 28;
            Type = "EO";
            // Each Add appends one InstrumentDescriptor to the base class list; eight are added
            // here.
            InstrumentList.Add(InstrumentDescriptor.Everest);
            InstrumentList.Add(InstrumentDescriptor.EverestTxt);
            InstrumentList.Add(InstrumentDescriptor.EverestIo);
            InstrumentList.Add(InstrumentDescriptor.EverestIoTxt);
            InstrumentList.Add(InstrumentDescriptor.EverestOptiEQ);
            InstrumentList.Add(InstrumentDescriptor.Double96Prototype);
            InstrumentList.Add(InstrumentDescriptor.KuhnerBoard);
            InstrumentList.Add(InstrumentDescriptor.Double96A);
            // DoTest and TestAbortTask both prompt the user, through AskForUserInput or the
            // cartridge load and unload dialogs.
            NeedUser = true;
            Released = false;
            // DoTest calls WaitForConnectionTime(true) after cartridge preparation and ends if it
            // returns true.
            MinimumConnectionTime = TimeSpan.FromMinutes(5);
            // The first entry repeats Description. The numbered lines follow the order of DoTest:
            // load, calibrate, capture, unload.
            FullTestDescription.Add("This test analyze the measured emission in relation to the probes position.");
            FullTestDescription.Add("1.Load a cartridge.");
            FullTestDescription.Add("2.Do a calibration.");
            FullTestDescription.Add("3.Move the z-axis for the probes to different position and record emission.");
            FullTestDescription.Add("4.Eject cartridge.");

            WhatYouNeed.Add("1. Properly Hydrated Cartridge.");
            WhatYouNeed.Add("2. Plate filled with calibrant.");
        }



        #region Overrided methods

        /// <summary>
        /// Adds two styles on top of the base set. base.LoadStyles runs first; each extra name is
        /// then resolved through GetStyleRef and stored in StyleMap under its StyleName string, the
        /// same key form DoReport uses for lookups.
        /// </summary>
        public override void LoadStyles()
        {
            base.LoadStyles();
            string[] names={
                               StyleName.GRID_CENTER_TITLE.ToString(), 
                               StyleName.SLOPEDATA.ToString()
                           };


            foreach (var name in names)
            {
                StyleMap.Add(name,GetStyleRef(name));
            }
        }


        public override string GetExportTemplate()
        {
            // The template is an embedded resource, named after the namespace plus the file name.
            return "ZProbesTest." + ASSAY_TEMPLATE_FILE;
        }

        /// <summary>
        /// On the first call only, builds the collections, the assay and the six parameters, then
        /// sets a first Duration estimate. The Controller used inside is the method argument, which
        /// base.InitializeTest receives after the assay is created.
        /// </summary>
        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            // Runs only once per instance. Later calls keep the parameters the user has already
            // edited.
            if (!Initialized)
            {
                // ResetTest clears both collections, so they must exist before ResetTest runs.
                _AlTestData = new Dictionary<string, List<AlTestData>>();
                _Positions = new List<long>();
                // The assay is created here and attached to the controller at the start of DoTest,
                // so calibration runs against this test's assay.
                XfeAssay tempAssay = Controller.InstrumentType.CreateAssay() as XfeAssay;
                // The as cast leaves null if the created assay is not an XfeAssay. ResetTest
                // checks for null before clearing it.
                myCurrentAssay =tempAssay; 
                base.InitializeTest(Controller, FromUtility);

                _stepSize = 1000;
                _MaximumDistance = 10000;
                _NumRuns = 1;
                _UseGripper = true;
                _DontMove = false; 
                _DoHome = true;
                // Allowed values for the three boolean parameters: true and false.
                List<Object> boolValuesForMandatority = new List<Object>();
                boolValuesForMandatority.Add(true);
                boolValuesForMandatority.Add(false); 
                // Cleared so the six parameters added below sit at indexes 0 to 5. DoTest,
                // ResetTest, MoveToPosition and the capture methods all read them by number.
                TestParameters.Clear();

                // Arguments after the name are the current value, the default, and the minimum and
                // maximum. For example, runs range from 1 to 20.
                TestParameter IterationAmount = new TestParameter(TParaName.NumberOfRun.ToString(),
                                                                   _NumRuns, 1, 1, 20, "", false);
                // MaximumDistance defaults to 10000, with a range of 1000 to 300000.
                TestParameter MaximumPosition = new TestParameter(TParaName.MaximumDistance.ToString(),
                                                                    _MaximumDistance, 10000, 1000, 300000, "", false);

                // StepSize defaults to 1000, with a range of 500 to 3000.
                TestParameter StepSize = new TestParameter(TParaName.StepSize.ToString(),
                                                           _stepSize, 1000, 500, 3000, "", false);
                // UseGrippers, DontMove and DoHome take their values from boolValuesForMandatority
                // instead of a numeric range.
                TestParameter UseGripper = new TestParameter(TParaName.UseGrippers.ToString(),
                                                              _UseGripper, true, boolValuesForMandatority, false);
                TestParameter DontMove = new TestParameter(TParaName.DontMove.ToString(),
                                                              _DontMove, false, boolValuesForMandatority, false);
                TestParameter DoHome = new TestParameter(TParaName.DoHome.ToString(),
                                                              _DoHome, true, boolValuesForMandatority, false);

                // Index map: 0 runs, 1 MaximumDistance, 2 StepSize, 3 UseGrippers, 4 DontMove, 5
                // DoHome.
                TestParameters.Add(IterationAmount);
                TestParameters.Add(MaximumPosition);
                TestParameters.Add(StepSize);
                TestParameters.Add(UseGripper);
                TestParameters.Add(DontMove);
                TestParameters.Add(DoHome);
                // Estimate of the LED-off read time as 16 ms per well for each analyte. For
                // example, 96 wells and 2 analytes gives 3072 ms.
                _allLEDOFFTime = TimeSpan.FromMilliseconds(16*Controller.ControllerEO.NumWellsPerAnalyte*
                                                           Controller.ControllerEO.GetAvailableAnalytes().Count);

                // Rough duration estimate: runs times MaximumDistance, taken as seconds, plus 10
                // ms per channel. ResetTest recomputes it with the current parameter values.
                Duration = _allLEDOFFTime + 
                           TimeSpan.FromSeconds((int) TestParameters[0].Value*(int) TestParameters[1].Value);
                // Example for the channel term: 2 analytes with 12 channels each adds 2*12*10 =
                // 240 ms.
                Duration = Duration + 
                           TimeSpan.FromMilliseconds(
                               Controller.ControllerEO.GetAvailableAnalytes().Count*
                               Controller.ControllerEO.NumChannelsPerAnalyte*10);

                AvailableInUtility = false;


            }
        }




        /// <summary>
        /// Writes the result, the parameters and, for finished tests, four tables per analyte:
        /// emission, reference, off and off reference. Cell positions come from the FINAL_RESULT,
        /// OUTPUTPLACE and PARA1 to PARA6 defined names in the template. iRow advances down one
        /// sheet as each block is written.
        /// </summary>
        public override void DoReport()
        {

            // Defined name in the template that gives the sheet and cell of the result word.
            DefinedNameVal fR = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");

            // Each result value gets its own word and style, and NOTSTARTED shares the abort
            // style. Any other value writes no word here, but the description below is still
            // written.
            if (Result == TestResult.PASSED)
            {
                // The row is passed as a UInt32 parsed from the text of StartRow.
                Xlsxwrapper.SetValue(fR.SheetName, fR.StartColumn, UInt32.Parse(fR.StartRow.ToString()),
                                     "PASSED", StyleMap[StyleName.GRID_GOOD_STYLE.ToString()]);

            }
            else if (Result == TestResult.FAILED)
            {
                Xlsxwrapper.SetValue(fR.SheetName, fR.StartColumn,
                                     UInt32.Parse(fR.StartRow.ToString()), "FAILED",
                                     StyleMap[StyleName.GRID_ERROR_STYLE.ToString()]);
                
            }
            else if (Result == TestResult.ABORTED)
            {
                Xlsxwrapper.SetValue(fR.SheetName, fR.StartColumn,
                                     UInt32.Parse(fR.StartRow.ToString()),
                                     "ABORTED", StyleMap[StyleName.GRID_ABORT_STYLE.ToString()]);
                
            }
            else if (Result == TestResult.NOTSTARTED)
            {
                Xlsxwrapper.SetValue(fR.SheetName, fR.StartColumn,
                                     UInt32.Parse(fR.StartRow.ToString()), "NOT STARTED",
                                     StyleMap[StyleName.GRID_ABORT_STYLE.ToString()]);
                
            }


            // The description goes in column 4 of the same row as the result word.
            Xlsxwrapper.SetValue(fR.SheetName,
                 OpenXMLUtil.ColumnNumberToLabel(4),
                 UInt32.Parse(fR.StartRow.ToString()), ResultDescription, 
                 StyleMap[StyleName.NORMAL_STYLE.ToString()]);

            // PARA1 to PARA6 follow the TestParameters order set in InitializeTest. Reordering
            // that list changes both this report and every TestParameters[n] index in the capture
            // code.
            Xlsxwrapper.SetValueForNamedRange("PARA1", TestParameters[0].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARA2", TestParameters[1].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARA3", TestParameters[2].Value, null);
            // The three boolean parameters are written in their string form.
            Xlsxwrapper.SetValueForNamedRange("PARA4", TestParameters[3].Value.ToString(), null);
            Xlsxwrapper.SetValueForNamedRange("PARA5", TestParameters[4].Value.ToString(), null);
            Xlsxwrapper.SetValueForNamedRange("PARA6", TestParameters[5].Value.ToString(), null);

            // Aborted or never-started tests have no or partial data. Only the result and
            // parameters are written.
            if (Result == TestResult.ABORTED
                || Result == TestResult.NOTSTARTED)
            {

                return;
            }

            // Anchor for the data tables. Its sheet, row and start column position every block
            // below.
            DefinedNameVal outPlace = Xlsxwrapper.GetDefinedNameByKey("OUTPUTPLACE");
            Int32 anAsciiNumber = 65;
            string sheetName = outPlace.SheetName;
            // Parsed once from the defined name. From here on iRow only grows, so each block lands
            // below the previous one.
            UInt32 iRow = UInt32.Parse(outPlace.StartRow);

           
            int i=1;

            // One block per analyte, in the order GetAvailableAnalytes returns. The capture
            // methods create the _AlTestData entries under the same analyte strings.
            foreach (string analyteId in Controller.ControllerEO.GetAvailableAnalytes())
            {
                Xlsxwrapper.SetValue(sheetName, outPlace.StartColumn, iRow,
                                     "Analyte:", StyleMap[StyleName.BOLD_STYLE.ToString()]);
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2),
                                     iRow, analyteId, StyleMap[StyleName.NORMAL_STYLE.ToString()]);
                // Each += 2 leaves one empty row between a title and what follows it.
                iRow += 2;

                Xlsxwrapper.SetValue(sheetName, outPlace.StartColumn, iRow,
                                     "Emission Data", StyleMap[StyleName.BOLD_STYLE.ToString()]);
                iRow += 2;
                // The column counter restarts at 1 for each table. Column 1 holds the run, column
                // 2 the position, and the wells follow from column 3.
                i = 1;


                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                     iRow, "Run",
                                     StyleMap[StyleName.GRID_TITLE_STYLE.ToString()]);
                i++;
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                     iRow, "Positions",
                                     StyleMap[StyleName.GRID_TITLE_STYLE.ToString()]);
                i++;
                // The header is NumRowsPerAnalyte times NumColumnsPerAnalyte cells wide, taken
                // from the controller, the same bounds the data rows below use.
                for (int col = 0; col < Controller.ControllerEO.NumRowsPerAnalyte; col++)
                {
                    for (int row = 0; row < Controller.ControllerEO.NumColumnsPerAnalyte; row++)
                    {
                        // Header letters come from 65 ('A') plus the row index, and numbers from
                        // the column index + 1. For example A1..A12, B1.. for 96 wells. The loop
                        // variable names are swapped relative to their meaning.
                        string cell = ((char) (anAsciiNumber + col)) + (row + 1).ToString();
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                             iRow, cell, StyleMap[StyleName.GRID_TITLE_STYLE.ToString()]);
                        i++;
                    }
                }
                // Data rows begin on the row after the headers.
                iRow++;

               
                // The emission and reference tables have one row per run and position. The off
                // tables below have one row per run, because dark values are taken only once per
                // run.
                for (int irun = 0; irun < _AlTestData[analyteId].Count; irun++)
                {
                    // Example: 1 run and 12 positions give 12 data rows. Each row holds run 1, the
                    // Z height, then one cell per well.
                    for (int numPositions = 0; numPositions < _Positions.Count; numPositions++)
                    {
                        i = 1;
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                             iRow, (irun + 1), 
                                             StyleMap[StyleName.CENTER_GRID_STYLE.ToString()]);
                        i++;
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                             iRow, _Positions[numPositions], 
                                             StyleMap[StyleName.CENTER_GRID_STYLE.ToString()]);
                        i++;
                        // numWell runs across both loops, so wells are written in index order 0,
                        // 1, 2 and so on. This matches the row-major index the capture methods
                        // store.
                        Int32 numWell = 0;
                        for (int col = 0; col < Controller.ControllerEO.NumRowsPerAnalyte; col++)
                        {
                            for (int row = 0; row < Controller.ControllerEO.NumColumnsPerAnalyte; row++)
                            {
                                // Data[numPositions] is the array appended for that position. The
                                // well count read here comes from the controller, not from the
                                // array length.
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                                     iRow, _AlTestData[analyteId][irun].Data[numPositions][numWell],
                                                     StyleMap[StyleName.CENTER_GRID_STYLE.ToString()]);
                                i++;
                                numWell++;
                            }
                        }
                        iRow++;
                    }
                }
                
                // A blank row separates the tables.
                iRow++;

                // Same layout as the emission table, but filled from RefData: the low-gain reads
                // for 96 and 24 wells, or the reference PIN diode reads for 8 wells.
                Xlsxwrapper.SetValue(sheetName, outPlace.StartColumn, iRow,
                                     "Reference Data", StyleMap[StyleName.BOLD_STYLE.ToString()]);
                iRow += 2;
                i = 1;

                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                     iRow, "Run",
                                     StyleMap[StyleName.GRID_TITLE_STYLE.ToString()]);
                i++;
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                     iRow, "Positions",
                                     StyleMap[StyleName.GRID_TITLE_STYLE.ToString()]);
                i++;
                for (int col = 0; col < Controller.ControllerEO.NumRowsPerAnalyte; col++)
                {
                    for (int row = 0; row < Controller.ControllerEO.NumColumnsPerAnalyte; row++)
                    {
                        string cell = ((char) (anAsciiNumber + col)) + (row + 1).ToString();
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                             iRow, cell, StyleMap[StyleName.GRID_TITLE_STYLE.ToString()]);
                        i++;
                    }
                }
                iRow++;

              
                for (int irun = 0; irun < _AlTestData[analyteId].Count; irun++)
                {
                    for (int numPositions = 0; numPositions < _Positions.Count; numPositions++)
                    {
                        i = 1;
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                             iRow, (irun + 1), 
                                             StyleMap[StyleName.CENTER_GRID_STYLE.ToString()]);
                        i++;
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                             iRow, _Positions[numPositions], 
                                             StyleMap[StyleName.CENTER_GRID_STYLE.ToString()]);
                        i++;
                        Int32 numWell = 0;
                        for (int col = 0; col < Controller.ControllerEO.NumRowsPerAnalyte; col++)
                        {
                            for (int row = 0; row < Controller.ControllerEO.NumColumnsPerAnalyte; row++)
                            {
                                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                                     iRow, _AlTestData[analyteId][irun].RefData[numPositions][numWell],
                                                     StyleMap[StyleName.CENTER_GRID_STYLE.ToString()]);
                                i++;
                                numWell++;
                            }
                        }
                        iRow++;
                    }
                }
                
               
                iRow++;
               

                // The position cell shows a placeholder, because these values belong to the
                // cartridge height read before any move.
                Xlsxwrapper.SetValue(sheetName, outPlace.StartColumn, iRow,
                                     "Off Data", StyleMap[StyleName.BOLD_STYLE.ToString()]);
                iRow += 2;
                i = 1;

                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                     iRow, "Run",
                                     StyleMap[StyleName.GRID_TITLE_STYLE.ToString()]);
                i++;
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                     iRow, "Positions",
                                     StyleMap[StyleName.GRID_TITLE_STYLE.ToString()]);
                i++;
                for (int col = 0; col < Controller.ControllerEO.NumRowsPerAnalyte; col++)
                {
                    for (int row = 0; row < Controller.ControllerEO.NumColumnsPerAnalyte; row++)
                    {
                        string cell = ((char) (anAsciiNumber + col)) + (row + 1).ToString();
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                             iRow, cell, StyleMap[StyleName.GRID_TITLE_STYLE.ToString()]);
                        i++;
                    }
                }
                iRow++;

               
                for (int irun = 0; irun < _AlTestData[analyteId].Count; irun++)
                {
                   
                    // One row per run. Each run holds a single dark array.
                    i = 1;
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                         iRow, (irun + 1), 
                                         StyleMap[StyleName.CENTER_GRID_STYLE.ToString()]);
                    i++;
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                         iRow, "---", 
                                         StyleMap[StyleName.CENTER_GRID_STYLE.ToString()]);
                    i++;
                    Int32 numWell = 0;
                    for (int col = 0; col < Controller.ControllerEO.NumRowsPerAnalyte; col++)
                    {
                        for (int row = 0; row < Controller.ControllerEO.NumColumnsPerAnalyte; row++)
                        {
                            // DarkData is one array per run, indexed by well only.
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                                 iRow, _AlTestData[analyteId][irun].DarkData[numWell],
                                                 StyleMap[StyleName.CENTER_GRID_STYLE.ToString()]);
                            i++;
                            numWell++;
                        }
                    }
                    iRow++;
                }
                
                iRow++;


                // Same layout as Off Data, filled from RefDarkData.
                Xlsxwrapper.SetValue(sheetName, outPlace.StartColumn, iRow,
                                     "Off Reference Data", StyleMap[StyleName.BOLD_STYLE.ToString()]);
                iRow += 2;
                i = 1;

                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                     iRow, "Run",
                                     StyleMap[StyleName.GRID_TITLE_STYLE.ToString()]);
                i++;
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                     iRow, "Positions",
                                     StyleMap[StyleName.GRID_TITLE_STYLE.ToString()]);
                i++;
                for (int col = 0; col < Controller.ControllerEO.NumRowsPerAnalyte; col++)
                {
                    for (int row = 0; row < Controller.ControllerEO.NumColumnsPerAnalyte; row++)
                    {
                        string cell = ((char) (anAsciiNumber + col)) + (row + 1).ToString();
                        Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                             iRow, cell, StyleMap[StyleName.GRID_TITLE_STYLE.ToString()]);
                        i++;
                    }
                }
                iRow++;


               
                for (int irun = 0; irun < _AlTestData[analyteId].Count; irun++)
                {
                    
                    i = 1;
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                         iRow, (irun + 1), 
                                         StyleMap[StyleName.CENTER_GRID_STYLE.ToString()]);
                    i++;
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                         iRow, "---", 
                                         StyleMap[StyleName.CENTER_GRID_STYLE.ToString()]);
                    i++;
                    Int32 numWell = 0;
                    for (int col = 0; col < Controller.ControllerEO.NumRowsPerAnalyte; col++)
                    {
                        for (int row = 0; row < Controller.ControllerEO.NumColumnsPerAnalyte; row++)
                        {
                            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(i),
                                                 iRow, _AlTestData[analyteId][irun].RefDarkData[numWell],
                                                 StyleMap[StyleName.CENTER_GRID_STYLE.ToString()]);
                            i++;
                            numWell++;
                        }
                    }
                    iRow++;
                }
                // Blank row before the next analyte's block.
                iRow++;
            }
        }

        #region Test Execution Methods

        /// <summary>
        /// Runs the test: prepares the cartridge, waits on the connection time, turns the LEDs off,
        /// moves X and Z to the cartridge position, calibrates, captures each run and unloads. Each
        /// helper that returns true ends DoTest at once. Only exceptions in preparation and
        /// calibration are turned into results here.
        /// </summary>
        public override void DoTest(Object Data)
        {
            // Set before BeginTest, so every later step, calibration included, works with this
            // test's assay.
            Controller.CurrentAssay = myCurrentAssay;
            if (BeginTest(false))
            {
                return;
            }

            // _position and _range come from ResetTest. Progress stays at its start value until
            // calibration adds its tick.
            SetTestProgress("Calibration", _position, _range);

            try
            {
                if (Controller.CartridgeDetected)
                {
                    TestAnswer TR = AskForUserInput(
                        TestMessageID.GeneralQuestion,
                        "A cartridge is already loaded. Do you want to use this cartridge?",
                        TestAnswerType.YesNo);

                // Answering Yes keeps the loaded cartridge. Answering No goes through an unload
                // prompt, so a fresh cartridge is then loaded below. Any other answer aborts.
                if (TR != TestAnswer.Yes && TR != TestAnswer.No)
                    {
                        AbortTest();
                        CompleteTest();
                        return;
                    }
                else if (TR == TestAnswer.No)
                    {
                        // A true return from the unload ends DoTest.
                        if (UnloadCartridge(_position, _range,
                                            "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.",
                                            true, true, ClientAttentionRequest.MotorClientAttentionPressOK, false))
                        {
                            return;
                        }
                    }
                }


                // Checked again after the branch above, because the unload may have removed the
                // cartridge.
                if (!Controller.CartridgeDetected)
                {
                    // A true return from the load ends DoTest.
                    if (LoadCartridge(true,
                                      true, _position, _range, false, "", ClientAttentionRequest.None, true,
                                      true))
                    {
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // Errors in preparation give FAILED, while errors in calibration below give
                // ABORTED.
                CompleteTest(TestResult.FAILED, "Exception during Test preparation");
                return;
            }

            if (WaitForConnectionTime(true))
            {
                return;
            }

            // All LEDs are switched off before calibration and capture, so each reading sees only
            // the LED the capture loop turns on.
            Controller.ControllerEO.AllLEDOff();

            // X goes to the cartridge position before Z.
            if (GoTo(MotorAxis.X, MotorPosition.CARTPOS, _position, _range))
            {
                return;
            }


            if (GoTo(MotorAxis.Z, MotorPosition.CARTPOS, _position, _range))
                {
                    return;
                }


            SetTestProgress("Calibrating", _position, _range);
            // This increment is the leading 1 in _range.
            _position++;

            try
                {
                    // A true return from DoCalibration is treated as a calibration error.
                    if (Controller.DoCalibration(Controller.ControllerEO.GetAvailableAnalytes()
                                                 , true, true, false,
                                                 false, false,
                                                 false, false, true))
                    {
                        CompleteTest(TestResult.ABORTED, "The calibration returned an error");
                        return;
                    }
                }
                catch (Exception)
                {
                    CompleteTest(TestResult.ABORTED, "Exception was thrown during calibration");
                    return;
                }

                if (CheckAbort())
                {
                    return;
                }


            // run is passed to the capture methods, which use it as the index into each analyte's
            // AlTestData list.
            for (int run = 0;
                 run < (Int32)TestParameters[0].Value;
                 run++)
            {
                // Each run starts from the cartridge position again, so the relative moves in the
                // capture loops begin from a known height.
                Controller.ControllerMotor.XMotorPosition = MotorPosition.CARTPOS;
                Controller.ControllerMotor.ZMotorPosition = MotorPosition.CARTPOS;

                // Only 96, 24 and 8 well layouts are captured. Any other well count records
                // nothing, and DoReport would find no analyte entries.
                if (Controller.ControllerEO.NumWellsPerAnalyte == 96)
                {
                    Capture96Data(run);
                }
                else if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                {
                    Capture24Data(run);
                }
                else if (Controller.ControllerEO.NumWellsPerAnalyte == 8)
                {
                    Capture8Data(run);
                }

                // Checked after each run, so no new run starts after an abort.
                if (CheckAbort())
                {
                    return;
                }
            }

            // The progress arguments 0 and 1 are fixed, because capture progress has already
            // completed.
            if (UnloadCartridge(0, 1,
                                "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.",
                                true, true, ClientAttentionRequest.MotorClientAttentionPressOK, false))
            {
                return;
            }

           
            CompleteTest();
        }


        /// <summary>
        /// Base abort handling runs first, then the cartridge is dealt with.
        /// </summary>
        public override void TestAbortTask()
        {
            base.TestAbortTask();
            // From the utility, the test cannot drive the unload dialog, so the user is told to
            // remove the cartridge by hand.
            if (!RunningFromUtility)
            {
                UnloadCartridge(0, 1,
                                "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.",
                                true, true, ClientAttentionRequest.MotorClientAttentionPressOK, false);
            }
            else
            {
                AskForUserInput(TestMessageID.GeneralMessageWarningOK,
                                "It is possible that a cartridge was left in the instrument. Please go to the Motor Tab and do the necessary actions to remove it.",
                                TestAnswerType.Ok);
            }
        }

        /// <summary>
        /// Resets progress, clears the captured data and the assay, rebuilds the Z position list
        /// from the current cartridge height, and recomputes _range and Duration. It dereferences
        /// _AlTestData and _Positions, so it relies on InitializeTest having created them.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
            // The capture methods count up from here.
            _position = 0;
            // Both collections must be cleared together. DoReport indexes data by position count
            // and run number, and leftovers from an earlier run would shift those indexes.
            _AlTestData.Clear();            
            _Positions.Clear();

            if (myCurrentAssay !=null)
            {
                AssayHelper.ClearAssay(myCurrentAssay, true, true);
            }

            // Stays 1 for well counts the capture code does not handle.
            Int32 numSteps = 1;

            // Number of LED steps per analyte and position. It must match the capture loops: 96
            // wells use 8 rows, 24 wells use 6 columns, 8 wells use 8 single wells.
            if (Controller.ControllerEO.NumWellsPerAnalyte == 96
                || Controller.ControllerEO.NumWellsPerAnalyte == 8)
            {
                numSteps = 8;
            }
            else if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
            {
                numSteps = 6;
            }

            // Read again on every reset so that the height list follows the current calibrated
            // cartridge position of the Z axis.
            _originalMeasure = Controller.ControllerMotor.GetMotorPositionValue(MotorAxis.Z, MotorPosition.CARTPOS);

            

            // Parameters exist only after InitializeTest. Without them the position list stays
            // empty and no capture happens.
            if (TestParameters.Count > 0)
            {
                long nextPosition;
                // The list always starts with the calibrated cartridge height, so index 0 is the
                // reference height and every capture loop treats position 0 as "no move yet, read
                // the dark values here".
                _Positions.Add(_originalMeasure);
                // MaximumDistance is subtracted from the cartridge height and clamped at zero.
                // Example: height 12000, distance 10000, step 1000 gives 12000, 2000, 3000 ...
                // 12000, so the cartridge height appears twice, first and last.
                nextPosition = _originalMeasure - (Int32)TestParameters[1].Value;
                if (nextPosition < 0)
                    nextPosition = 0;
                // The loop climbs by StepSize and stops at the first value above the cartridge
                // height. A StepSize of zero would never end, but the parameter range starts at
                // 500.
                while (nextPosition <= _originalMeasure)
                {
                    // Example with clamping: height 500 and distance 10000 clamp the start to 0,
                    // so step 500 gives 500, 0, 500.
                    _Positions.Add(nextPosition);
                    nextPosition = nextPosition + (Int32)TestParameters[2].Value;
                }

                // Progress total, one tick per LED row or column read. Example: 1 run, 12
                // positions, 2 analytes, 96 wells (8 steps) gives 1 + 1*12*2*8 = 193. The leading
                // 1 is the calibration tick.
                _range = 1 + (((Int32)TestParameters[0].Value)
                    * (_Positions.Count() * Controller.ControllerEO.GetAvailableAnalytes().Count() * numSteps));

                // Same Duration formula as in InitializeTest, now with the current parameter
                // values.
                Duration = _allLEDOFFTime + 
                           TimeSpan.FromSeconds(
                               (int) TestParameters[0].Value*(int) TestParameters[1].Value);
                Duration = Duration +
                           TimeSpan.FromMilliseconds(Controller.ControllerEO.GetAvailableAnalytes().Count() *
                                                     Controller.ControllerEO.NumChannelsPerAnalyte*10);
            }
            
        }

        public override TestResult AnalyzeTestResults()
        {
            // The test always passes. Its output is the recorded report, with no numeric limits
            // applied.
            return TestResult.PASSED;
        }

        /// <summary>
        /// Moves the probes from the tracked height to the height of the given position, and
        /// tracks it. Moves are relative: the distance is the absolute difference from the tracked
        /// height, and direction 0 means upward, toward a larger position. _currentHeight must be
        /// correct, or every later move is off by the same error. DontMove keeps the motor still,
        /// but the height is still tracked and recorded as if it had moved; the report then shows
        /// nominal positions, not real ones.
        /// </summary>
        private void MoveToPosition(int position)
        {
            int direction = 1;
            // Example: tracked 12000 and target 2000 give moveTo 10000 with direction 1. Tracked
            // 2000 and target 3000 give 1000 with direction 0.
            long moveTo = Math.Abs(_currentHeight - _Positions[position]);

            if (_currentHeight < _Positions[position])
            {
                direction = 0;
            }

            // Index 4 is DontMove.
            if ((bool)TestParameters[4].Value == false)
            {
                // The target height is passed along with the step count and the direction.
                Controller.ControllerMotor.MoveMotorNumSteps(MotorAxis.Z, direction,
                                                             moveTo, _Positions[position]);
            }

            _currentHeight = _Positions[position];
        }

        /// <summary>
        /// Captures one run on a 96-well plate: 8 LED rows, each read as 12 column values. Position
        /// 0 sets up the cartridge height and the dark reads, and position 1 applies the gripper,
        /// stripper and homing choices. Every position from 1 on moves Z before reading.
        /// </summary>
        private void Capture96Data(int run)
        {
            List<Int64> gain;
            List<Int64> dataHighGain;
            List<Int64> dataLowGain;
            // Array length per analyte and position: 8 rows by 12 columns.
            int numAnalytes = 96;
            int rows = 8;
            int columns = 12;

            
            for (int position = 0;
                position < _Positions.Count();
                 position++)
            {
                // Z is set to the cartridge position through the motor property, and the tracked
                // height is set to match. MoveToPosition's first relative move therefore starts
                // from _originalMeasure.
                if (position == 0)
                {
                    Controller.ControllerMotor.ZMotorPosition = MotorPosition.CARTPOS;
                    // The gripper is switched on at the cartridge height, before any move.
                    Controller.ControllerMonitoring.GripperStatus = true;
                    _currentHeight = _originalMeasure;
                        
                }


                //This command chunk should go AFTER the second position.
                if (position == 1)
                {
                    // Index 3 is UseGrippers. When it is false, the gripper is released and the
                    // stripper enabled before the first move.
                    if ((bool)TestParameters[3].Value == false)
                    {
                        Controller.ControllerMonitoring.GripperStatus = false;
                        Controller.ControllerMonitoring.StripperStatus = true;
                        // Index 5 is DoHome and index 4 is DontMove. The homing branch runs only
                        // when DoHome is set and DontMove is not.
                        if ((bool)TestParameters[5].Value == true
                            && (bool)TestParameters[4].Value == false)
                        {
                            Controller.ControllerMotor.ZMotorPosition = MotorPosition.DONTMOVE;
                            // In this branch the stripper is switched off again before the move.
                            Controller.ControllerMonitoring.StripperStatus = false;
                            // With DoHome set, the Z axis is sent to its home, so the tracked
                            // height is reset to 0 and the next relative move is measured from
                            // there.
                            _currentHeight = 0;
                            
                        }
                        
                    }
                    else if ((bool)TestParameters[5].Value == true
                            && (bool)TestParameters[4].Value == false)
                    {
                        // With UseGrippers set, the gripper stays on and only the homing step
                        // runs.
                        Controller.ControllerMotor.ZMotorPosition = MotorPosition.DONTMOVE;
                        _currentHeight = 0;
                    }
                }

                if (position >= 1)
                {
                    // Example with heights 12000, 2000, 3000: position 1 moves 10000 steps down
                    // from 12000, or 2000 steps up from 0 when homing reset the tracked height.
                    MoveToPosition(position);

                    // When DoHome is off, the stripper that was enabled before the first move is
                    // released only after that move.
                    if (position == 1 && (bool)TestParameters[5].Value == false)
                    {
                        Controller.ControllerMonitoring.StripperStatus = false;
                    }
                }

                // Per run, this loop lights 8 rows per analyte at each position. With 12 positions
                // and 2 analytes that is 192 LED steps, and the 800 ms sleep alone adds 153.6 s.
                foreach (string ANALYTE in
                    Controller.ControllerEO.GetAvailableAnalytes())
                    {
                        // Fresh arrays per analyte and position, so each entry appended to Data
                        // and RefData is a separate array.
                        Int64[] data = new Int64[numAnalytes];
                        Int64[] dataRef = new Int64[numAnalytes];
                 
                        // Dark (LED off) values and the per-run record are created only at the
                        // first position. The later positions append to the same record, so
                        // Data[n] lines up with _Positions[n].
                        if (position == 0)
                        {
                            // Runs append one AlTestData each. Indexing by run assumes runs start
                            // at 0 after ResetTest cleared the dictionary.
                            if (!_AlTestData.Keys.Contains(ANALYTE))
                            {
                                List<AlTestData> newList = new List<AlTestData>();
                                // AlTestData is sized with the well count, 96 here.
                                AlTestData newElement = new AlTestData(numAnalytes);
                                newList.Add(newElement);
                                _AlTestData.Add(ANALYTE, newList);

                            }
                            else
                            {
                                AlTestData newElement = new AlTestData(numAnalytes);
                                _AlTestData[ANALYTE].Add(newElement);
                            }
                            
                            // Read before this method switches on any row LED, after DoTest
                            // switched all LEDs off. These high-gain values become DarkData.
                            gain = Controller.ControllerEO.ReadHighGains(ANALYTE);
                            for (Int32 row = 0; row < rows; row++)
                            {
                                for (Int32 col = 0; col < (Int32)columns; col++)
                                {
                                    Int32 numWell = row * columns + col;
                                    // The high-gain list is indexed by column, so all rows of a
                                    // column get the same dark value.
                                    _AlTestData[ANALYTE][run].DarkData[numWell]
                                        = (Int32)gain[col];
                                }

                            }
                            // Low-gain values read the same way become RefDarkData.
                            gain = Controller.ControllerEO.ReadLowGains(ANALYTE);
                            for (Int32 row = 0; row < rows; row++)
                            {
                                for (Int32 col = 0; col < (Int32)columns; col++)
                                {
                                    Int32 numWell = row * columns + col;
                                    _AlTestData[ANALYTE][run].RefDarkData[numWell]
                                        = (Int32)gain[col];
                                }

                            }
                        }
                        
                       

                  
                        // The 96-well plate is lit one row at a time. Each read returns one value
                        // per column, filling wells row*12+col.
                        for (Int32 i = 0; i < (Int32)(rows); i++)
                        {
                            // Row i of this analyte's LEDs is switched on. It is switched off
                            // again after both reads.
                            Controller.SetAcqLEDStatus(ANALYTE, i, true);
                            // Settling time after the LED turns on, before reading. It is repeated
                            // for every row, analyte and position, so this sleep dominates the run
                            // time.
                            Thread.Sleep(800);
                            
                            // Low-gain values go to dataRef and high-gain values to data. Each
                            // list is indexed by column.
                            dataLowGain = Controller.ControllerEO.ReadLowGains(ANALYTE);
                            for (Int32 col = 0; col < (Int32)(columns); col++)
                            {
                                // Example: row 2, column 5 gives well 2*12+5 = 29.
                                Int32 numWell = i * columns + col;
                                dataRef[numWell] = (Int32)dataLowGain[col];
                                    
                            }

                            dataHighGain = Controller.ControllerEO.ReadHighGains(ANALYTE);

                            for (Int32 col = 0; col < (Int32)(columns); col++)
                            {
                                Int32 numWell = i * columns + col;
                                    data[numWell] = (Int32)dataHighGain[col];
                             }

                            Controller.SetAcqLEDStatus(ANALYTE, i, false);

                            // Aborting here leaves the current position's arrays unstored. The
                            // report then sees fewer Data entries than _Positions, and DoReport
                            // would index past the end.
                            if (CheckAbort())
                            {
                                return;
                            }
                            // The progress count must follow the same tally used for _range in
                            // ResetTest.
                            _position++;
                            SetTestProgress("Capturing Data", _position, _range);
                        }

                        // Appended only after all 8 rows are read, one array per position.
                        _AlTestData[ANALYTE][run].Data.Add(data);
                        _AlTestData[ANALYTE][run].RefData.Add(dataRef);
                               
                    }

                // Checked once more after all analytes at this position, before the next move.
                if (CheckAbort())
                    {
                        return;
                    }
            }
    


        }


        /// <summary>
        /// Captures one run on a 24-well plate with 4 rows and 6 columns. Position handling matches
        /// Capture96Data, but the LEDs are lit per column.
        /// </summary>
        private void Capture24Data(int run)
        {
            List<Int64> gain;
            List<Int64> dataHighGain;
            List<Int64> dataLowGain;
            int numAnalytes = 24;
            int rows = 4;
            int columns = 6;
            
            for (int position = 0;
                position < _Positions.Count();
                 position++)
            {
                if (position == 0)
                {
                    Controller.ControllerMotor.ZMotorPosition = MotorPosition.CARTPOS;
                    Controller.ControllerMonitoring.GripperStatus = true;
                    _currentHeight = _originalMeasure;

                }


                //This command chunk should go AFTER the second position.
                if (position == 1)
                {
                    if ((bool)TestParameters[3].Value == false)
                    {
                        Controller.ControllerMonitoring.GripperStatus = false;
                        Controller.ControllerMonitoring.StripperStatus = true;
                        if ((bool)TestParameters[5].Value == true
                            && (bool)TestParameters[4].Value == false)
                        {
                            Controller.ControllerMotor.ZMotorPosition = MotorPosition.DONTMOVE;
                            Controller.ControllerMonitoring.StripperStatus = false;
                            _currentHeight = 0;

                        }
                        
                    }
                    else if ((bool)TestParameters[5].Value == true
                            && (bool)TestParameters[4].Value == false)
                    {
                        Controller.ControllerMotor.ZMotorPosition = MotorPosition.DONTMOVE;
                        _currentHeight = 0;
                    }
                }

                if (position >= 1)
                {
                    MoveToPosition(position);

                    if (position == 1 && (bool)TestParameters[5].Value == false)
                    {
                        Controller.ControllerMonitoring.StripperStatus = false;
                    }
                }


                foreach (string ANALYTE in Controller.ControllerEO.GetAvailableAnalytes())
                {

                    Int64[] data = new Int64[numAnalytes];
                    Int64[] dataRef = new Int64[numAnalytes];
                    if (position == 0)
                    {
                        if (!_AlTestData.Keys.Contains(ANALYTE))
                        {
                            List<AlTestData> newList = new List<AlTestData>();
                            AlTestData newElement = new AlTestData(numAnalytes);
                            newList.Add(newElement);
                            _AlTestData.Add(ANALYTE, newList);

                        }
                        else
                        {
                            AlTestData newElement = new AlTestData(numAnalytes);
                            _AlTestData[ANALYTE].Add(newElement);
                        }
                        
                        gain = Controller.ControllerEO.ReadHighGains(ANALYTE);
                        for (Int32 i = 0; i < rows; i++)
                        {
                            for (Int32 j = 0; j < (Int32)columns; j++)
                            {
                                Int32 numWell = i * columns + j;
                                // The 24-well dark values are indexed by row (gain[i]), while the
                                // 96-well path indexes by column. Each method follows its own
                                // plate's channel layout.
                                _AlTestData[ANALYTE][run].DarkData[numWell]
                                    = (Int32)gain[i];
                            }

                        }
                        gain = Controller.ControllerEO.ReadLowGains(ANALYTE);
                        for (Int32 i = 0; i < rows; i++)
                        {
                            for (Int32 j = 0; j < (Int32)columns; j++)
                            {
                                Int32 numWell = i * columns + j;
                                _AlTestData[ANALYTE][run].RefDarkData[numWell]
                                    = (Int32)gain[i];
                            }

                        }

                   }

                    // The 24-well plate is lit one column at a time, and each read returns one
                    // value per row. The well index j*6+i keeps the row-major layout used in the
                    // report.
                    for (Int32 i = 0; i < (Int32)(columns); i++)
                    {
                        // Here the LED index i is a column number, 0 to 5.
                        Controller.SetAcqLEDStatus(ANALYTE, i, true);
                        Thread.Sleep(800);
                        // On this path high gains are read before low gains, and each list is
                        // indexed by row j.
                        dataHighGain = Controller.ControllerEO.ReadHighGains(ANALYTE);
                        for (Int32 j = 0; j < (Int32)(rows); j++)
                        {
                            // Example: column 2, row 3 gives well 3*6+2 = 20.
                            Int32 numWell = j * columns + i;
                            data[numWell] = (Int32)dataHighGain[j];
                        }

                        dataLowGain = Controller.ControllerEO.ReadLowGains(ANALYTE);
                        for (Int32 j = 0; j < (Int32)(rows); j++)
                        {
                            Int32 numWell = j * columns + i;
                            dataRef[numWell] = (Int32)dataLowGain[j];
                        }
                        Controller.SetAcqLEDStatus(ANALYTE, i, false);

                        if (CheckAbort())
                        {
                            return;
                        }
                        _position++;
                        SetTestProgress("Capturing Data", _position, _range);
                    }

                    // Appended after all 6 columns are read, one array per position.
                    _AlTestData[ANALYTE][run].Data.Add(data);
                    _AlTestData[ANALYTE][run].RefData.Add(dataRef);
                }

                if (CheckAbort())
                {
                    return;
                }
            }


            

        }

        /// <summary>
        /// Captures one run on an 8-well layout. Each of the 8 wells has its own LED and is read as
        /// one high-gain value and one reference PIN diode value. Z positioning, gripper and homing
        /// follow the same steps as the other capture methods.
        /// </summary>
        private void Capture8Data(int run)
        {
            // retVal holds the high-gain or dark reading, and retVal2 the reference reading.
            Int64 retVal;
            Int64 retVal2;
            int numAnalytes = 8;
            int rows = 8;
            // With one column, the well index i*1+j reduces to the row i.
            int columns = 1;

            for (int position = 0;
                position < _Positions.Count();
                 position++)
            {

                if (position == 0)
                {
                    Controller.ControllerMotor.ZMotorPosition = MotorPosition.CARTPOS;
                    // The gripper is switched on at the cartridge height, as in the other capture
                    // methods.
                    Controller.ControllerMonitoring.GripperStatus = true;
                    _currentHeight = _originalMeasure;

                }


                // Unlike the 96 and 24 well paths, the stripper is never switched here. Only the
                // gripper is released.
                if (position == 1)
                {
                    
                    if ((bool)TestParameters[3].Value == false)
                    {
                        Controller.ControllerMonitoring.GripperStatus = false;
                        if ((bool)TestParameters[5].Value == true
                            && (bool)TestParameters[4].Value == false)
                        {
                            Controller.ControllerMotor.ZMotorPosition = MotorPosition.DONTMOVE;
                            _currentHeight = 0;

                        }                        
                    }
                    else if ((bool)TestParameters[5].Value == true
                            && (bool)TestParameters[4].Value == false)
                    {
                        Controller.ControllerMotor.ZMotorPosition = MotorPosition.DONTMOVE;
                        _currentHeight = 0;
                    }
                }

                if (position >= 1)
                {
                    MoveToPosition(position);
                }


                foreach (String ANALYTE in
                    Controller.ControllerEO.GetAvailableAnalytes())
                {

                    Int64[] data = new Int64[numAnalytes];
                    Int64[] dataRef = new Int64[numAnalytes];
                    if (position == 0)
                    {
                        // The 8-well layout reads single PIN diode values through the board mapped
                        // to channel 0 of the analyte, not per-channel gain lists.
                        Int32 board = Controller.ControllerEO.MapChannelOnBoard(ANALYTE, 0);
                        if (!_AlTestData.Keys.Contains(ANALYTE))
                        {
                            List<AlTestData> newList = new List<AlTestData>();
                            AlTestData newElement = new AlTestData(numAnalytes);
                            newList.Add(newElement);
                            _AlTestData.Add(ANALYTE, newList);

                        }
                        else
                        {
                            AlTestData newElement = new AlTestData(numAnalytes);
                            _AlTestData[ANALYTE].Add(newElement);
                        }
                        
                        // One high-gain PIN diode value is read for the board and copied into all
                        // 8 DarkData wells.
                        retVal = Controller.ControllerEO.GetHighGainPINDiodeData(BoardAddress.EO, board);
                        for (Int32 i = 0; i < rows; i++)
                        {
                            for (Int32 j = 0; j < (Int32)columns; j++)
                            {
                                Int32 numWell = i * columns + j;
                                _AlTestData[ANALYTE][run].DarkData[numWell]
                                    = (Int32)retVal;
                            }

                        }

                        // In the same way, one reference value fills all 8 RefDarkData wells.
                        retVal = Controller.ControllerEO.GetReferencePINDiodeData(BoardAddress.EO, board);
                        for (Int32 i = 0; i < rows; i++)
                        {
                            for (Int32 j = 0; j < (Int32)columns; j++)
                            {
                                Int32 numWell = i * columns + j;
                                _AlTestData[ANALYTE][run].RefDarkData[numWell]
                                    = (Int32)retVal;
                            }

                        }
                    }

                    for (Int32 i = 0; i < (Int32)(rows); i++)
                    {
                        // Each well has its own LED address from the analyte-to-board map. Only
                        // that LED is switched, then switched off again after the reads.
                        IXfePoint2D coord = Controller.ControllerEO.MapAnalyteOnBoard(ANALYTE, i, 0);
                        Controller.ControllerEO.SetLEDStatus(BoardAddress.EO,
                                                             coord.Row, coord.Column,
                                                             true);
                        Thread.Sleep(800);

                        // The board is looked up again for each well, with the same arguments as
                        // at position 0, channel 0.
                        Int32 board = Controller.ControllerEO.MapChannelOnBoard(ANALYTE, 0);

                        retVal = Controller.ControllerEO.GetHighGainPINDiodeData(BoardAddress.EO, board);
                        // Well i gets the high-gain value, and dataRef[i] gets the reference
                        // value.
                        data[i] = (Int32)retVal;
                        retVal2 = Controller.ControllerEO.GetReferencePINDiodeData(BoardAddress.EO, board);
                        dataRef[i] = (Int32)retVal2;
                        Controller.ControllerEO.SetLEDStatus(BoardAddress.EO,
                                                             coord.Row, coord.Column,
                                                             false);
                        if (CheckAbort())
                        {
                            return;
                        }
                        _position++;
                        SetTestProgress("Capturing Data", _position, _range);
                    }

                    // Appended once per position, as in the other capture methods.
                    _AlTestData[ANALYTE][run].Data.Add(data);
                    _AlTestData[ANALYTE][run].RefData.Add(dataRef);
                }

                if (CheckAbort())
                {
                    return;
                }
            }

        }
        

        #endregion

        #endregion




  }

}
