/*
 * Builds a QC test report for one INBDataQCTestResult as a Telerik RadDocument and saves it as a
 * PDF through a file dialog. The constructor picks the plate geometry from the instrument Guid,
 * copies headline values from the result into public properties and creates an empty document.
 * BuildReport then appends two sections to that document and returns it. Each Add* helper builds
 * one paragraph or table and appends it to the Section it is given, so the order of calls in
 * BuildReport is the order of content on the page. The summary builders share the _numOutliers
 * field, and every table cell is made through CreateCell, CreateO2Cell or CreateSpan.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Documents.Model;
using Telerik.Windows.Documents.Layout;
using Telerik.Windows.Documents.FormatProviders.OpenXml.Docx;
using Telerik.Windows.Documents.FormatProviders;
using Telerik.Windows.Documents.FormatProviders.Pdf;
using Microsoft.Win32;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Instruments;
using System.IO;
using System.Reflection;
using MIRONO.Client.Domain.Assay;





namespace FendaVan
{
    /// <summary>
    /// One instance serves one result. The geometry fields, the copied properties and the document
    /// are fixed at construction. BuildReport adds to the same document on every call, so a second
    /// call appends a second copy of both sections, and SaveToPdf exports whatever BuildReport has
    /// put there so far.
    /// </summary>
    public class PdfReportGenerator
    {
        /// <summary>
        /// The outcome printed in Result columns through ToString, so the member names appear in
        /// the report exactly as written here.
        /// </summary>
        public enum ResultType
        {
            Pass,
            Fail,
            Warning
        }

        /// <summary>
        /// SetValues fills these from the result during construction. They have public setters, so
        /// a caller can overwrite them after construction and before BuildReport, and the builders
        /// read the new values.
        /// </summary>
        public string Title { get; set; }
        public string AssayName { get; set; }
        public string User { get; set; }
        public string DateRun { get; set; }
        public string SerialNumber { get; set; }
        public string KitLotNumber { get; set; }
        /// <summary>
        /// TargetOCR is halved to give the per-well OCR threshold. With a target of 150, the
        /// summary prints "&gt; 75.00 pmol/min".
        /// </summary>
        public double TargetOCR { get; set; }
        public double TargetpHGain { get; set; }
        /// <summary>
        /// The overall pass or fail taken from result.TestSuccess. It appears as the QC Test
        /// Outcome row in AddHeaderInfo.
        /// </summary>
        public PdfReportGenerator.ResultType Result { get; set; }
        /// <summary>
        /// The plate OCR range read from the result's OCR metric. The summary table prints it with
        /// no decimals, and the description table prints it with default double formatting.
        /// </summary>
        public double MinOCR { get; set; }
        public double MaxOCR { get; set; }

        /// <summary>
        /// The offsets above and below pH 7.40 that appear in the pH level target text. For
        /// example, 0.2 and 0.3 give "7.40+0.2/-0.3 pH".
        /// </summary>
        public double pHRangePos { get; set; }
        public double pHRangeNeg { get; set; }

        /// <summary>
        /// Offsets read from the result's O2 level range, in the same way as the pH offsets above.
        /// </summary>
        public double O2RangeNeg { get; set; }
        public double O2RangePos { get; set; }


        /// <summary>
        /// Created empty in the constructor. BuildReport appends sections to it and SaveToPdf
        /// exports it.
        /// </summary>
        private RadDocument document;

        /// <summary>
        /// The plate geometry defaults to 96 wells in 12 columns by 8 rows and keeps these values
        /// when the instrument Guid matches none of the constructor's cases. WellCount bounds every
        /// per-well loop. In every case the constructor sets, ColumnCount times RowCount equals
        /// WellCount, so the well numbers in AddPlateMap line up with the per-well loops.
        /// </summary>
        private int WellCount = 96;
        private int ColumnCount = 12;
        private int RowCount = 8;
        /// <summary>
        /// Kept only to select the geometry in the constructor.
        /// </summary>
        private Guid _instrumentGuid = Guid.Empty;

        /// <summary>
        /// The source of every value in the report. It is assigned once in the constructor and read
        /// by all the builders.
        /// </summary>
        INBDataQCTestResult result = null;

        private const int WellTableColumnsWidth = 80;
        private const string SummaryTitle = "Summary of Results";
        /// <summary>
        /// WellsPass and WellsFail are used both as cell text and as markers. The summary builders
        /// set actual_text to one of them and then compare it with WellsFail to decide whether to
        /// replace it with per-well detail.
        /// </summary>
        private const string WellsPass = "Pass";
        private const string WellsFail = "Fail";

        /// <summary>
        /// Sets the geometry first, then stores the result, then calls SetValues. SetValues reads
        /// the result field, so it must come after the assignment.
        /// </summary>
        public PdfReportGenerator(INBDataQCTestResult _result, Guid instrumentGuid)
        {
           
           _instrumentGuid = instrumentGuid;

            // Each 24-well variant maps to 6 columns by 4 rows, each 96-well variant to 12 by 8,
            // and each 8-well variant to a single column of 8 rows.
            if (_instrumentGuid == InstrumentInfo.Xfe24Id)
            {
                WellCount = 24;
                ColumnCount = 6;
                RowCount = 4;
            }
            else if (_instrumentGuid == InstrumentInfo.Xfe24hId)
            {
                WellCount = 24;
                ColumnCount = 6;
                RowCount = 4;
            }
            else if (_instrumentGuid == InstrumentInfo.Xfe96Id)
            {
                WellCount = 96;
                ColumnCount = 12;
                RowCount = 8;
            }
            else if (_instrumentGuid == InstrumentInfo.Xfe96hId)
            {
                WellCount = 96;
                ColumnCount = 12;
                RowCount = 8;
            }
            else if (_instrumentGuid == InstrumentInfo.Xfe8Id)
            {
                WellCount = 8;
                ColumnCount = 1;
                RowCount = 8;
            }
            else if (_instrumentGuid == InstrumentInfo.Xfe8HId)
            {
                WellCount = 8;
                ColumnCount = 1;
                RowCount = 8;
            }
            else if (_instrumentGuid == InstrumentInfo.Xfe96PId)
            {
                WellCount = 96;
                ColumnCount = 12;
                RowCount = 8;
            }
            else if (_instrumentGuid == InstrumentInfo.RalriVikId)
            {
                WellCount = 96;
                ColumnCount = 12;
                RowCount = 8;
            }
            else if (_instrumentGuid == InstrumentInfo.Xfe24PId)
            {
                WellCount = 24;
                ColumnCount = 6;
                RowCount = 4;
            }
            else if (_instrumentGuid == InstrumentInfo.Xfe24PhId)
            {
                WellCount = 24;
                ColumnCount = 6;
                RowCount = 4;
            }
        
            // The result must be stored before SetValues runs, because every property SetValues
            // fills is read from it.
            result = _result;
            SetValues();
            // The document starts with no sections and stays empty until BuildReport runs.
            document = new RadDocument();
        }

        /// <summary>
        /// Copies headline values from the result. The OCR target and range come from the result's
        /// "OCR" metric, the level offsets from its "pH" and "O2" metrics, and the pass or fail
        /// from TestSuccess.
        /// </summary>
        private void SetValues()
        {
            Title = "Agilent QC Test Report";

            AssayName = result.ResultFileName;
            User = result.Operator;
            // ToShortDateString follows the current culture, so the printed date format depends on
            // the machine that builds the report.
            DateRun = result.TestDate.ToShortDateString();
            SerialNumber = result.InstrumentSerial;
            KitLotNumber = result.KitLotNumber;

            TargetOCR = result.TargetActivity("OCR");
            TargetpHGain = result.pHGainMinimum;
            MinOCR = result.RateRangeMin("OCR");
            MaxOCR = result.RateRangeMax("OCR");
            
            // Only Pass or Fail is ever assigned here, taken straight from TestSuccess.
            Result = result.TestSuccess ? PdfReportGenerator.ResultType.Pass : PdfReportGenerator.ResultType.Fail;
            
            pHRangePos = result.LevelRangePos("pH");
            pHRangeNeg = result.LevelRangeNeg("pH");

            O2RangeNeg = result.LevelRangeNeg("O2");
            O2RangePos = result.LevelRangePos("O2");

        }



        /// <summary>
        /// Builds the two report sections in reading order, appends both to the field document and
        /// returns that same instance. The first section holds the header, the plate info, the
        /// summaries, the calibration maps and the per-well table. The second holds the test
        /// descriptions.
        /// </summary>
        public RadDocument BuildReport()
        {
            Section section = new Section();

            // The full-size header, with the title line and the large logo, opens the report. The
            // later headers pass false to get the compact form.
            AddHeader(section);
            AddSpaceing(section, 2);
   

            // Header level 1 with indent 2 gives 14 pt bold text at a left indent of 50.
            AddTitle("QC Report for Assay: " + result.ResultFileName, 1, 2, section);
           
            // The lot, serial, mold ID and expiration date are all parsed by BarcodeDecoder from
            // the single QC plate barcode string in the result.
            string lot = BarcodeDecoder.GetPlateLot(result.QCPlateBarcode);
            string serial = BarcodeDecoder.GetPlateSerial(result.QCPlateBarcode);
            string moldid = BarcodeDecoder.GetPlateMoldID(result.QCPlateBarcode);
            string expirationDate = BarcodeDecoder.GetExpirationDate(result.QCPlateBarcode, false).ToShortDateString();
            // The Mold ID part is dropped when the decoder returns an empty mold ID, so the line
            // then shows only the serial, lot and expiration date.
            if (moldid.Length > 0)
            {
                AddTitle("QC Plate Info - Serial: " + serial + " Lot: " + lot + " Mold ID: " + moldid + " Expiration date : " + expirationDate, 1, 2, section);
            }
            else
            {
                AddTitle("QC Plate Info - Serial: " + serial + " Lot: " + lot + " Expiration date : " + expirationDate, 1, 2, section);
            }
         
            
            


            AddSpaceing(section, 1);

            // A shaded key-value table with the run date, instrument serial, kit lot, targets and
            // overall outcome.
            AddHeaderInfo(section);
            
           AddSpaceing(section, 1);

            // The plate-level metrics table, with a Result column for each row.
            AddSummaryTable(section);

            AddSpaceing(section, 3);
         
            // The compact header comes before the level summary.
            AddHeader(section, false);

            AddSpaceing(section, 1);

            // The per-well O2 and pH level summary. This call also leaves _numOutliers holding the
            // count of distinct wells that failed a level check.
            AddSummaryTableLevel(section);

            result.NumCombinedBadWellsLevel();

            AddSpaceing(section, 1);
            
            AddTitle("Calibration QC Test Results", 1, 2, section);
            
            // AddO2Title renders the 2 in "O2" as a subscript. The pH title that follows uses
            // plain AddTitle.
            AddO2Title("O2 Calibration Result Data", 2, 2, section);
            // Draws a Pass/Fail grid from result.WellCalibrationQuality for the key "O2", so the
            // grid follows the result's calibration data directly.
            AddPlateMap(section, null, "O2");

            // Header level 4 with indent 3 gives 8 pt normal text at indent 70 with double line
            // spacing.
            AddTitle("Note: Wells failing calibration are not tested.", 4, 3, section);

            AddTitle("pH Calibration Result Data", 2, 2, section);
            AddPlateMap(section, null, "pH");

            AddTitle("Note: Wells failing calibration are not tested.", 4, 3, section);






            // Appends a paragraph that holds a single line break.
            AddPageBreak(section);
            AddSpaceing(section, 1);

            AddTitle("Wells Results", 1, 2, section);

            // One row per well, with target and actual values for O2 level, pH level and OCR.
            AddWellTable(section);

            // The first section is complete here. Everything after this goes into a new section.
            document.Sections.Add(section);


            // Start new Section
            section = new Section();

            // The second section opens with its own compact header.
            AddHeader(section,  false);
            AddTitle("Test Descriptions", 1, 1, section);
            AddSpaceing(section, 1);
            // A table of fixed descriptions built from the same properties as the summaries.
            AddDescription(section);
            document.Sections.Add(section);


            // Returns the field document, so the caller and SaveToPdf work on the same object.
            return document;
        }



        /// <summary>
        /// Renders the plate-level summary: a bold gray header row with four columns, then one row
        /// for each item from GetSummaryList, with alternating shading. The returned number is the
        /// _numOutliers value left by GetSummaryList, which resets it to zero.
        /// </summary>
        private int AddSummaryTable(Section section)
        {
            Table table = new Table();
            // Fixed layout at 95 percent width, with a 50-unit indent that lines the table up with
            // the indent-2 titles.
            table.LayoutMode = TableLayoutMode.Fixed;
            table.TableIndent = 50;
           

            // This one border object is shared by the table frame and by all four edges of each
            // header cell, so the header cells are fully boxed.
            Border border = new Border(1, BorderStyle.Single, System.Windows.Media.Colors.Black);
            table.Borders = new TableBorders(border);
            table.CellPadding = new Padding(0, 9, 0, 0);
            table.PreferredWidth = new TableWidthUnit(TableWidthUnitType.Percent, 95);

            TableRow headerrow = new TableRow();
            table.Rows.Add(headerrow);


            // Each header cell is bold black 10 pt text on light gray, centered.
            TableCell cell = CreateCell("Metric", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, System.Windows.FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            headerrow.Cells.Add(cell);
            cell = CreateCell("Target Value", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, System.Windows.FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            headerrow.Cells.Add(cell);
            cell = CreateCell("Actual Value", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, System.Windows.FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            headerrow.Cells.Add(cell);
            cell = CreateCell("Result", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, System.Windows.FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            headerrow.Cells.Add(cell);

            // grey starts as false, so the first data row gets the light gray (236, 236, 236) fill
            // and each row after it alternates with white.
            bool grey = false;

            // GetSummaryList resets _numOutliers while building the rows.
            List<SummaryData> list = GetSummaryList();
            foreach (var item in list)
            {
                TableRow row = new TableRow();

                table.Rows.Add(row);
                

                System.Windows.Media.Color color = System.Windows.Media.Colors.White;
                if (!grey)
                {
                    color = System.Windows.Media.Color.FromRgb(236, 236, 236);
                }

                // Metric names that contain "O2" get a subscript 2 through CreateO2Cell. All other
                // names are plain text.
                if (item.Metric.Contains("O2"))
                {
                    cell = CreateO2Cell(item.Metric, System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                }
                else
                {
                    cell = CreateCell(item.Metric, System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                }
                row.Cells.Add(cell);
                cell = CreateCell(item.Target, System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                row.Cells.Add(cell);
                cell = CreateCell(item.Actual, System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                row.Cells.Add(cell);
                // The enum name, Pass or Fail, is printed as the Result text.
                cell = CreateCell(item.Result.ToString(), System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                row.Cells.Add(cell);



                // Flips the shading for the next row.
                grey = grey ? false : true;
            }


            section.Blocks.Add(table);
            return _numOutliers;
        }

        /// <summary>
        /// Renders the level summary with three columns, Metric, Target Value and Actual Value,
        /// filled from GetSummaryListLevel. Its layout, borders and shading match AddSummaryTable.
        /// </summary>
        private int AddSummaryTableLevel(Section section)
        {
            Table table = new Table();
            table.LayoutMode = TableLayoutMode.Fixed;
            table.TableIndent = 50;

            Border border = new Border(1, BorderStyle.Single, System.Windows.Media.Colors.Black);
            table.Borders = new TableBorders(border);
            table.CellPadding = new Padding(0, 9, 0, 0);
            table.PreferredWidth = new TableWidthUnit(TableWidthUnitType.Percent, 95);

            TableRow headerrow = new TableRow();
            table.Rows.Add(headerrow);


            TableCell cell = CreateCell("Metric", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, System.Windows.FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            headerrow.Cells.Add(cell);
            cell = CreateCell("Target Value", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, System.Windows.FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            headerrow.Cells.Add(cell);
            cell = CreateCell("Actual Value", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, System.Windows.FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            headerrow.Cells.Add(cell);

            bool grey = false;

            // GetSummaryListLevel resets _numOutliers and then counts failing wells into it while
            // building these rows.
            List<SummaryData> list = GetSummaryListLevel();
          
            foreach (var item in list)
            {
                TableRow row = new TableRow();

                table.Rows.Add(row);


                System.Windows.Media.Color color = System.Windows.Media.Colors.White;
                if (!grey)
                {
                    color = System.Windows.Media.Color.FromRgb(236, 236, 236);
                }

                // Both level metric names begin with "O2" or "pH". The O2 one gets the subscript
                // form, and CreateO2Cell expects "O2" at the start of the text.
                if (item.Metric.Contains("O2"))
                {
                    cell = CreateO2Cell(item.Metric, System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                }
                else
                {
                    cell = CreateCell(item.Metric, System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                }
                row.Cells.Add(cell);
                cell = CreateCell(item.Target, System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                row.Cells.Add(cell);
                cell = CreateCell(item.Actual, System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                row.Cells.Add(cell);
                


                grey = grey ? false : true;
            }


            section.Blocks.Add(table);
            // Returns the count of distinct wells that failed an O2 or pH level check, as left by
            // GetSummaryListLevel.
            return _numOutliers;
        }
        /// <summary>
        /// Shared by the two summary builders. Each resets it to zero on entry, and only
        /// GetSummaryListLevel increments it, once for each distinct well that fails an O2 or pH
        /// level check. Its value therefore reflects whichever of the two ran last.
        /// </summary>
        private int _numOutliers = 0;
        /// <summary>
        /// Builds the five plate-level rows in order: OCR average, OCR CV, pH gain, pH gain CV and
        /// the lowest per-well OCR. Each row starts as Fail and becomes Pass only when the result's
        /// matching success check returns true.
        /// </summary>
        private List<SummaryData> GetSummaryList()
        {
            _numOutliers = 0;
            List<SummaryData> list = new List<SummaryData>();

            ResultType result_type = ResultType.Fail;
            if (result.PlateRateSuccess("OCR"))
            {
                result_type = ResultType.Pass;
            }

            double actual = result.PlateRate("OCR");
            // The value is rounded to one decimal before formatting, so 123.456 becomes "123.5",
            // followed by the unit.
            string actual_text = String.Format("{0} ", Math.Round(actual, 1).ToString()) + " pmol/min";

            // The target shows the range with no decimals. MinOCR 99.6 and MaxOCR 200.2 print as
            // "(100-200) pmol/min".
            list.Add(new SummaryData("OCR Avg (plate)", "(" + MinOCR.ToString("F0") + "-" + MaxOCR.ToString("F0") + ") pmol/min", actual_text, result_type));


            result_type = ResultType.Fail;
            if (result.PlateCVSuccess("OCR"))
            {
                result_type = ResultType.Pass;
            }

            actual = result.PlateCV("OCR");
            actual_text = String.Format("{0}%", Math.Round(actual, 1).ToString());

            // The CV target is printed as an upper bound with one decimal, so a CVRange of 15
            // gives "<15.0%".
            list.Add(new SummaryData("OCR CV% (plate)", "<" + result.CVRange("OCR").ToString("F1") + "%", actual_text, result_type));

            result_type = ResultType.Fail;
            if (result.pHGainSuccess)
            {
                result_type = ResultType.Pass;
            }

            actual = result.pHGain;
            actual_text = String.Format("{0} cnts/min", Math.Round(actual, 1).ToString());

            // The pH gain target is a lower bound with two decimals, so a minimum of 13 gives
            // ">=13.00 cnts/min".
            list.Add(new SummaryData("pH gain calculated (plate)", ">=" + result.pHGainMinimum.ToString("F2") + " cnts/min", actual_text, result_type));

            result_type = ResultType.Fail;
            if (result.pHGainCVSuccess)
            {
                result_type = ResultType.Pass;
            }

            actual = result.pHGainCV;
            actual_text = String.Format("{0}%", Math.Round(actual, 1).ToString());

            list.Add(new SummaryData("pH gain CV% (plate)", "<" + result.pHGainCVRange.ToString("F1") + "%", actual_text, result_type));


            // lowrate starts at 10000 as a sentinel. If no well qualifies, it stays 10000 and
            // wellname stays empty, and the row prints "Min OCR = 10000.0 pmol/min at well()".
            double lowrate = 10000;
            string wellname = "";

            // Well labels use 12 columns unless the serial number decodes to Xfe8, in which case 6
            // is passed to AssayHelper.GetWellText. This choice does not depend on the ColumnCount
            // field.
            int columns = 12;
            if (InstrumentFromSerialNumber(result.InstrumentSerial) == InstrumentDescriptor.Xfe8)
            {
                columns = 6;
            }
            for(int i = 0; i < WellCount; i++)
            {
                // A well can hold the minimum only when its O2 calibration passed and it is not a
                // background well. pH calibration does not affect this.
                bool wellok = true;
                if (result.WellCalibrationQuality("O2", i) == false)
                {
                    wellok = false;
                }
                result.WellCalibrationQuality("pH", i);

                if (result.BackgroundWells.Contains(i))
                {
                    wellok = false;
                }


                // The strict less-than keeps the first well found when two wells share the lowest
                // rate.
                if (result.WellRate("OCR",i) < lowrate && wellok == true)
                {
                    lowrate = result.WellRate("OCR", i);
                    wellname = AssayHelper.GetWellText(columns, i);
                }

            }
            result_type = ResultType.Fail;
            actual_text = WellsFail;
            // The pass or fail comes from the result's plate-wide well-rate check, not from
            // comparing the minimum found above with the threshold.
            if (result.PlateWellRateSuccess("OCR"))
            {
                result_type = ResultType.Pass;
                actual_text = WellsPass;
            }

            // Both outcomes print the same minimum-rate text. The pass or fail shows only in the
            // Result column.
            if (actual_text == WellsFail)
            {
                actual_text = "Min OCR = " + lowrate.ToString("F1") + " pmol/min at well("+ wellname + ")";
            }
            else
            {
                actual_text = "Min OCR = " + lowrate.ToString("F1") + " pmol/min at well(" + wellname + ")";
            }
        
            // The threshold is half of TargetOCR with two decimals, so a target of 150 prints ">
            // 75.00 pmol/min".
            list.Add(new SummaryData("OCR (well)", "> " + (TargetOCR / 2.0).ToString("F2") + " pmol/min", actual_text, result_type));

            return list;
        }

        /// <summary>
        /// Builds two per-well level rows, O2 first and then pH. It scans every well and builds
        /// text listing the wells whose level check failed, looking only at wells whose calibration
        /// for that sensor passed. Each such well is counted once in _numOutliers, and the builder
        /// records whether each counted well passed its OCR rate check. These counts decide whether
        /// a failed plate-level check can still be reported as Pass.
        /// </summary>
        private List<SummaryData> GetSummaryListLevel()
        {
            _numOutliers = 0;
            List<SummaryData> list = new List<SummaryData>();

            ResultType result_type = ResultType.Fail;
            string actual_text = WellsFail;

            double lowrate = 10000;
            string wellnameO2 = "";
            string wellnamepH = "";

            List<int> badwells = new List<int>();
            List<bool> rateresults = new List<bool>();

            // These constants are added to the result's per-well levels to give the printed
            // values. The limits are each constant plus the result's upper range, so an O2 range
            // of 20 gives an O2Limit of 171.69. The limits are used only to spot a printed value
            // that lands on the limit.
            double correctionO2 = 151.69;
            double correctionpH = 7.4;

            double pHLimit = correctionpH + result.LevelRangePos("pH");
            double O2Limit = correctionO2 + result.LevelRange("O2");

            // The same 12-or-6 column choice for well labels as in GetSummaryList.
            int columns = 12;
            if (InstrumentFromSerialNumber(result.InstrumentSerial) == InstrumentDescriptor.Xfe8)
            {
                columns = 6;
            }

            for (int i = 0; i < WellCount; i++)
            {
                bool wellok = true;
                bool wellokpH = true;

                // wellokO2 and wellokpH decide, per sensor, whether a well can be listed. wellok
                // also excludes background wells, but it only gates the low-rate tracking. A
                // background well with good calibration can therefore still appear in the level
                // lists.
                bool wellokO2 = true;
                if (result.WellCalibrationQuality("O2", i) == false)
                {
                    wellok = false;
                    wellokO2 = false;
                }
                if (result.WellCalibrationQuality("pH",i) == false)
                {
                    wellokpH = false;
                }

                if (result.BackgroundWells.Contains(i))
                {
                    wellok = false;
                }


                if (result.WellRate("OCR",i) < lowrate && wellok == true)
                {
                    lowrate = result.WellRate("OCR", i);
                    AssayHelper.GetWellText(columns, i);
                }

                // A pH entry is added only when the well's pH level check fails and its pH
                // calibration passed.
                if (result.WellLevelSuccess("pH", i) == false && wellokpH == true)
                {
                    // Entries are joined with "; ", giving text such as "label: 7.63; label:
                    // 7.15", where each label comes from AssayHelper.GetWellText.
                    if (wellnamepH.Length > 0)
                    {
                        wellnamepH += "; ";
                    }
                    wellnamepH += AssayHelper.GetWellText(columns, i);
                    wellnamepH += ": ";
                    // The printed level is the corrected value truncated, not rounded, to two
                    // decimals. For example, 7.4 + 0.2378 = 7.6378, which becomes 763.78, then
                    // 763, then 7.63.
                    double well_level = correctionpH + result.WellLevel("pH", i);
                    well_level *= 100;
                    well_level = (double)decimal.Truncate((decimal)well_level);
                    well_level /= 100;
                    // If the truncated value lands exactly on pHLimit, 0.01 is added so a
                    // failing well does not print the same as the limit. Example: with pHLimit
                    // at 7.60, a truncated 7.60 prints as 7.61.
                    if (well_level == pHLimit)
                    {
                        well_level += 0.01;
                    }
                   
                    wellnamepH += well_level.ToString("F2");
                    // See if we should increment the bad well count
                    if (badwells.Contains(i) == false)
                    {
                        _numOutliers += 1;
                        badwells.Add(i);
                        rateresults.Add(result.WellRateSuccess("OCR", i));
                    }
                }

                // The O2 entry follows the same rules as pH, using the O2 level check and the O2
                // calibration.
                if (result.WellLevelSuccess("O2", i) == false && wellokO2 == true)
                {
                    if (wellnameO2.Length > 0)
                    {
                        wellnameO2 += "; ";
                    }
                    // Apply corretion to level for report.
                    // This is just used for report
                    double well_level = correctionO2 + result.WellLevel("O2",i);
                    // Same truncation as the pH branch. Example: 171.696 becomes 17169.6, then
                    // 17169, then 171.69. If that equals O2Limit exactly, 0.01 is added and it
                    // prints 171.70, so it does not read as the limit itself.
                    well_level *= 100;
                    well_level = (double)decimal.Truncate((decimal)well_level);
                    well_level /= 100;
                    if (well_level == O2Limit)
                    {
                        well_level += 0.01;
                    }

                    // The label and value are appended after the truncation here, but the text has
                    // the same "label: value" form as the pH list.
                    wellnameO2 += AssayHelper.GetWellText(columns, i);
                    wellnameO2 += ": ";
                    wellnameO2 += well_level.ToString("F2");

                   

                    // See if we should increment the bad well count
                    if (badwells.Contains(i) == false)
                    {
                        _numOutliers += 1;
                        badwells.Add(i);
                        rateresults.Add(result.WellRateSuccess("OCR", i));
                    }

                }

            }
            // The O2 row passes outright when the plate-level O2 check succeeds, and then prints
            // "Pass". Otherwise it still passes when at most two distinct wells failed either
            // level check and none of them failed its OCR rate check, but Actual then keeps the
            // list of failing O2 wells. For example, one well failing pH and another failing O2,
            // both with good OCR, give two outliers and a Pass row that still lists the O2 well.
            result_type = ResultType.Fail;
            actual_text = WellsFail;
            if (result.PlateWellLevelSuccess("O2"))
            {
                result_type = ResultType.Pass;
                actual_text = WellsPass;
            }
            else if (_numOutliers <= 2 && (!rateresults.Contains(false)))
            {
                result_type = ResultType.Pass;
            }
            // Any outcome other than a plain pass replaces the marker with the O2 list. If that
            // list is empty, CreateSpan later turns it into two spaces.
            if (actual_text == WellsFail)
            {
                actual_text = wellnameO2;
            }

            // The target shows the fixed center and the result's O2 range with one decimal, so a
            // range of 20 gives "151.69 +/- 20.0mmHg".
            list.Add(new SummaryData("O2 level (well)", "151.69 +/- "+ result.LevelRange("O2").ToString("F1") + "mmHg", actual_text, result_type));

            // Now the pH
            result_type = ResultType.Fail;
            // The pH row starts from Fail and the WellsFail marker, just as the O2 row did.
            actual_text = WellsFail;
            // The pH fallback below checks only the distinct-outlier count, and that count
            // includes wells counted for O2 failures. Unlike the O2 row, it does not look at the
            // OCR rate results.
            if (result.PlateWellLevelSuccess("pH"))
            {
                result_type = ResultType.Pass;
                actual_text = WellsPass;
            }
            else if (_numOutliers <= 2 )
            {
                result_type = ResultType.Pass;
            }
        


            // A pH row that is not a plain pass shows the list of failing pH wells, built the same
            // way as the O2 list.
            if (actual_text == WellsFail)
            {
                actual_text = wellnamepH;
            }
         
            // Uses the pH offsets copied in SetValues, giving text such as "7.40+0.2/-0.3 pH".
            list.Add(new SummaryData("pH level (well)", "7.40+" + pHRangePos.ToString("F1") + "/-" + pHRangeNeg.ToString("F1") + " pH", actual_text, result_type));
            
            return list;
        }
        /// <summary>
        /// Counts the wells among the first WellCount whose rate check for the given metric fails.
        /// It returns 0 when every well passes.
        /// </summary>
        private int GetFailedWellCount(string metric)
        {
            int count = 0;
            for (int i = 0; i < WellCount; i++)
            {
                if (result.WellRateSuccess(metric, i) == false)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Maps a serial number to an instrument family from its leading digits. It returns Unknown
        /// for strings shorter than four characters and for any prefix not listed.
        /// </summary>
        public InstrumentDescriptor InstrumentFromSerialNumber(String serialNumber)
        {
            if (serialNumber.Length < 4)
            {
                return InstrumentDescriptor.Unknown;
            }
            // Either the four-character zero-padded prefix or the two-digit prefix alone selects a
            // family, so "0046..." and "46..." both map to Xfe8.
            string prefix = serialNumber.Substring(0, 4);
            string shortPrefix = serialNumber.Substring(0, 2);
            if (prefix == "0046" || shortPrefix == "46")
            {
                return InstrumentDescriptor.Xfe8;
            }
            else if (prefix == "0045" || shortPrefix == "45")
            {
                return InstrumentDescriptor.Xfp;
            }
            else if (prefix == "0044" || shortPrefix == "44")
            {
                return InstrumentDescriptor.Flux;
            }
            else if (prefix == "0042" || shortPrefix == "42")
            {
                return InstrumentDescriptor.Xfe96;
            }
            else if (prefix == "0041" || shortPrefix == "41")
            {
                return InstrumentDescriptor.Flex;
            }
            else
            {
                return InstrumentDescriptor.Unknown;
            }
        }

        /// <summary>
        /// Renders the per-well table with nine columns: the well label, O2 target and actual, a
        /// spacer, pH target and actual, a spacer, and OCR target and actual. The table has two
        /// header rows followed by one data row per well.
        /// </summary>
        private void AddWellTable(Section section)
        {
            Table table = new Table();
            table.LayoutMode = TableLayoutMode.Fixed;
            table.TableIndent = 30;
            table.CellPadding = new Padding(0, 9, 0, 0);

            Border border = new Border(BorderStyle.Single, System.Windows.Media.Colors.Black);

            TableRow row = new TableRow();
            table.Rows.Add(row);
            // The blank cell above the Well column, white on white so it shows nothing.
            TableCell cell = CreateCell("  ", System.Windows.Media.Colors.White, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Center);
            row.Cells.Add(cell);

            // Each group heading spans two columns so that it sits over its Target and Actual
            // pair.
            cell = CreateO2Cell("O2 Level", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.ColumnSpan = 2;
            cell.Borders = new TableCellBorders(border, border, border, border);
            row.Cells.Add(cell);

            // The spacer cells are white on white and have no borders, so they leave gaps between
            // the groups.
            cell = CreateCell(" ", System.Windows.Media.Colors.White, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Center);
            row.Cells.Add(cell);

            cell = CreateCell("pH Level", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.ColumnSpan = 2;
            cell.Borders = new TableCellBorders(border, border, border, border);
            row.Cells.Add(cell);

            cell = CreateCell(" ", System.Windows.Media.Colors.White, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Center);
            row.Cells.Add(cell);

            cell = CreateCell("OCR", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.ColumnSpan = 2;
            cell.Borders = new TableCellBorders(border, border, border, border);
            row.Cells.Add(cell);











            

            // The second header row names the columns under each group heading.
            row = new TableRow();
            table.Rows.Add(row);
            cell = CreateCell("Well", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            row.Cells.Add(cell);
            cell = CreateCell("Target", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            // Target cells leave out their right border and Actual cells their left, so each
            // Target/Actual pair reads as one boxed group.
            cell.Borders = new TableCellBorders(border, border, null, border);
            row.Cells.Add(cell);
            cell = CreateCell("Actual", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(null, border, border, border);
            row.Cells.Add(cell);

            cell = CreateCell(" ", System.Windows.Media.Colors.White, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Center);
            row.Cells.Add(cell);

            cell = CreateCell("Target", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, null, border);
            row.Cells.Add(cell);
            cell = CreateCell("Actual", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(null, border, border, border);
            row.Cells.Add(cell);

            cell = CreateCell(" ", System.Windows.Media.Colors.White, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Center);
            row.Cells.Add(cell);


            cell = CreateCell("Target", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, null, border);
            row.Cells.Add(cell);
            cell = CreateCell("Actual", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(null, border, border, border);
            row.Cells.Add(cell);
            // Narrows the two spacer columns to 8, at indexes 3 and 6 when the nine columns are
            // counted from zero.
            table.SetGridColumnWidth(3, new TableWidthUnit(TableWidthUnitType.Fixed, 8));
            table.SetGridColumnWidth(6, new TableWidthUnit(TableWidthUnitType.Fixed, 8));

            
          


            bool grey = false;

            // The same corrections and limits as GetSummaryListLevel, so failing values print
            // identically in both tables.
            double correctionO2 = 151.69;
            double correctionpH = 7.4;

            double pHLimit = correctionpH + result.LevelRangePos("pH");
            double O2Limit = correctionO2 + result.LevelRange("O2");

            // The same 12-or-6 column choice for well labels as the summary builders.
            int columns = 12;
            if (InstrumentFromSerialNumber(result.InstrumentSerial) == InstrumentDescriptor.Xfe8)
            {
                columns = 6;
            }

            for (int i = 0; i < WellCount; i++)
            {
                // Apply corretion to level for report.
                // This is just used for report
                double level_O2 = result.WellLevel("O2",i) + correctionO2;

                // As with O2 above, the printed pH is the result's level plus 7.4.
                double level_pH = result.WellLevel("pH", i) + correctionpH;

                double rate_ocr = result.WellRate("OCR", i);

                // Level success only changes how a value is formatted. Failing levels are
                // truncated and moved off the limit, while passing levels are rounded by F2.
                bool wellokO2 = result.WellLevelSuccess("O2", i);
                bool wellokpH = result.WellLevelSuccess("pH", i);

                result.WellRateSuccess("OCR", i);

                bool backgroundWell = false;
                result.WellCalibrationQuality("O2", i);
                result.WellCalibrationQuality("pH", i);


                // A background well shows N/A in both OCR cells but still shows its O2 and pH
                // levels.
                if (result.BackgroundWells.Contains(i))
                {
                    backgroundWell = true;
                }

                // Only the final row gets a bottom border, which closes each column group. Earlier
                // rows carry only side borders, so each group reads as one box down the page.
                bool lastWell = i == WellCount - 1;

                row = new TableRow();
                table.Rows.Add(row);


                // Rows alternate between light gray and white, starting with gray, as in the
                // summary tables.
                System.Windows.Media.Color color = System.Windows.Media.Colors.White;
                if (!grey)
                {
                    color = System.Windows.Media.Color.FromRgb(236, 236, 236);
                }

                // The well label is built from the same column choice as the summary text, so both
                // tables name wells the same way.
                cell = CreateCell(AssayHelper.GetWellText(columns, i), System.Windows.Media.Colors.Black, color, FontWeights.Bold, 10, RadTextAlignment.Center);
                if (lastWell)
                {
                    cell.Borders = new TableCellBorders(border, null, border, border);
                }
                else
                {
                    cell.Borders = new TableCellBorders(border, null, border, null);
                }
               
                row.Cells.Add(cell);

                // The targets print as the correction constants with up to two decimals and
                // default formatting, so O2 shows "151.69" and pH shows "7.4".
                cell = CreateCell(Math.Round(correctionO2, 2).ToString(), System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                if (lastWell)
                {
                    cell.Borders = new TableCellBorders(null, null, null, border);
                }
                row.Cells.Add(cell);

                // Add all the O2 measurements
                if (!wellokO2)
                {
                    // Failing O2 values get the same truncation and limit adjustment as in
                    // GetSummaryListLevel, so both tables print the same number for the same well.
                    level_O2 *= 100;
                    level_O2 = (double)decimal.Truncate((decimal)level_O2);
                    level_O2 /= 100;
                    if (level_O2 == O2Limit)
                    {
                        level_O2 += 0.01;
                    }
                }
                // A passing value is rounded rather than truncated, so 151.696 prints as "151.70".
                cell = CreateCell(level_O2.ToString("F2"), System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                if (lastWell)
                {
                    cell.Borders = new TableCellBorders(null, null, border, border);
                }
                else
                {
                    cell.Borders = new TableCellBorders(null, null, border, null);
                }
               
                row.Cells.Add(cell);

                // The spacer cell between the O2 and pH groups.
                cell = CreateCell(" ", System.Windows.Media.Colors.White, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Center);
                row.Cells.Add(cell);

                cell = CreateCell(Math.Round(correctionpH, 2).ToString(), System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                if (lastWell)
                {
                    cell.Borders = new TableCellBorders(border, null, null, border);
                }
                else
                {
                    cell.Borders = new TableCellBorders(border, null, null, null);
                }
               
                row.Cells.Add(cell);

                // Failing pH values get the same truncation and limit adjustment as the pH list in
                // GetSummaryListLevel.
                if (!wellokpH)
                {
                    level_pH *= 100;
                    level_pH = (double)decimal.Truncate((decimal)level_pH);
                    level_pH /= 100;
                    if (level_pH == pHLimit)
                    {
                        level_pH += 0.01;
                    }
                }
                // The pH Actual cell has a right border, which closes the pH group on that side.
                cell = CreateCell(level_pH.ToString("F2"), System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                if (lastWell)
                {
                    cell.Borders = new TableCellBorders(null, null, border, border);
                }
                else
                {
                    cell.Borders = new TableCellBorders(null, null, border, null);
                }
             
                row.Cells.Add(cell);


                // The spacer cell between the pH and OCR groups.
                cell = CreateCell(" ", System.Windows.Media.Colors.White, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Center);
                row.Cells.Add(cell);

                if (backgroundWell)
                {
                    cell = CreateCell("N/A", System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                }
                else
                {
                    // TargetOCR is rounded to two decimals with default formatting, so 150 prints
                    // as "150", not "150.00".
                    cell = CreateCell(Math.Round(TargetOCR,2).ToString(), System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                }
                if (lastWell)
                {
                    cell.Borders = new TableCellBorders(border, null, null, border);
                }
                else
                {
                    cell.Borders = new TableCellBorders(border, null, null, null);
                }
               
                row.Cells.Add(cell);
                if (backgroundWell)
                {
                    cell = CreateCell("N/A", System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                }
                else
                {
                    // The well's OCR rate is rounded to two decimals, so 87.456 prints as "87.46".
                    cell = CreateCell(Math.Round(rate_ocr,2).ToString(), System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);
                }
                if (lastWell)
                {
                    cell.Borders = new TableCellBorders(null, null, border, border);
                }
                else
                {
                    cell.Borders = new TableCellBorders(null, null, border, null);
                }
               
                row.Cells.Add(cell);




                // Flips the shading for the next well.
                grey = grey ? false : true;
            }


            section.Blocks.Add(table);
        }

        /// <summary>
        /// Adds one paragraph containing one Arial span. Header levels 1 to 4 give 14, 12, 10 and 8
        /// pt, and any other level leaves the font size unset. Levels 2 and below are bold.
        /// </summary>
        private void AddTitle(string title, int header, int indent, Section section)
        {
            Paragraph paragraph = new Paragraph();

            Span span = new Span();
            var text = string.Format("{0}", title);
            span.FontFamily = new FontFamily("Arial");

            if (header == 1)
            {
                span.FontSize = 14;
            }
            else if (header == 2)
            {
                span.FontSize = 12;
            }
            else if (header == 3)
            {
                span.FontSize = 10;
            }
            else if (header == 4)
            {
                span.FontSize = 8;
            }

            if (header <= 2)
            {
                span.FontWeight = System.Windows.FontWeights.Bold;
            }

            else
            {
                span.FontWeight = System.Windows.FontWeights.Normal;
            }

            span.Text = text;

            // Indent 1 gives 30 and indent 2 gives 50. Every other value gives 70 with double line
            // spacing, which the note lines use.
            if (indent == 1)
            {
                paragraph.LeftIndent = 30;
            }
            else if (indent == 2)
            {
                paragraph.LeftIndent = 50;
            }
            else
            {
                paragraph.LeftIndent = 70;
                paragraph.LineSpacing = 2.0;
            }
            paragraph.Inlines.Add(span);
            section.Blocks.Add(paragraph);
        }
        /// <summary>
        /// Same sizing and indent rules as AddTitle, but the text is split into three spans so that
        /// the 2 after the O is subscript.
        /// </summary>
        private void AddO2Title(string title, int header, int indent, Section section)
        {
            Paragraph paragraph = new Paragraph();

            Span beforeSpan = new Span();
            Span subscriptSpan = new Span();
            Span afterSpan = new Span();
            var text = string.Format("{0}", title);
            // Every caller passes a title that starts with "O2". With pos 0, "O2 Calibration
            // Result Data" splits into "O", a subscript "2" and " Calibration Result Data".
            int pos = text.IndexOf("O2");
            string beforeSubscript = text.Substring(0, pos+1);
            string afterSubscript = text.Substring(pos +2, text.Length - 2 );

            beforeSpan.FontFamily = new FontFamily("Arial");
            subscriptSpan.FontFamily = new FontFamily("Arial");
            afterSpan.FontFamily = new FontFamily("Arial");
            // Only the middle span is lowered. All three spans share font, size and weight, so the
            // line reads as one title.
            subscriptSpan.BaselineAlignment = Telerik.Windows.Documents.Model.BaselineAlignment.Subscript;

            if (header == 1)
            {
                beforeSpan.FontSize = 14;
                subscriptSpan.FontSize = 14;
                afterSpan.FontSize = 14;
            }
            else if (header == 2)
            {
                beforeSpan.FontSize = 12;
                subscriptSpan.FontSize = 12;
                afterSpan.FontSize = 12;
            }
            else if (header == 3)
            {
                beforeSpan.FontSize = 10;
                subscriptSpan.FontSize = 10;
                afterSpan.FontSize = 10;
            }
            else if (header == 4)
            {
                beforeSpan.FontSize = 8;
                subscriptSpan.FontSize = 8;
                afterSpan.FontSize = 8;
            }

            if (header <= 2)
            {
                beforeSpan.FontWeight = System.Windows.FontWeights.Bold;
                subscriptSpan.FontWeight = System.Windows.FontWeights.Bold;
                afterSpan.FontWeight = System.Windows.FontWeights.Bold;
            }

            else
            {
                beforeSpan.FontWeight = System.Windows.FontWeights.Normal;
                subscriptSpan.FontWeight = System.Windows.FontWeights.Normal;
                afterSpan.FontWeight = System.Windows.FontWeights.Normal;
            }

            beforeSpan.Text = beforeSubscript;
            subscriptSpan.Text = "2";
            afterSpan.Text = afterSubscript;

            if (indent == 1)
            {
                paragraph.LeftIndent = 30;
            }
            else if (indent == 2)
            {
                paragraph.LeftIndent = 50;
            }
            else
            {
                paragraph.LeftIndent = 70;
                paragraph.LineSpacing = 2.0;
            }
            paragraph.Inlines.Add(beforeSpan);
            paragraph.Inlines.Add(subscriptSpan);
            paragraph.Inlines.Add(afterSpan);
            section.Blocks.Add(paragraph);
        }
        /// <summary>
        /// Adds a one-row, two-cell table at full width: the text on the left and the logo on the
        /// right.
        /// </summary>
        private void AddHeader(Section section, bool fullSize = true)
        {
            Table table = new Table();
            table.LayoutMode = TableLayoutMode.Fixed;
            table.CellPadding = new Padding(0, 0, 0, 0);

            table.PreferredWidth = new TableWidthUnit(TableWidthUnitType.Percent, 100);


            TableRow headerrow = new TableRow();
            table.Rows.Add(headerrow);
            TableCell cell = new TableCell();

            Paragraph textParagraph;

            // The full form has the company name, a line break and the analyzer report title, with
            // padding 20 and the large logo. The compact form has only the company name, with
            // padding 10 and the half-size logo.
            if (fullSize)
            {
                Span companySpan = CreateSpan("Agilent Technologies", System.Windows.Media.Color.FromRgb(0, 0, 0), FontWeights.Normal, 10);
                Span titleSpan = CreateSpan("Seahorse XF Analyzer QC Test Report", System.Windows.Media.Color.FromRgb(0, 0, 0), FontWeights.Normal, 10);
                textParagraph = new Paragraph();
                textParagraph.Inlines.Add(companySpan);
                textParagraph.Inlines.Add(new Span(FormattingSymbolLayoutBox.LINE_BREAK));
                textParagraph.Inlines.Add(titleSpan);
                cell.Blocks.Add(textParagraph);
                cell.Padding = new Padding(0, 20, 0, 0);
                headerrow.Cells.Add(cell);
            }
            else
            {
                Span companySpan = CreateSpan("Agilent Technologies", System.Windows.Media.Color.FromRgb(0, 0, 0), FontWeights.Normal, 10);
          
                textParagraph = new Paragraph();
                textParagraph.Inlines.Add(companySpan);
          
                cell.Blocks.Add(textParagraph);
                cell.Padding = new Padding(0, 10, 0, 0);
                headerrow.Cells.Add(cell);
            }

            cell = new TableCell();
            // GetLogo is passed the same flag, so the size of the logo follows the size of the
            // header.
            Paragraph logoParagraph = this.GetLogo(fullSize);

            cell.Blocks.Add(logoParagraph);
            headerrow.Cells.Add(cell);

            section.Blocks.Add(table);
        }
        /// <summary>
        /// Returns a paragraph holding the Z-prime equation image from the assembly's embedded
        /// resources. The flag chooses between two image files, and both are drawn at 90 by 40.
        /// </summary>
        private Paragraph GetZPrime(bool whitebackground = true)
        {
            Paragraph paragraph = new Paragraph();


            Assembly assembly = Assembly.GetExecutingAssembly();
            Stream stream = null;
             
            if (whitebackground)
            {
                stream = assembly.GetManifestResourceStream("Xfe.Services.Report.images.zprimeequation.jpg");
            }
            else
            {
                stream = assembly.GetManifestResourceStream("Xfe.Services.Report.images.zprimeequation2.jpg");
            }
            ImageInline image = new ImageInline(stream);
            image.Size = new System.Windows.Size(90, 40);
            paragraph.Inlines.Add(image);

            return paragraph;

        }
        /// <summary>
        /// Loads the logo from the assembly's embedded resources and sizes it: 300 by 60 for the
        /// full header and 150 by 30 for the compact one.
        /// </summary>
        private Paragraph GetLogo(bool fullSize)
        {

            Paragraph paragraph = new Paragraph();


            // Manifest resource names are the default namespace plus the folder path, joined with
            // dots. Renaming or moving the image file changes the name this string must match.
            Stream logo = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Xfe.Services.Report.images.Agilent_Long_Signature.png");
            ImageInline image = new ImageInline(logo);
            if (fullSize)
            {
                image.Size = new System.Windows.Size(300, 60);
            }
            else
            {
                image.Size = new System.Windows.Size(150, 30);
            }
            paragraph.Inlines.Add(image);

            return paragraph;
        }
        /// <summary>
        /// Adds a paragraph of four spaces followed by the given number of line breaks. A length of
        /// 0 leaves just the spaces.
        /// </summary>
        private void AddSpaceing(Section section, int length = 2)
        {
            Paragraph paragraph = new Paragraph();
            Span span = new Span("    ");
            paragraph.Inlines.Add(span);
            
            for (int j = 0; j < length; j++)
            {
                paragraph.Inlines.Add(new Span(FormattingSymbolLayoutBox.LINE_BREAK));
            }
            section.Blocks.Add(paragraph);
        }

        /// <summary>
        /// Adds a paragraph holding one line break span and nothing else.
        /// </summary>
        private void AddPageBreak(Section section)
        {
            Paragraph paragraph = new Paragraph();
            Span span = new Span(FormattingSymbolLayoutBox.LINE_BREAK);
            paragraph.Inlines.Add(span);
            section.Blocks.Add(paragraph);
        }
        /// <summary>
        /// Draws a horizontal rule as a full-width two-row table. The first cell has a 2-unit light
        /// gray bottom edge and white edges elsewhere. The second row is a small spacer of 4 pt
        /// spaces.
        /// </summary>
        private void AddLine(Section section)
        {
            Table table = new Table();
            table.LayoutMode = TableLayoutMode.AutoFit;
            table.PreferredWidth = new TableWidthUnit(TableWidthUnitType.Percent, 100);
            table.CellSpacing = 0;
            table.CellPadding = new Padding(0, 0, 0, 0);

            Border whiteBorder = new Border(1, BorderStyle.Single, System.Windows.Media.Colors.White);
            Border ruleBorder = new Border(2, BorderStyle.Single, System.Windows.Media.Colors.LightGray);

            TableRow row = new TableRow();
            table.Rows.Add(row);
            TableCell cell = new TableCell();

            cell.Borders = new TableCellBorders(whiteBorder, whiteBorder, whiteBorder, ruleBorder);

            Paragraph paragraph = new Paragraph();
            Span span = new Span("      ");
            span.FontSize = 4;
            paragraph.Inlines.Add(span);
            cell.Blocks.Add(paragraph);
            row.Cells.Add(cell);


            row = new TableRow();
            table.Rows.Add(row);
            cell = new TableCell();

            paragraph = new Paragraph();
            span = new Span("     ");
            span.FontSize = 4;
            paragraph.Inlines.Add(span);
            cell.Blocks.Add(paragraph);
            row.Cells.Add(cell);




            section.Blocks.Add(table);
        }
        /// <summary>
        /// Draws a plate map with column numbers across the top and row letters down the side. Each
        /// well cell reads Pass or Fail from result.WellCalibrationQuality for the given Key, such
        /// as "O2" or "pH".
        /// </summary>
        private void AddPlateMap(Section section, List<WellData> welllist, string Key)
        {
            Table table = new Table();
            table.TableIndent = 50;
            table.PreferredWidth = new TableWidthUnit(475);
            table.LayoutMode = TableLayoutMode.Fixed;
            table.CellPadding = new Padding(3, 9, 0, 0);

            TableRow headerrow = new TableRow();
            table.Rows.Add(headerrow);

            Border white = new Border(BorderStyle.Single, System.Windows.Media.Colors.White);
            Border black = new Border(BorderStyle.Single, System.Windows.Media.Colors.Black);
            Border gray = new Border(BorderStyle.Single, System.Windows.Media.Colors.LightGray);

            // The column headers have a black bottom edge and the row headers a black right edge.
            // The last column and last row add black right and bottom edges, so the wells sit
            // inside a black frame with light gray inner lines.
            TableCellBorders columnHeaderBorders = new TableCellBorders(white, white, white, black);
            TableCellBorders rowHeaderBorders = new TableCellBorders(white, white, black, white);
            TableCellBorders wellBorders = new TableCellBorders(null, null, gray, gray);
            TableCellBorders lastColumnBorders = new TableCellBorders(null, null, black, gray);
            TableCellBorders lastRowBorders = new TableCellBorders(null, null, gray, black);
            TableCellBorders cornerBorders = new TableCellBorders(null, null, black, black);

            TableCell cell = CreateCell(" ", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Color.FromRgb(255, 255, 255), FontWeights.Bold, 10, RadTextAlignment.Center);
            headerrow.Cells.Add(cell);

            // The column numbers start at 1 and run to ColumnCount, so a 24-well plate shows 1 to
            // 6.
            for (int i = 1; i <= ColumnCount; i++)
            {
                cell = CreateCell(i.ToString(), System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Color.FromRgb(255, 255, 255), FontWeights.Bold, 10, RadTextAlignment.Center);
                cell.Borders = columnHeaderBorders;
                cell.Padding = new Padding(10, 20, 0, 0);
                headerrow.Cells.Add(cell);
            }

            // Character code 65 is 'A', so the rows are labelled A, B, C and so on, up to
            // RowCount.
            int rowletter = 65;
            // Wells are numbered row by row from 0. Well 0 is A1, and on a 12-column plate well 12
            // is B1.
            int wellnumber = 0;
            for(int i = 1; i <= RowCount; i++)
            {
               string rowtext = ((char)rowletter).ToString();
                TableRow row = new TableRow();
                table.Rows.Add(row);

                cell = CreateCell(rowtext, System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Color.FromRgb(255, 255, 255), FontWeights.Bold, 10, RadTextAlignment.Center);
                cell.Borders = rowHeaderBorders;
                cell.Padding = new Padding(15, 10, 0, 0);
                row.Cells.Add(cell);

                for (int j = 1; j <= ColumnCount; j++)
                {
                    if (result.WellCalibrationQuality(Key, wellnumber))
                    {
                        cell = CreateCell(WellsPass, System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Color.FromRgb(255, 255, 255), FontWeights.Normal, 10, RadTextAlignment.Center);
                    }
                    else
                    {
                        cell = CreateCell(WellsFail, System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Color.FromRgb(255, 255, 255), FontWeights.Normal, 10, RadTextAlignment.Center);
                    }

                    // The corner cell is checked first, because it belongs to both the last row
                    // and the last column and needs both black edges.
                    if (j == ColumnCount && i == RowCount)
                    {
                        cell.Borders = cornerBorders;
                    }
                    else if (i == RowCount)
                    {
                        cell.Borders = lastRowBorders;
                    }
                    else if (j == ColumnCount)
                    {
                        cell.Borders = lastColumnBorders;
                    }
                    else
                    {
                         cell.Borders = wellBorders;
                    }
                    row.Cells.Add(cell);
                    wellnumber++;
                }
                rowletter++;
            }

            section.Blocks.Add(table);
        }


        /// <summary>
        /// Adds a sign-off table with bold headers for name, signature, role and date, followed by
        /// five blank rows with alternating shading for handwriting.
        /// </summary>
        private void AddSignoff(Section section)
        {
            Table table = new Table();
            table.LayoutMode = TableLayoutMode.AutoFit;
            table.TableIndent = 20;

            Border border = new Border(1, BorderStyle.Single, System.Windows.Media.Colors.Black);

            table.Borders = new TableBorders(border);
            table.CellPadding = new Padding(0, 9, 0, 0);
            table.PreferredWidth = new TableWidthUnit(TableWidthUnitType.Percent, 100);

            TableRow row = new TableRow();
            table.Rows.Add(row);
            TableCell cell = CreateCell("Printed Name", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            row.Cells.Add(cell);
            cell = CreateCell("Signature", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            row.Cells.Add(cell);
            cell = CreateCell("Role/Responsibility", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            row.Cells.Add(cell);
            cell = CreateCell("Date", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            row.Cells.Add(cell);

            bool grey = false;

           
            // Five rows of blank cells with spaces, shaded gray, white, gray, white, gray.
            for (int i = 0; i < 5; i++)
            {


                row = new TableRow();
                table.Rows.Add(row);


                System.Windows.Media.Color color = System.Windows.Media.Colors.White;
                if (!grey)
                {
                    color = System.Windows.Media.Color.FromRgb(236, 236, 236);
                }
                cell = CreateCell("       ", System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);

                row.Cells.Add(cell);
                cell = CreateCell("       ", System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);

                row.Cells.Add(cell);
                cell = CreateCell("       ", System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);

                row.Cells.Add(cell);
                cell = CreateCell("       ", System.Windows.Media.Colors.Black, color, FontWeights.Normal, 10, RadTextAlignment.Center);

                row.Cells.Add(cell);

                grey = grey ? false : true;
            }


            section.Blocks.Add(table);

        }

        /// <summary>
        /// Adds the Test Descriptions table: Metric, Target Value and Description, with one row per
        /// metric and alternating white and gray fills set row by row. The table has only an outer
        /// frame, and each metric and target cell has a right border to divide the columns.
        /// </summary>
        private void AddDescription(Section section)
        {
            Table table = new Table();
            table.TableIndent = 20;
            table.LayoutMode = TableLayoutMode.AutoFit;
            table.CellPadding = new Padding(5, 9, 5, 0);
            table.CellSpacing = 0;
            table.PreferredWidth = new TableWidthUnit(TableWidthUnitType.Percent, 90);
            

            Border border = new Border(BorderStyle.Single, System.Windows.Media.Colors.Black);
            TableBorders borders = new TableBorders(border, border, border, border, null, null);
            table.Borders = borders;

            TableRow row = new TableRow();
            table.Rows.Add(row);
            TableCell cell = CreateCell("Metric", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(border, border, border, border);
            row.Cells.Add(cell);
            cell = CreateCell("Target Value", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Left);
            cell.Borders = new TableCellBorders(border, border, border, border);
            row.Cells.Add(cell);
            cell = CreateCell("Description", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray, FontWeights.Bold, 10, RadTextAlignment.Center);
            cell.Borders = new TableCellBorders(border, border, border, border);
            row.Cells.Add(cell);


            // Uses default double formatting, so a MinOCR of 99.6 prints as "99.6". The summary
            // table prints the same value with no decimals.
            string OCRval = "Valid range (" + MinOCR.ToString() + "-" + MaxOCR.ToString() +" ) pmol/min";
            // This text goes in the OCR CV row's target cell and prints TargetOCR with default
            // formatting.
            string OCRres = "(20 % of Std Kit) " + TargetOCR.ToString() + " pmol/min (from QC info entered)";

            row = new TableRow();
            table.Rows.Add(row);
            cell = CreateCell("OCR Average (plate)", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell(OCRval, System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Left);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell("Average OCR for each well at measurement 4", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Center);
            row.Cells.Add(cell);

            row = new TableRow();
            table.Rows.Add(row);
            cell = CreateCell("OCR C.V.% (plate)", System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell(OCRres, System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Normal, 10, RadTextAlignment.Left);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell("OCR CV at measurement 4", System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Normal, 10, RadTextAlignment.Center);
            row.Cells.Add(cell);

            row = new TableRow();
            table.Rows.Add(row);
            cell = CreateCell("pH gain calculated (plate)", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell(">= 13.00 cnts/min", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Left);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell("Averaged pH gain calculated for all wells at measurement 4", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Center);
            row.Cells.Add(cell);

            row = new TableRow();
            table.Rows.Add(row);
            cell = CreateCell("pH gain C.V.% (plate)", System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell("< 10.0%", System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Normal, 10, RadTextAlignment.Left);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell("pH gain CV at measurement 4", System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Normal, 10, RadTextAlignment.Center);
            row.Cells.Add(cell);

            row = new TableRow();
            table.Rows.Add(row);
            // The O2 metric and description cells use CreateO2Cell, and both texts start with
            // "O2", as that method expects.
            cell = CreateO2Cell("O2 level (well)", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell("151.69 ± 20mmHg", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Left);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateO2Cell("O2 level data, in mmHg, for each well as compared to the calibrated value", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Center);
            row.Cells.Add(cell);

            row = new TableRow();
            table.Rows.Add(row);
            cell = CreateCell("OCR (well)", System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            // Half of TargetOCR rounded to two decimals with default formatting, so 150 gives ">
            // 75".
            cell = CreateCell("> " + Math.Round(TargetOCR / 2.0,2).ToString()  + " pmol/min", System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Normal, 10, RadTextAlignment.Left);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell("OCR at measurement 4 compared to 50% of Target OCR", System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Normal, 10, RadTextAlignment.Center);
            row.Cells.Add(cell);

            row = new TableRow();
            table.Rows.Add(row);
            cell = CreateCell("pH level (well)", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            // The same pH target text as the pH row in the level summary.
            cell = CreateCell("7.40+" + pHRangePos.ToString("F1") + "/-" + pHRangeNeg.ToString("F1") + " pH", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Left);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell("pH level data for each well as compared to the calibrated value", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Center);
            row.Cells.Add(cell);

            section.Blocks.Add(table);
        }

        /// <summary>
        /// Adds a half-width key-value table with a pale blue background. The label cells are bold
        /// and right-aligned with a right border, and the value cells are left-aligned. The rows
        /// alternate between white and gray fills.
        /// </summary>
        private void AddHeaderInfo(Section section)
        {
            Table table = new Table();
            table.TableIndent = 50;
            table.LayoutMode = TableLayoutMode.Fixed;
            table.CellPadding = new Padding(10, 10, 10, 0);
            table.CellSpacing = 0;
            table.ColumnBandSize = 40;
            table.PreferredWidth = new TableWidthUnit(TableWidthUnitType.Percent, 50);
            // The table background shows only where the cells have no fill of their own.
            table.Background = System.Windows.Media.Color.FromRgb(233, 235, 245);

            Border border = new Border(BorderStyle.Single, System.Windows.Media.Colors.Black);
            TableBorders borders = new TableBorders(border, border, border, border, null, null);
            table.Borders = borders;

            TableRow row = new TableRow();
            table.Rows.Add(row);
            TableCell cell = CreateCell("Date Run:", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Color.FromRgb(255, 255, 255), FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell(DateRun, System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Color.FromRgb(255, 255, 255), FontWeights.Normal, 10, RadTextAlignment.Left);
            row.Cells.Add(cell);

            row = new TableRow();
            table.Rows.Add(row);
            // The label text for the serial row depends on the instrument family decoded from the
            // serial number.
            InstrumentDescriptor instrument = InstrumentFromSerialNumber(result.InstrumentSerial);
            if (instrument == InstrumentDescriptor.Xfp)
            {
                cell = CreateCell("XF Pro Serial Number", System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Bold, 10, RadTextAlignment.Right);
            }
            else if (instrument == InstrumentDescriptor.Xfe8)
            {
                cell = CreateCell("XF Flex Serial Number", System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Bold, 10, RadTextAlignment.Right);
            }
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell(SerialNumber, System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Normal, 10, RadTextAlignment.Left);
            row.Cells.Add(cell);

            row = new TableRow();
            table.Rows.Add(row);
            cell = CreateCell("QC Kit Lot Number", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell(KitLotNumber, System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Left);
            row.Cells.Add(cell);

            row = new TableRow();
            table.Rows.Add(row);
            cell = CreateCell("Target OCR:", System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell(Math.Round(TargetOCR, 2).ToString() + " pmol/min", System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Normal, 10, RadTextAlignment.Left);
            row.Cells.Add(cell);

            row = new TableRow();
            table.Rows.Add(row);
            cell = CreateCell("Target pH gain:", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            cell = CreateCell("> " + Math.Round(TargetpHGain, 2).ToString() + " cnts/min", System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White, FontWeights.Normal, 10, RadTextAlignment.Left);
            row.Cells.Add(cell);

            row = new TableRow();
            table.Rows.Add(row);
            cell = CreateCell("QC Test Outcome:", System.Windows.Media.Color.FromRgb(0, 0, 0), System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Bold, 10, RadTextAlignment.Right);
            cell.Borders = new TableCellBorders(null, null, border, null);
            row.Cells.Add(cell);
            // Prints Pass or Fail, as taken from TestSuccess in SetValues.
            cell = CreateCell(Result.ToString(), System.Windows.Media.Colors.Black, System.Windows.Media.Color.FromRgb(236, 236, 236), FontWeights.Normal, 10, RadTextAlignment.Left);
            row.Cells.Add(cell);

            section.Blocks.Add(table);
        }
        /// <summary>
        /// Asks the user for a file with a save dialog and exports the document passed in as PDF.
        /// It returns true only after the export finishes. Cancelling the dialog returns false and
        /// writes nothing.
        /// </summary>
        public bool SaveDocumentToPdf(RadDocument document)
        {
            SaveFileDialog saveDialog = new SaveFileDialog() { DefaultExt = ".pdf", Filter = "Adobe PDF Document (*.pdf)|*.pdf" };
            bool retval = false;
            // ShowDialog returns a nullable bool, and only an explicit true, meaning the user
            // chose OK, goes on to export.
            if (saveDialog.ShowDialog() == true)
            {
                // Switches to paged layout, then measures and arranges the document, so that page
                // layout exists before the PDF provider reads it.
                document.LayoutMode = DocumentLayoutMode.Paged;
                document.Measure(RadDocument.MAX_DOCUMENT_SIZE);
                document.Arrange(new RectangleF(PointF.Empty, document.DesiredSize));
                PdfFormatProvider provider = new PdfFormatProvider();

                // The stream is disposed when the using block ends, even if the export throws. An
                // exception passes on to the caller without setting retval.
                using (System.IO.Stream output = saveDialog.OpenFile())
                {
                    provider.Export(document, output);
                    retval = true;
                }
            }
            return retval;
        }


        /// <summary>
        /// The same save flow as SaveDocumentToPdf, but it exports the field document and suggests
        /// the result file name in the dialog. BuildReport must have run first for the PDF to have
        /// content.
        /// </summary>
        public bool SaveToPdf()
        {
            SaveFileDialog saveDialog = new SaveFileDialog() { DefaultExt = ".pdf", Filter = "Adobe PDF Document (*.pdf)|*.pdf" };

            bool retval = false;
            // The suggested name comes from ResultFileName, and the dialog's DefaultExt supplies
            // ".pdf".
            saveDialog.FileName = result.ResultFileName;
            if (saveDialog.ShowDialog() == true)
            {
                
                document.LayoutMode = DocumentLayoutMode.Paged;
                document.Measure(RadDocument.MAX_DOCUMENT_SIZE);
                document.Arrange(new RectangleF(PointF.Empty, document.DesiredSize));

                PdfFormatProvider provider = new PdfFormatProvider();
                using (System.IO.Stream output = saveDialog.OpenFile())
                {
                   
                    provider.Export(document, output);
                    retval = true;
                }
            }
            return retval;
        }

        /// <summary>
        /// Wraps a single span in a paragraph inside a new cell, applying the alignment to the
        /// paragraph and the background to the cell. Borders are left for the caller to set.
        /// </summary>
        private TableCell CreateCell(string text, System.Windows.Media.Color forecolor, System.Windows.Media.Color background, FontWeight weight, double size = 10, RadTextAlignment alignment = RadTextAlignment.Center)
        {
            TableCell cell = new TableCell();
            Paragraph paragraph = new Paragraph();
            Span span = CreateSpan(text, forecolor, weight, size);
            paragraph.Inlines.Add(span);
            paragraph.TextAlignment = alignment;
            cell.Blocks.Add(paragraph);
            cell.Background = background;
            return cell;
        }

        /// <summary>
        /// Like CreateCell, but the cell text is split around "O2" so the 2 is subscript. Every
        /// caller passes text that starts with "O2". For example, "O2 Level" becomes "O", a
        /// subscript "2" and " Level".
        /// </summary>
        private TableCell CreateO2Cell(string text, System.Windows.Media.Color forecolor, System.Windows.Media.Color background, FontWeight weight, double size = 10, RadTextAlignment alignment = RadTextAlignment.Center)
        {

            int pos = text.IndexOf("O2");
            string beforeSubscript = text.Substring(0, pos + 1);
            string afterSubscript = text.Substring(pos + 2, text.Length - 2);

            TableCell cell = new TableCell();
            Paragraph paragraph = new Paragraph();
            Span beforeSpan = CreateSpan(beforeSubscript, forecolor, weight, size);
            Span subscriptSpan = CreateSpan("2", forecolor, weight, size);
            Span afterSpan = CreateSpan(afterSubscript, forecolor, weight, size);
            subscriptSpan.BaselineAlignment = Telerik.Windows.Documents.Model.BaselineAlignment.Subscript;
            paragraph.Inlines.Add(beforeSpan);
            paragraph.Inlines.Add(subscriptSpan);
            paragraph.Inlines.Add(afterSpan);
            paragraph.TextAlignment = alignment;
            cell.Blocks.Add(paragraph);
            cell.Background = background;
            return cell;
        }

        /// <summary>
        /// Builds a span with the given color, weight and size. Every table cell's text goes
        /// through this method.
        /// </summary>
        private Span CreateSpan(string text, System.Windows.Media.Color forecolor, FontWeight weight, double size = 10)
        {
            Span span = new Span();
            span.ForeColor = forecolor;
            // Null or empty text becomes two spaces, so the span always has text. This covers, for
            // example, an empty list of failing wells.
            if (string.IsNullOrEmpty(text))
            {
                text = "  ";
            }
            span.Text = text;
            span.FontWeight = weight;
            span.FontSize = size;
            return span;
        }

        /// <summary>
        /// Loads the white-background Z-prime image at 90 by 40, the same image the other overload
        /// uses when its flag is true.
        /// </summary>
        private Paragraph GetZPrime()
        {
            Paragraph paragraph = new Paragraph();
            Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Xfe.Services.Report.images.zprimeequation.jpg");
            ImageInline image = new ImageInline(stream);
            image.Size = new System.Windows.Size(90, 40);
            paragraph.Inlines.Add(image);

            return paragraph;

        }
    }
}
