using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure;
using MIRONO.Client.Domain.Assay.Data;
using DocumentFormat.OpenXml.Office2010.Excel;
using TableStyle = DocumentFormat.OpenXml.Spreadsheet.TableStyle;
using System.CodeDom;

namespace Xfe.Services.Export.Exporters
{
    public partial class ExcelExporter : BaseExporter
    {
        /// <summary>
        /// Writes the selected rates to the main xlsx sheet. Header is presented, and the data is auto-padded based on the number of columns on the assay microplate.
        /// </summary>
        /// <param name="Type">Int 0 = Rate, 1 = Normalized Rate, 2 = Baselined Rate, 3 = Normalized, Baselined Rate.</param>
        protected void WriteRatePlates(int Type = 0)
        {
            // If there is no rate data at all, hide the plate sheet of the selected rate report.
            if (!Service.WehaveOCRratedata && !Service.WehaveECARratedata && !Service.WehavePPRratedata && !Service.WehavePERratedata)
            {
                //no plates to show (we hide it)
                switch (Type)
                {
                    // The sheet names must match the sheet names in the workbook template exactly,
                    // or HideSheet will not find the sheet.
                    case 0:
                        this.Xlsxwrapper.HideSheet("Rate (Plates)", true);
                        break;
                    case 1:
                        this.Xlsxwrapper.HideSheet("Normalized Rate (Plates)", true);
                        break;
                    case 2:
                        this.Xlsxwrapper.HideSheet("Baselined Rate (Plates)", true);
                        break;
                    case 3:
                        this.Xlsxwrapper.HideSheet("Norm - Baselined Rate (Plates)", true);
                        break;
                }
                // Returning early also skips the group tables, so a hidden sheet gets no partial
                // content.
                return;
            }

            // Get the layouts for the plate types, which are stored in defined names of the workbook template.
            // Plates describe the table layout on a sheet, where they orient to determine the number of columns and rows.
            DefinedNameVal xlsxsheetkey;
            // Type 0 and any value outside 1 to 3 fall to the default, which is the plain rate
            // plate layout.
            switch (Type)
            {
                default:
                    xlsxsheetkey = Xlsxwrapper.GetDefinedNameByKey("FIRST_RATE_PLATE_LZ");
                    break;
                case 1:
                    xlsxsheetkey = Xlsxwrapper.GetDefinedNameByKey("FIRST_RATE_PLATE_N");
                    break;
                // Only the baselined types write the baseline description, into the cell that the
                // template's BASELINE_INFO defined name points to.
                case 2:
                    {
                        xlsxsheetkey = Xlsxwrapper.GetDefinedNameByKey("FIRST_RATE_PLATE_BL");
                        DefinedNameVal blinfo = Xlsxwrapper.GetDefinedNameByKey("BASELINE_INFO_PL_BL");
                        // StartRow is stored as text in the defined name, so it is parsed before
                        // use. A row that is not numeric throws here.
                        Xlsxwrapper.SetValue(blinfo.SheetName, blinfo.StartColumn, UInt32.Parse(blinfo.StartRow), BuildBaselineInfoString(), null);
                        break;
                    }
                case 3:
                    {
                        xlsxsheetkey = Xlsxwrapper.GetDefinedNameByKey("FIRST_RATE_PLATE_NBL");
                        DefinedNameVal netblinfo = Xlsxwrapper.GetDefinedNameByKey("BASELINE_INFO_PL_NBL");
                        Xlsxwrapper.SetValue(netblinfo.SheetName, netblinfo.StartColumn, UInt32.Parse(netblinfo.StartRow), BuildBaselineInfoString(), null);
                        break;
                    }
            }

            // This contains the sheet name, e.g. 'Rate (Plates)'
            string sheetname = xlsxsheetkey.SheetName;

            // Entry starting point, header at this+1.
            uint entrypoint = 4;

            // Get the background wells
            List<int> bgwells = MIRONO.Client.Domain.Assay.AssayHelper.GetBackgroundWells(Service.Assay, null);

            // Without well data, the plate grids are skipped. Entrypoint then stays at 4, and any
            // group tables start there.
            if (Service.WellData != null)
            {
                // Number of columns on the assay plate plus 2.
                int colsize = Service.Assay.Plate.ColumnCount + 2;

                // Rows are bucketed by measurement period. Each bucket is later indexed by plate
                // well index, so it must hold one entry per well, in well index order.
                IEnumerable<IGrouping<int, XfeExportService.WellData>> tracerate = from mrate in Service.WellData group mrate by mrate.MeasurementPeriod into ratebuckets select ratebuckets;

                // Types 2 and 3 are percentages of baseline, so they share the "%" titles. Type 1
                // uses per-normalization-unit titles.
                if (Type == 2 || Type == 3)
                {
                    // Add OCR column title.
                    this.Xlsxwrapper.SetValue(sheetname, "A", 2u, "OCR (%)", this.StyleMap["BOLD_STYLE"]);
                    // Add ECAR column title.
                    this.Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1 + colsize), 2u, "ECAR (%):", this.StyleMap["BOLD_STYLE"]);

                    if (Service.WehavePPRratedata)
                    {
                        // Add PPR column title.
                        this.Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1 + colsize * 2), 2u, "PPR (%)", this.StyleMap["BOLD_STYLE"]);
                    }
                    else if (Service.WehavePERratedata)
                    {
                        // Add PER column title.
                        this.Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1 + colsize * 2), 2u, "PER (%)", this.StyleMap["BOLD_STYLE"]);
                    }
                }
                else if (Type == 0)
                {
                    // Add OCR column title.
                    this.Xlsxwrapper.SetValue(sheetname, "A", 2u, "OCR (pmol/min)", this.StyleMap["BOLD_STYLE"]);
                    // Add ECAR column title.
                    this.Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1 + colsize), 2u, "ECAR (mpH/min)", this.StyleMap["BOLD_STYLE"]);

                    // PPR takes precedence over PER for the third title. Only one of them is ever
                    // written to that column.
                    if (Service.WehavePPRratedata)
                    {
                        // Add PPR column title.
                        this.Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1 + colsize * 2), 2u, "PPR (pmol/min)", this.StyleMap["BOLD_STYLE"]);
                    }
                    else if (Service.WehavePERratedata)
                    {
                        // Add PER column title.
                        this.Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1 + colsize * 2), 2u, "PER (pmol/min)", this.StyleMap["BOLD_STYLE"]);
                    }
                }
                else if (Type == 1)
                {
                    // Add OCR column title with unit if exists.
                    if (Service.NormalizationUnit.Length == 0)
                    {
                        // With an empty normalization unit, the generic "Norm. Unit" text stands
                        // in for the unit name.
                        this.Xlsxwrapper.SetValue(sheetname, "A", 2u, "OCR (pmol/min/Norm. Unit)", this.StyleMap["BOLD_STYLE"]);
                        // Add ECAR column title with unit if exists.
                        this.Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1 + colsize), 2u, "ECAR (mpH/min/Norm. Unit)", this.StyleMap["BOLD_STYLE"]);

                        if (Service.WehavePPRratedata)
                        {
                            // Add PPR column title with unit if exists.
                            this.Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1 + colsize * 2), 2u, "PPR (pmol/min/Norm. Unit)", this.StyleMap["BOLD_STYLE"]);
                        }
                        else if (Service.WehavePERratedata)
                        {
                            // Add PER column title with unit if exists.
                            this.Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1 + colsize * 2), 2u, "PER (pmol/min/Norm. Unit)", this.StyleMap["BOLD_STYLE"]);
                        }
                    }
                    else
                    {
                        // The unit text is inserted verbatim into the title.
                        this.Xlsxwrapper.SetValue(sheetname, "A", 2u, "OCR (pmol/min/" + Service.NormalizationUnit + ")", this.StyleMap["BOLD_STYLE"]);
                        // Add ECAR column title with unit if exists.
                        this.Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1 + colsize), 2u, "ECAR (mpH/min/" + Service.NormalizationUnit + ")", this.StyleMap["BOLD_STYLE"]);

                        if (Service.WehavePPRratedata)
                        {
                            // Add PPR column title with unit if exists.
                            this.Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1 + colsize * 2), 2u, "PPR (pmol/min/" + Service.NormalizationUnit + ")", this.StyleMap["BOLD_STYLE"]);
                        }
                        else if (Service.WehavePERratedata)
                        {
                            // Add PER column title with unit if exists.
                            this.Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1 + colsize * 2), 2u, "PER (pmol/min/" + Service.NormalizationUnit + ")", this.StyleMap["BOLD_STYLE"]);
                        }

                    }
                }

                // Index is reset for each well inside the loops. It is declared here only so that
                // it outlives a single iteration.
                int index = 0;

                // Each bucket becomes one plate-shaped block: a measurement title row, a header
                // row, then one sheet row per plate row.
                foreach (IList<XfeExportService.WellData> buckets in tracerate)
                {

                    // The three side-by-side tables are OCR, ECAR and PER, each colsize columns
                    // apart. For example, with 12 plate columns, colsize is 14, so their titles go
                    // in columns 2, 16 and 30.
                    for (int col = 0; col < 3; col++)
                    {
                        // The third table is only drawn when PER data exists. With PPR data alone,
                        // the PPR title sits over an unfilled area.
                        if (col == 2 && !Service.WehavePERratedata)
                        {
                            break;
                        }

                        Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(2 + colsize * col), entrypoint, String.Format("Measurement {0}", buckets[0].MeasurementPeriod), this.StyleMap["BOLD_STYLE"]);

                        // BaselineRates is compared with MeasurementPeriod minus 1, so it is taken
                        // to hold zero-based positions while periods start at 1. The BASELINE
                        // marker is only written for type 2.
                        if (Service.BaselineRates != null && Service.BaselineRates.Contains(buckets[0].MeasurementPeriod - 1) && Type == 2)
                        {
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(2 + colsize * col), entrypoint + 1, "BASELINE", this.StyleMap["BOLD_STYLE"]);
                        }

                        DrawWellplateHeadersAt(sheetname, OpenXMLUtil.ColumnNumberToLabel(2 + colsize * col), entrypoint + 1);
                    }
                    // This skips the measurement title row and the header row, so the well values
                    // start on the row below the headers.
                    entrypoint = entrypoint + 2;

                    ///
                    /// For each column of the assay plate, and for each row, set a value in the OCR, ECAR and PER tables that are preconfigured (formatted) for these purposes.
                    ///
                    for (int column = 0; column < Service.Assay.Plate.ColumnCount; column++)
                    {
                        for (uint row = 0; row < Service.Assay.Plate.RowCount; row++)
                        {
                            // The well index is row-major. For example, with 12 columns, row 1 and
                            // column 3 give index 15. Both the buckets and the plate well list are
                            // indexed this way.
                            index = Service.Assay.Plate.ColumnCount * (int)row + column;

                            // Indicates whether the well in the location on the assay plate has an O2 error flagged.
                            bool o2haserror = false;

                            // Indicates whether the well in the location on the assay plate has an 
                            //  ECAR / pH sensor error.
                            bool phhaserror = false;

                            // Indicates whether data normalization is to be done, and the normalization values in the location on the assay plate are zero AND the well in the location on the assay plate is NOT designated as a background well. The term background is somewhat of a misnomer as, in this context, it indicates a well that is destined for use in a normalization calculation and IS NOT a true background well (the name was chosen for historical reasons).
                            bool backgroundfornormalization = false;

                            if (Type == 1 || Type == 3)
                            {
                                // A zero normalization value can only be divided by in a
                                // non-background well, so such wells show N/A. Background wells
                                // keep their value.
                                if (Service.NormalizationValues != null && Service.NormalizationValues.Count > 0 && Service.NormalizationValues[index] == 0d && !bgwells.Contains(index))
                                {
                                    backgroundfornormalization = true;
                                }
                            }

                            // Obviously there is a default case for wells that are presumed legit, that being a subset of the following case, plus the selected case.
                            DocumentFormat.OpenXml.UInt32Value o2areaofinterest = this.StyleMap["BLUE_FILL_STYLE2"];
                            DocumentFormat.OpenXml.UInt32Value phareaofinterest = this.StyleMap["ORANGE_FILL_STYLE2"];
                            DocumentFormat.OpenXml.UInt32Value peareaofinterest = this.StyleMap["TAN_FILL_STYLE2"];

                            // If the plate well at {index} has no parent group, set the foregrounds to 'unassigned', and the backgrounds to unassigned, as well.
                            if (Service.Assay.Plate.Wells[index].ParentGroup == null)
                            {
                                o2areaofinterest = this.StyleMap["UNASSIGNED_WELL_DATA"];
                                phareaofinterest = this.StyleMap["UNASSIGNED_WELL_DATA"];
                                peareaofinterest = this.StyleMap["UNASSIGNED_WELL_DATA"];
                            }
                            // else if the well identified by {index} has been excluded, set the styles to 'unselected'
                            else if (Service.WellsToExclude != null && Service.WellsToExclude.Contains(index))
                            {
                                // The well ID has been included in the unselected well data entities list.
                                o2areaofinterest = this.StyleMap["UNSELECTED_WELL_DATA"];
                                phareaofinterest = this.StyleMap["UNSELECTED_WELL_DATA"];
                                peareaofinterest = this.StyleMap["UNSELECTED_WELL_DATA"];
                            }
                            // Otherwise 
                            else
                            {
                                // Calibration status is indexed by row and then column, unlike the
                                // row-major well index. An O2 failure only affects the OCR cell.
                                if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[(int)row][column] == CalibrationQuality.Unsaturated)
                                {
                                    o2areaofinterest = this.StyleMap["UNSELECTED_WELL_DATA"];
                                    o2haserror = true;
                                }
                                // A pH failure affects both the ECAR cell and the PER cell,
                                // because both come from the pH sensor.
                                if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[(int)row][column] == CalibrationQuality.Unsaturated)
                                {
                                    phareaofinterest = this.StyleMap["UNSELECTED_WELL_DATA"];
                                    peareaofinterest = this.StyleMap["UNSELECTED_WELL_DATA"];
                                    phhaserror = true;
                                }
                            }
                            // N/A replaces the OCR value, but the cell keeps its style, so
                            // unassigned or excluded wells stay recognizable.
                            if (o2haserror || backgroundfornormalization)
                            {
                                // The first data column is 3, so plate column 0 lands in column C,
                                // one column past the row header drawn by DrawWellplateHeadersAt.
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(3 + column), row + entrypoint, "N/A", o2areaofinterest);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(3 + column), row + entrypoint, buckets[index].OCR, o2areaofinterest);
                            }

                            if (phhaserror || backgroundfornormalization)
                            {
                                // The ECAR offset is colsize. For example, with 12 columns, plate
                                // column 0 lands in column 17.
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(colsize + 3 + column), row + entrypoint, "N/A", phareaofinterest);
                                // On a pH error or a zero normalization value, the PER cell gets
                                // N/A, and only when PER data exists.
                                if (Service.WehavePERratedata)
                                {
                                    Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel((2 * colsize) + 3 + column), row + entrypoint, "N/A", peareaofinterest);
                                }
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(colsize + 3 + column), row + entrypoint, buckets[index].ECAR, phareaofinterest);

                                // Without PER data, the PER table area is left empty for valid
                                // wells.
                                if (Service.WehavePERratedata)
                                {
                                    Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel((2 * colsize) + 3 + column), row + entrypoint, buckets[index].Per, peareaofinterest);
                                }
                            }

                        }
                    }

                    // Entry point equals entry point plus 2 + number of rows (e.g., 4 or 8).
                    entrypoint = entrypoint + 2 + (uint)Service.Assay.Plate.RowCount;
                }
            }

            // Add to the worksheet the group rate data (OCR, ECAR and PER).
            if (Service.GroupData != null)
            {
                // Group data is bucketed by measurement period, like the well data. Each bucket
                // holds one entry per group, and they are written in that order.
                IEnumerable<IGrouping<int, XfeExportService.WellData>> wellratemeasurements = from mrate in Service.GroupData group mrate by mrate.MeasurementPeriod into ratebuckets select ratebuckets;

                // Row distance between the group tables: number of groups plus 4.
                uint groupDistance = (uint)(Service.Assay.Groups.Count<WellGroup>() + 4);
                int mcol;
                uint mod;
                bool firstpass = true;

                if (Type == 2)
                {
                    // Mod counts the tables laid out so far. The order is OCR, OCR error, ECAR,
                    // ECAR error, then PPR or PER and its error. The error tables are only present
                    // when an error type is set. The value writes further down must keep this same
                    // order, and the measurement, time and group name rows go to the mod tables.
                    mod = 1;
                    // Set the metadata label for the OCR group data.
                    Xlsxwrapper.SetValue(sheetname, "A", entrypoint, "OCR Group Data (%)", StyleMap["BOLD_STYLE"]);

                    if (Service.ErrorType != MIRONO.Client.Domain.ErrorType.None)
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "OCR Group Error (%)", StyleMap["BOLD_STYLE"]);
                        // Column B next to each error label names the error type that was used.
                        Xlsxwrapper.SetValue(sheetname, "B", entrypoint + mod * groupDistance, Service.ErrorType.ToString(), StyleMap["BOLD_STYLE"]);
                        mod++;
                    }

                    // Set the metadata label for the ECAR group data.
                    Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "ECAR Group Data (%)", StyleMap["BOLD_STYLE"]);
                    mod++;

                    if (Service.ErrorType != MIRONO.Client.Domain.ErrorType.None)
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "ECAR Group Error (%)", StyleMap["BOLD_STYLE"]);
                        Xlsxwrapper.SetValue(sheetname, "B", entrypoint + mod * groupDistance, Service.ErrorType.ToString(), StyleMap["BOLD_STYLE"]);
                        mod++;
                    }

                    if (Service.WehavePPRratedata)
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "PPR Group Data (%)", StyleMap["BOLD_STYLE"]);
                        mod++;
                        if (Service.ErrorType != MIRONO.Client.Domain.ErrorType.None)
                        {
                            Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "PPR Group Error (%)", StyleMap["BOLD_STYLE"]);
                            Xlsxwrapper.SetValue(sheetname, "B", entrypoint + mod * groupDistance, Service.ErrorType.ToString(), StyleMap["BOLD_STYLE"]);
                            mod++;
                        }
                    }
                    else if (Service.WehavePERratedata)
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "PER Group Data (%)", StyleMap["BOLD_STYLE"]);
                        mod++;
                        if (Service.ErrorType != MIRONO.Client.Domain.ErrorType.None)
                        {
                            Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "PER Group Error (%)", StyleMap["BOLD_STYLE"]);
                            Xlsxwrapper.SetValue(sheetname, "B", entrypoint + mod * groupDistance, Service.ErrorType.ToString(), StyleMap["BOLD_STYLE"]);
                            mod++;
                        }
                    }

                }
                else
                {
                    mod = 1;
                    // Set the metadata label for the OCR group data.
                    Xlsxwrapper.SetValue(sheetname, "A", entrypoint, "OCR Group Data (pmol/min):", StyleMap["BOLD_STYLE"]);

                    if (Service.ErrorType != MIRONO.Client.Domain.ErrorType.None)
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "OCR Group Error (pmol/min)", StyleMap["BOLD_STYLE"]);
                        Xlsxwrapper.SetValue(sheetname, "B", entrypoint + mod * groupDistance, Service.ErrorType.ToString(), StyleMap["BOLD_STYLE"]);
                        mod++;
                    }

                    // Set the metadata label for the ECAR group data.
                    Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "ECAR Group Data (pmol/min)", StyleMap["BOLD_STYLE"]);
                    mod++;

                    if (Service.ErrorType != MIRONO.Client.Domain.ErrorType.None)
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "ECAR Group Error (pmol/min)", StyleMap["BOLD_STYLE"]);
                        Xlsxwrapper.SetValue(sheetname, "B", entrypoint + mod * groupDistance, Service.ErrorType.ToString(), StyleMap["BOLD_STYLE"]);
                        mod++;
                    }

                    if (Service.WehavePPRratedata)
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "PPR Group Data (pmol/min)", StyleMap["BOLD_STYLE"]);
                        mod++;
                        if (Service.ErrorType != MIRONO.Client.Domain.ErrorType.None)
                        {
                            Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "PPR Group Error (pmol/min)", StyleMap["BOLD_STYLE"]);
                            Xlsxwrapper.SetValue(sheetname, "B", entrypoint + mod * groupDistance, Service.ErrorType.ToString(), StyleMap["BOLD_STYLE"]);
                            mod++;
                        }
                    }
                    else if (Service.WehavePERratedata)
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "PER Group Data (pmol/min)", StyleMap["BOLD_STYLE"]);
                        mod++;
                        if (Service.ErrorType != MIRONO.Client.Domain.ErrorType.None)
                        {
                            Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mod * groupDistance, "PER Group Error (pmol/min)", StyleMap["BOLD_STYLE"]);
                            Xlsxwrapper.SetValue(sheetname, "B", entrypoint + mod * groupDistance, Service.ErrorType.ToString(), StyleMap["BOLD_STYLE"]);
                            mod++;
                        }
                    }
                }

                // The three increments step through the label row, the time row and the first
                // group row. The measurement loop relies on this when it writes at entrypoint - 2
                // and entrypoint - 1.
                entrypoint++;

                // Set the metadata label for the measurement 1...n.
                for (uint mdlabel = 0; mdlabel < mod; mdlabel++)
                {
                    // OCR, ECAR and optionally PER.
                    if (mdlabel >= 4 && !Service.WehavePERratedata) break;

                    Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mdlabel * groupDistance, "Measurement:", StyleMap["BOLD_STYLE"]);
                }
                entrypoint++;

                // Set the metadata label for the timestamps of the measurement 1...n.
                for (uint mdlabel = 0; mdlabel < mod; mdlabel++)
                {
                    // OCR, ECAR and optionally PER.
                    if (mdlabel >= 4 && !Service.WehavePERratedata) break;

                    Xlsxwrapper.SetValue(sheetname, "A", entrypoint + mdlabel * groupDistance, "Time (min):", this.StyleMap["BOLD_STYLE"]);
                }
                entrypoint++;

                // Column 2 (B) holds the first measurement. Column A holds the labels and group
                // names.
                mcol = 2;
                firstpass = true;


                foreach (IList<XfeExportService.WellData> buckets in wellratemeasurements)
                {
                    for (uint cgrt = 0; cgrt < mod; cgrt++)
                    {
                        if (cgrt >= 4 && !Service.WehavePERratedata) break;

                        // Label the grouping header ("Measurement 2")
                        Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(mcol), entrypoint - 2 + cgrt * groupDistance, String.Format("Measurement {0}", buckets[0].MeasurementPeriod), this.StyleMap["BOLD_STYLE"]);

                        // Label the grouping time in minutes.
                        Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(mcol), entrypoint - 1 + cgrt * groupDistance, buckets[0].X, this.StyleMap["GRID_DOUBLE_FORMAT"]);
                    }


                    // Offset is the group's row within each table. It advances once for each group
                    // in the bucket.
                    uint offset = 0;

                    DocumentFormat.OpenXml.UInt32Value ocrStyle = this.StyleMap["BLUE_FILL_STYLE2"];
                    DocumentFormat.OpenXml.UInt32Value ecarStyle = this.StyleMap["ORANGE_FILL_STYLE2"];
                    DocumentFormat.OpenXml.UInt32Value perStyle = this.StyleMap["TAN_FILL_STYLE2"];

                    foreach (XfeExportService.WellData xfdw in buckets)
                    {
                        // Group rows are the same for every measurement, so the names in column A
                        // are written only while filling the first measurement.
                        if (firstpass)
                        {
                            for (uint cgrt = 0; cgrt < mod; cgrt++)
                            {
                                if (cgrt >= 4 && !Service.WehavePERratedata) break;

                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1), entrypoint + offset + cgrt * groupDistance, xfdw.GroupName, this.StyleMap["RIGHT_JUSTIFY_GRID_STYLE"]);
                            }
                        }

                        // Windex walks the tables in the same order that mod used for the labels.
                        // A value is written one groupDistance further down for each table present.
                        uint windex = 1;

                        Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(mcol), entrypoint + offset, xfdw.OCR, ocrStyle);
                        if (Service.ErrorType != MIRONO.Client.Domain.ErrorType.None)
                        {
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(mcol), entrypoint + offset + windex * groupDistance, xfdw.O2Error, ocrStyle);
                            windex++;
                        }
                        Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(mcol), entrypoint + offset + windex * groupDistance, xfdw.ECAR, ecarStyle);
                        windex++;

                        if (Service.ErrorType != MIRONO.Client.Domain.ErrorType.None)
                        {
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(mcol), entrypoint + offset + windex * groupDistance, xfdw.PhError, ecarStyle);
                            windex++;
                        }

                        if (Service.WehavePERratedata)
                        {
                            // This value gets the same tan style that perStyle holds.
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(mcol), entrypoint + offset + windex * groupDistance, xfdw.Per, this.StyleMap["TAN_FILL_STYLE2"]);
                            windex++;

                            if (Service.ErrorType != MIRONO.Client.Domain.ErrorType.None)
                            {
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(mcol), entrypoint + offset + windex * groupDistance, xfdw.PerError, perStyle);
                                windex++;
                            }
                        }

                        offset++;
                    }

                    // Each measurement takes the next column to the right.
                    mcol++;
                    firstpass = false;
                }
            }
        }

        /// <summary>
        /// Gets the display name of a well, e.g. 'A01'.
        /// </summary>
        private string GetWellText(int wellId)
        {
            // An index past the end, or a missing assay or plate, returns an empty name instead of
            // throwing.
            if (Service.Assay == null || Service.Assay.Plate == null || Service.Assay.Plate.Wells.Count <= wellId)
            {
                return "";
            }

            MIRONO.Client.Domain.Assay.Well well = Service.Assay.Plate.Wells[wellId];
            // Column numbers are shown 1-based and padded to two digits. For example, row 1 and
            // column 4 give "B05", and column index 9 gives "A10" with no padding.
            string padding = well.ColumnIndex + 1 < 10 ? "0" : string.Empty;
            // 65 is the character code of 'A', so row index 0 maps to A, 1 to B, and so on.
            return string.Format("{0}{1}{2}", Convert.ToChar(65 + well.RowIndex), padding, well.ColumnIndex + 1);
        }
    }
}
