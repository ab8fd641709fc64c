/*
 * Fills the rate, assay-configuration and group sheets of a templated Excel workbook through the
 * Xlsxwrapper helper, reading assay, well and rate data from Service. Most cells are found by
 * defined names in the template, and styles are looked up by key in StyleMap, so both properties
 * must be set before any writer runs. WriteRateColumns lays out one block per rate kind, with
 * groups side by side and one column per well. WriteAssayConfiguration and WriteGroupInfo fill
 * parameter cells and a group table. The DrawWellplateHeadersAt overloads label plate grids, and
 * BuildBaselineInfoString builds the baseline text shown on the baselined rate sheets.
 */
#region USING_DIRECTIVES

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using DefinedNames = DocumentFormat.OpenXml.Spreadsheet.DefinedNames;
using Font = DocumentFormat.OpenXml.Spreadsheet.Font;
using Fonts = DocumentFormat.OpenXml.Spreadsheet.Fonts;

using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

#endregion

namespace Xfe.Services.Export.Exporters
{
    public partial class ExcelExporter : BaseExporter
    {
        /// <summary>
        /// Type selects the target sheet: 0 Rate, 1 Normalized Rate, 2 Baselined Rate and 3 Norm -
        /// Baselined Rate, matching the sheets hidden below.
        /// </summary>
        protected void WriteRateColumns(int Type=0)
        {
            // When none of the four rate flags is set, the sheet for this Type is hidden and
            // nothing is written. A Type outside 0–3 returns without hiding anything.
            if (!Service.WehaveOCRratedata
                && !Service.WehaveECARratedata
                && !Service.WehavePPRratedata
                && !Service.WehavePERratedata)
            {
                switch (Type)
                {
                    case 0: Xlsxwrapper.HideSheet("Rate (Columns)", true);
                        return;
                    case 1: Xlsxwrapper.HideSheet("Normalized Rate (Columns)", true);
                        return;
                    case 2: Xlsxwrapper.HideSheet("Baselined Rate (Columns)", true);
                        return;
                    case 3: Xlsxwrapper.HideSheet("Norm - Baselined Rate (Columns)", true);
                        return;
                    default: return;
                }
            }

            DefinedNameVal rowstart;
            // Only the sheet name of the chosen defined name is used later. Any Type other than
            // 1–3 falls back to the Type 0 name. Types 2 and 3 also write the baseline description
            // here, even when no well data follows.
            switch (Type)
            {
                case 0:
                default:
                    rowstart = Xlsxwrapper.GetDefinedNameByKey("FIRST_RATE_COLUMNS_LZ");
                    break;
                case 1:
                    rowstart = Xlsxwrapper.GetDefinedNameByKey("FIRST_RATE_COLUMN_N");
                    break;
                case 2:
                    rowstart = Xlsxwrapper.GetDefinedNameByKey("FIRST_RATE_COLUMN_BL");
                    //adding normalization and baselining information
                    DefinedNameVal baselineInfo = Xlsxwrapper.GetDefinedNameByKey("BASELINE_INFO_COL_BL");
                    // The info cell is placed at the defined name's own column and row, whereas
                    // the rate data below uses fixed positions.
                    Xlsxwrapper.SetValue(baselineInfo.SheetName, baselineInfo.StartColumn, uint.Parse(baselineInfo.StartRow), BuildBaselineInfoString());
                    break;
                case 3:
                    rowstart = Xlsxwrapper.GetDefinedNameByKey("FIRST_RATE_COLUMN_NBL");
                    //adding normalization and baselining information
                    DefinedNameVal normBaselineInfo = Xlsxwrapper.GetDefinedNameByKey("BASELINE_INFO_COL_NBL");
                    Xlsxwrapper.SetValue(normBaselineInfo.SheetName, normBaselineInfo.StartColumn, uint.Parse(normBaselineInfo.StartRow), BuildBaselineInfoString());
                    break;
            }
            string sheetname = rowstart.SheetName;
            List<int> notInPlate = new List<int>();
            List<string> GroupNames = new List<string>();
            List<List<Well>> GroupWells = new List<List<Well>>();
            List<List<bool>> GroupedWellMask = new List<List<bool>>();
            int maxwellcount = 0;
            notInPlate.Clear();
            // Groups are visited in OrderGroup order. Only groups with at least one well are
            // appended, and GroupWells, GroupedWellMask and GroupNames are appended together, so
            // index i names the same group in all three lists.
            foreach (WellGroup g in AssayHelper.OrderGroup(Service.Assay.Groups))
            {
                List<Well> wells = AssayHelper.GetWellsForGroup(Service.Assay, g.Ordinal);
                int wellcount = wells.Count;

                if (wellcount > 0)
                {
                    GroupWells.Add(wells);
                    List<bool> wellmask = new List<bool>();
                    foreach (Well w in wells)
                    {
                        // Well indexes are row-major: with 12 plate columns, row 1 column 3 gives
                        // 1*12+3 = 15. Wells in WellsToExclude get false in the mask; their values
                        // are still written later, only with the unselected style.
                        int wellindex = w.RowIndex * Service.Assay.Plate.ColumnCount + w.ColumnIndex;
                        if (Service.WellsToExclude != null && Service.WellsToExclude.Contains(wellindex))
                        {
                            wellmask.Add(false);
                        }
                        else
                        {
                            wellmask.Add(true);
                        }
                    }
                    GroupedWellMask.Add(wellmask);
                }

                if (wellcount == 0)
                {
                    notInPlate.Add(g.Ordinal);
                }
                else
                {
                    GroupNames.Add(g.GroupName);
                }

                if (wellcount > maxwellcount)
                {
                    maxwellcount = wellcount;
                }
            }
            // Stops before any rate cells are written when no group contains wells.
            if (GroupWells.Count(w => w != null) == 0)
            {
                return;
            }

            // Blocks begin at fixed row 7, not at the defined name's start row.
            uint startrow = 7;

            // Background wells are exempt from the zero-normalization N/A rule below.
            List<int> backgroundWells = AssayHelper.GetBackgroundWells(Service.Assay, null);

            //Plotting ECAR/OCR data in the sheet
            if (Service.WellData != null)
            {
                // Each rate kind gets a block of RateSpans count + 5 rows: a title row, a
                // group-name row, a well-label row and one row per span, which leaves two blank
                // rows before the next block. With 12 spans the increment is 17, so OCR starts at
                // row 7, ECAR at 24 and the third block at 41.
                uint blockRowIncrement = ((uint)Service.Assay.AssayDataSet.RateSpans.Count()) + 5;
                // Rates are grouped by measurement period, giving one data row per period. The
                // query is deferred, so WellData is regrouped each time the inner loop enumerates
                // it.
                IEnumerable<IGrouping<int, XfeExportService.WellData>> wellDataGroup =
                    Service.WellData.GroupBy(mrate => mrate.MeasurementPeriod).Select(ratebuckets => ratebuckets);

                // Each block title depends on Type. Baselined sheets use percentages, Type 0 uses
                // raw units, and Type 1 uses per-normalization units, writing 'Norm. Unit' when
                // NormalizationUnit is empty.
                if (Type == 2 || Type == 3)
                {
                    Xlsxwrapper.SetValue(sheetname, "A", startrow, "OCR (%)", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(sheetname, "A", startrow + blockRowIncrement, "ECAR (%)", StyleMap["BOLD_STYLE"]);
                    if (Service.WehavePPRratedata)
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", startrow + 2 * blockRowIncrement, "PPR (%)",
                            StyleMap["BOLD_STYLE"]); 
                    }
                    else if (Service.WehavePERratedata)
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", startrow + 2 * blockRowIncrement, "PER (%)",
                            StyleMap["BOLD_STYLE"]);
                    }
                }
                else if (Type == 0)
                {
                    Xlsxwrapper.SetValue(sheetname, "A", startrow, "OCR (pmol/min)", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(sheetname, "A", startrow + blockRowIncrement, "ECAR (mpH/min)", StyleMap["BOLD_STYLE"]);
                    // For Type 0 the third title reads PER whenever PPR data is absent. The other
                    // types write no third title when neither flag is set.
                    if (Service.WehavePPRratedata)
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", startrow + 2 * blockRowIncrement, "PPR (pmol/min)", StyleMap["BOLD_STYLE"]);
                    }
                    else
                    {
                        //Here PPR is reported as PER.
                        Xlsxwrapper.SetValue(sheetname, "A", startrow + 2 * blockRowIncrement, "PER (pmol/min)", StyleMap["BOLD_STYLE"]);    
                    } 
                }
                else if (Type == 1)
                {
                    if (Service.NormalizationUnit.Length == 0)
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", startrow, "OCR (pmol/min/Norm. Unit)", StyleMap["BOLD_STYLE"]);
                        Xlsxwrapper.SetValue(sheetname, "A", startrow + blockRowIncrement, "ECAR (mpH/min/Norm. Unit)", StyleMap["BOLD_STYLE"]);
                        if (Service.WehavePPRratedata)
                        {
                            Xlsxwrapper.SetValue(sheetname, "A", startrow + 2 * blockRowIncrement, "PPR (pmol/min/Norm. Unit)", StyleMap["BOLD_STYLE"]);
                        }
                        else if (Service.WehavePERratedata)
                        {
                            //Here PPR is reported as PER.
                            Xlsxwrapper.SetValue(sheetname, "A", startrow + 2 * blockRowIncrement, "PER (pmol/min/Norm. Unit)", StyleMap["BOLD_STYLE"]);
                        }
                    }
                    else
                    {
                        Xlsxwrapper.SetValue(sheetname, "A", startrow, "OCR (pmol/min/" + Service.NormalizationUnit + ")", StyleMap["BOLD_STYLE"]);
                        Xlsxwrapper.SetValue(sheetname, "A", startrow + blockRowIncrement, "ECAR (mpH/min/" + Service.NormalizationUnit + ")", StyleMap["BOLD_STYLE"]);
                        if (Service.WehavePPRratedata)
                        {
                            Xlsxwrapper.SetValue(sheetname, "A", startrow + 2 * blockRowIncrement, "PPR (pmol/min/" + Service.NormalizationUnit + ")", StyleMap["BOLD_STYLE"]);
                        }
                        else if (Service.WehavePERratedata)
                        {
                            //Here PPR is reported as PER.
                            Xlsxwrapper.SetValue(sheetname, "A", startrow + 2 * blockRowIncrement, "PER (pmol/min/" + Service.NormalizationUnit + ")", StyleMap["BOLD_STYLE"]);    
                        }
                    }
                }
                // j selects the block: 0 OCR, 1 ECAR, 2 PER. The third block is written only when
                // PER data exists.
                for (int j = 0; j < 3; j++)
                {
                    if (j == 2 && !Service.WehavePERratedata)
                    {
                        break;
                    }

                    // 'Time' heads column A on each block's group-name row, above the per-period X
                    // values.
                    Xlsxwrapper.SetValue(sheetname, "A", startrow + 1 + (uint)j * blockRowIncrement, string.Format("Time"),
                        StyleMap["CENTER_BOLD_STYLE"]);
                    // Groups are placed left to right from column B (2). Each group takes one
                    // column per well plus one blank column, so groups of 3 and 4 wells take B–D
                    // and F–I.
                    int colnumber = 2;

                    for (int i = 0; i < GroupNames.Count(); i++)
                    {
                        if (GroupWells[i].Count() > 0)
                        {
                            // The group-name row is merged across the group's columns so that the
                            // name spans all of its wells.
                            Xlsxwrapper.MergeCells(sheetname, (int)startrow + 1 + j * (int)blockRowIncrement, colnumber,
                                (int)startrow + 1 + j * (int)blockRowIncrement, colnumber + GroupWells[i].Count() - 1);
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(colnumber), startrow + 1 + (uint)j * blockRowIncrement,
                                "Group Name: " + GroupNames[i], StyleMap["CENTER_BOLD_STYLE"]);
                            for (int l = 0; l < GroupWells[i].Count(); l++)
                            {
                                // The row-major index both selects the well's entry in each period
                                // and gives the well label from GetWellText.
                                int wellindex = GroupWells[i][l].RowIndex * Service.Assay.Plate.ColumnCount + GroupWells[i][l].ColumnIndex;
                                string wellposition = GetWellText(wellindex);
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(colnumber + l),
                                    startrow + 2 + (uint)j * blockRowIncrement, wellposition, StyleMap["CENTER_BOLD_STYLE"]);

                                uint ratenumber = 0;
                                // Each period writes one row below the well labels. The grouping
                                // is used as an IList indexed by well index, so each period's
                                // entries must be ordered by well index and cover every index the
                                // groups use.
                                foreach (IList<XfeExportService.WellData> groupedrate in wellDataGroup)
                                {

                                    // Column A receives the period's X value. It is rewritten for
                                    // every well, so the value left is that of the last well
                                    // written.
                                    Xlsxwrapper.SetValue(sheetname, "A", startrow + 3 + (uint)j * blockRowIncrement + ratenumber, groupedrate[wellindex].X, StyleMap["BOLD_NERD_STYLE"]);

                                    UInt32Value ocrStyle = StyleMap["BLUE_FILL_STYLE2"];
                                    UInt32Value ecarStyle = StyleMap["ORANGE_FILL_STYLE2"];
                                    UInt32Value perStyle = StyleMap["TAN_FILL_STYLE2"];

                                    bool o2Error = false;
                                    bool phError = false;
                                    bool zeroNormalization = false;
                                    // Only normalized sheets (Types 1 and 3) check for a zero
                                    // normalization value. The check applies only when
                                    // normalization values exist and the well is not a background
                                    // well.
                                    if (Type == 1 || Type == 3)
                                    {
                                        if (Service.NormalizationValues != null && Service.NormalizationValues.Count > 0 &&
                                            Service.NormalizationValues[wellindex] == 0 && !backgroundWells.Contains(wellindex))
                                        {
                                            zeroNormalization = true;
                                        }
                                    }
                                    // Excluded wells get the unselected style on all three rates
                                    // but keep their numbers. For included wells, an O2
                                    // calibration error marks OCR, and a pH error marks both ECAR
                                    // and PER.
                                    if (!GroupedWellMask[i][l])
                                    {
                                        ocrStyle = StyleMap["UNSELECTED_WELL_DATA"];
                                        ecarStyle = StyleMap["UNSELECTED_WELL_DATA"];
                                        perStyle = StyleMap["UNSELECTED_WELL_DATA"];
                                    }
                                    else
                                    {
                                        if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[GroupWells[i][l].RowIndex][GroupWells[i][l].ColumnIndex] == CalibrationQuality.Error)
                                        {
                                            ocrStyle = StyleMap["UNSELECTED_WELL_DATA"];
                                            o2Error = true;
                                        }
                                        if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[GroupWells[i][l].RowIndex][GroupWells[i][l].ColumnIndex] == CalibrationQuality.Error)
                                        {
                                            ecarStyle = StyleMap["UNSELECTED_WELL_DATA"];
                                            perStyle = StyleMap["UNSELECTED_WELL_DATA"];
                                            phError = true;
                                        }
                                    }

                                    // A flagged cell shows N/A in place of the value. OCR follows
                                    // O2 status, ECAR and PER follow pH status, and all three
                                    // follow zero normalization.
                                    if (j == 0) //OCR
                                    {
                                        if (o2Error || zeroNormalization)
                                        {
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(colnumber + l),
                                            startrow + 3 + (uint)j * blockRowIncrement + ratenumber, "N/A", ocrStyle);
                                        }
                                        else
                                        {
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(colnumber + l),
                                            startrow + 3 + (uint)j * blockRowIncrement + ratenumber, groupedrate[wellindex].OCR, ocrStyle);
                                        }
                                    }
                                    else if (j == 1)//ECAR
                                    {
                                        if (phError || zeroNormalization)
                                        {
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(colnumber + l),
                                            startrow + 3 + (uint)j * blockRowIncrement + ratenumber, "N/A", ecarStyle);
                                        }
                                        else
                                        {
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(colnumber + l),
                                            startrow + 3 + (uint)j * blockRowIncrement + ratenumber, groupedrate[wellindex].ECAR, ecarStyle);
                                        }
                                    }
                                    else if (j == 2)//PPR / PER
                                    {
                                        if (phError || zeroNormalization)
                                        {
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(colnumber + l),
                                            startrow + 3 + (uint)j * blockRowIncrement + ratenumber, "N/A", perStyle);
                                        }
                                        else if (Service.WehavePERratedata)
                                        {
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(colnumber + l),
                                            startrow + 3 + (uint)j * blockRowIncrement + ratenumber, groupedrate[wellindex].Per, perStyle);
                                        }
                                    }

                                    // ratenumber counts periods so that each period lands on the
                                    // next row.
                                    ratenumber++;
                                }
                            }
                        }
                        // Moves past this group's wells plus one spacer column.
                        colnumber = colnumber + GroupWells[i].Count() + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Writes assay, cartridge and plate parameters into named cells of the template. The
        /// executing assembly's file version goes to ASSAY_VERSION_INFO2, beside the assay's own
        /// software version.
        /// </summary>
        protected void WriteAssayConfiguration()
        {
            string assemblyVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location)
                                               .FileVersion;

            Xlsxwrapper.SetValueForNamedRange("ASSAY_VERSION_INFO", Service.Assay.SWVersion ?? "");
            DefinedNameVal versionInfo = Xlsxwrapper.GetDefinedNameByKey("ASSAY_VERSION_INFO");
            string sheetname = versionInfo.SheetName;
            // The ASSAY_VERSION_INFO row anchors extra cells: the 'Assay Type' label and value go
            // three rows below it in columns C and D, and a cancellation notice goes in column E.
            uint startrow = uint.Parse(versionInfo.StartRow);

            Xlsxwrapper.SetValueForNamedRange("ASSAY_VERSION_INFO2", assemblyVersion ?? "");

            Xlsxwrapper.SetValueForNamedRange("ASSAY_NAME", Service.Assay.Name);
            // Adding Assay Type to parameters sheet
            Xlsxwrapper.SetValue(sheetname, "C", startrow + 3, "Assay Type", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(sheetname, "D", startrow + 3, Service.Assay.AssayType.ToString(), StyleMap["NORMAL_STYLE"]);

            if (AssayHelper.IsAssayCancelled(Service.Assay))
            {
                Xlsxwrapper.SetValue(sheetname, "E", startrow + 3,
                                     "ASSAY WAS CANCELED. SOME COMMANDS IN THE PROTOCOL WERE NOT COMPLETED.",
                                     StyleMap["ERROR_STYLE"]);
            }

            Xlsxwrapper.SetValueForNamedRange("PROJECT_NAME", Service.Assay.ProjectName ?? "");
            Xlsxwrapper.SetValueForNamedRange("PROJECT_NUMBER", Service.Assay.ProjectNumber ?? "");

            Xlsxwrapper.SetValueForNamedRange("INVESTIGATOR", Service.Assay.PrincipalInvestigator ?? "");

            // Dates are stored as OLE Automation serial numbers with a date style. A missing date
            // writes 0.
            Xlsxwrapper.SetValueForNamedRange("PLATED_ON", Service.Assay.PlatedOn.HasValue ? Service.Assay.PlatedOn.Value.ToOADate() : 0,StyleMap["DATE_CELL"]);

            // Cartridge, plate and run details are written only when the assay has a data set.
            if (Service.Assay.AssayDataSet != null)
            {
                Xlsxwrapper.SetValueForNamedRange("CARTRIDGE_BARCODE", Service.Assay.Cartridge.Barcode ?? "");
                Xlsxwrapper.SetValueForNamedRange("CARTRIDGE_TYPE", Service.Assay.Cartridge.Type ?? "");
                Xlsxwrapper.SetValueForNamedRange("CARTRIDGE_SERIAL", Service.Assay.Cartridge.Serial ?? "");
                Xlsxwrapper.SetValueForNamedRange("CARTRIDGE_LOT", Service.Assay.Cartridge.Lot ?? "");
                Xlsxwrapper.SetValueForNamedRange("CARTRIDGE_VALIDITY", Service.GetCartridgeValidity() ?? "");

                // Without configuration files the cartridge file version shows N/A. Otherwise it
                // comes from the cartridge file's Version.
                if (!Service.FileManager.HasConfigurationFiles(Service.Assay))
                {
                    Xlsxwrapper.SetValueForNamedRange("CARTRIDGE_FILE_VERSION", "N/A");
                }
                else
                {
                    IXfeCartridge cartridgeFile = Service.FileManager.GetCartridgeFileFromAssay(Service.Assay);
                    Xlsxwrapper.SetValueForNamedRange("CARTRIDGE_FILE_VERSION", cartridgeFile.Version.ToString());
                }
                // The assay's plate barcode takes precedence. The plate's own barcode is used when
                // that is null, then an empty string.
                Xlsxwrapper.SetValueForNamedRange("PLATE_BARCODE", Service.Assay.PlateBarcode ?? Service.Assay.Plate.Barcode ?? "");
                
                Xlsxwrapper.SetValueForNamedRange("PLATE_TYPE", Service.Assay.Plate.Type ?? "");

                Xlsxwrapper.SetValueForNamedRange("PLATE_SERIAL", Service.Assay.Plate.Serial ?? "");
                Xlsxwrapper.SetValueForNamedRange("PLATE_LOT", Service.Assay.Plate.Lot ?? "");
                Xlsxwrapper.SetValueForNamedRange("PLATE_ORIENTATION", Service.Assay.Plate.Orientation ?? "");

                if (!Service.FileManager.HasConfigurationFiles(Service.Assay))
                {
                    Xlsxwrapper.SetValueForNamedRange("PLATE_FILE_VERSION", "N/A");
                }
                else
                {
                    IXfePlate plateFile = Service.FileManager.GetPlateFileFromAssay(Service.Assay);
                    Xlsxwrapper.SetValueForNamedRange("PLATE_FILE_VERSION", plateFile.Version.ToString());
                }
                // If writing PLATE_VALIDITY throws, the label and value go into columns C and D of
                // the PLATE_BARCODE row instead. The mold ID below uses the following row in the
                // same way.
                try
                {
                    Xlsxwrapper.SetValueForNamedRange("PLATE_VALIDITY", Service.GetPlateValidity() ?? "");
                }
                catch (Exception)
                {
                    // Adding Plate Validity if it is not exist
                    DefinedNameVal plateBarcode = Xlsxwrapper.GetDefinedNameByKey("PLATE_BARCODE");
                    uint row = Convert.ToUInt32(plateBarcode.StartRow);
                    Xlsxwrapper.SetValue(plateBarcode.SheetName, OpenXMLUtil.ColumnNumberToLabel(3), row, "Plate Validity");
                    Xlsxwrapper.SetValue(plateBarcode.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), row, Service.GetPlateValidity() ?? "");

                }
                try
                {
                    Xlsxwrapper.SetValueForNamedRange("PLATE_MOLDID", Service.Assay.Plate.MoldID ?? "");
                }
                catch (Exception)
                {
                    // Adding plate moldid to sheet if it  doesn't exist
                    DefinedNameVal plateBarcode = Xlsxwrapper.GetDefinedNameByKey("PLATE_BARCODE");
                    uint rownumber = Convert.ToUInt32(plateBarcode.StartRow) + 1;
                    Xlsxwrapper.SetValue(plateBarcode.SheetName, OpenXMLUtil.ColumnNumberToLabel(3), rownumber, "Plate Mold Id");
                    Xlsxwrapper.SetValue(plateBarcode.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), rownumber, Service.Assay.Plate.MoldID ?? "");
                }

                // RUN_DATE and RUN_TIME hold the same serial number; only the cell style differs,
                // so one cell shows the date and the other the time of day.
                Xlsxwrapper.SetValueForNamedRange("RUN_DATE", Service.Assay.LastRunOn.HasValue ? Service.Assay.LastRunOn.Value.ToOADate() : 0, StyleMap["DATE_CELL"]);
                Xlsxwrapper.SetValueForNamedRange("RUN_TIME", Service.Assay.LastRunOn.HasValue ? Service.Assay.LastRunOn.Value.ToOADate() : 0, StyleMap["TIME_CELL"]);
                Xlsxwrapper.SetValueForNamedRange("INSTRUMENT_SERIAL", Service.Assay.InstrumentSerialNumber);
            }

            DefinedNameVal portout = Xlsxwrapper.GetDefinedNameByKey("PORTS_LAYOUT_LZ");
            uint.Parse(portout.StartRow);
        }

        /// <summary>
        /// Writes one table row per group in OrderGroup order, including groups without wells,
        /// starting at the GROUP_NUM_LZ row. Each field's column comes from its own defined name,
        /// while the sheet and rows come only from GROUP_NUM_LZ. A missing condition writes an
        /// empty string.
        /// </summary>
        protected void WriteGroupInfo()
        {
            uint i = 0;

            //              Writing Column Headers
            DefinedNameVal groupnum = Xlsxwrapper.GetDefinedNameByKey("GROUP_NUM_LZ");
            DefinedNameVal groupname = Xlsxwrapper.GetDefinedNameByKey("GROUP_NAME_LZ");
            DefinedNameVal groupic = Xlsxwrapper.GetDefinedNameByKey("GROUP_INJECTION_CONDITION_LZ");
            DefinedNameVal grouppc = Xlsxwrapper.GetDefinedNameByKey("GROUP_PRETREATMENT_CONDITION_LZ");
            DefinedNameVal groupbm = Xlsxwrapper.GetDefinedNameByKey("GROUP_BIOMATERIAL_CONDITION_LZ");
            DefinedNameVal groupmc = Xlsxwrapper.GetDefinedNameByKey("GROUP_RUNNINGMEDIA_CONDITION_LZ");
            string sheetname = groupnum.SheetName;
            string col = groupnum.StartColumn;
            uint startrow = uint.Parse(groupnum.StartRow);
            foreach (WellGroup group in AssayHelper.OrderGroup(Service.Assay.Groups))
            {
                Xlsxwrapper.SetValue(sheetname, col, startrow + i, group.Ordinal, StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(sheetname, groupname.StartColumn, startrow + i, group.GroupName, StyleMap["GRID_STYLE"]);
                
                // Adding new columns for Conditions in the sheet
                Xlsxwrapper.SetValue(sheetname, groupic.StartColumn, startrow + i, group.InjectionCondition == null ? "" : group.InjectionCondition.ConditionName, StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(sheetname, grouppc.StartColumn, startrow + i, group.PretreatmentCondition == null ? "" : group.PretreatmentCondition.ConditionName, StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(sheetname, groupbm.StartColumn, startrow + i, group.BioMaterialCondition == null ? "" : group.BioMaterialCondition.ConditionName, StyleMap["GRID_STYLE"]); 
                 Xlsxwrapper.SetValue(sheetname, groupmc.StartColumn, startrow + i, group.RunningMediaCondition == null ? "" : group.RunningMediaCondition.ConditionName, StyleMap["GRID_STYLE"]);

                i++;
            }
        }

        protected void DrawWellplateHeadersAt(string sheetname, string columnName, uint rowIndex)
        {
            // Picks the grid size from the well configuration: 4 by 6 for XFe24, 8 by 12 for XFe96
            // and 8 by 1 for XFe8. Any other value draws nothing.
            switch (Service.Wellconfig)
            {
                case WellConfiguration.XFe24:
                        DrawWellplateHeadersAt(sheetname, columnName, rowIndex, 4, 6);
                    break;
                case WellConfiguration.XFe96:
                        DrawWellplateHeadersAt(sheetname, columnName, rowIndex, 8, 12);
                    break;
                case WellConfiguration.XFe8:
                 DrawWellplateHeadersAt(sheetname, columnName, rowIndex, 8, 1);
                 break;
            }
        }

        /// <summary>
        /// Draws headers at the start cell of a defined name. When the lookup yields null, nothing
        /// is drawn.
        /// </summary>
        protected void DrawWellplateHeadersAt(string name)
        {
            DefinedNameVal nameVal = Xlsxwrapper.GetDefinedNameByKey(name);

            if (nameVal != null)
                DrawWellplateHeadersAt(nameVal.SheetName, nameVal.StartColumn, UInt32.Parse(nameVal.StartRow));
        }

        /// <summary>
        /// Writes column numbers 1..cols across rowIndex, starting one column right of columnName,
        /// and row letters down columnName, starting one row below. With columnName B, rowIndex 10
        /// and an 8 by 12 grid, C10..N10 get 1..12 and B11..B18 get A..H.
        /// </summary>
        protected void DrawWellplateHeadersAt(string sheetname, string columnName, uint rowIndex, int rows, int cols)
        {
            for (int c = 1; c <= cols; c++) 
            {
                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(
                        OpenXMLUtil.ColumnLabelToNumber(columnName) + c), rowIndex, c, StyleMap["CENTER_BOLD_STYLE"]);
            }

            for (uint r = 1; r <= rows; r++) 
            {
                // 0x40 + r turns 1 into 'A', 2 into 'B' and so on.
                Xlsxwrapper.SetValue(sheetname, columnName, rowIndex + r, Convert.ToChar(0x40 + r), StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

            }
        }
        /// <summary>
        /// Describes the baseline setting as 'Mode = &lt;mode&gt; (...)'. In Rate mode
        /// BaselineRates is listed with semicolons: rates 2 and 5 give 'Mode = Rate (2; 5)', and an
        /// empty list gives 'Mode = Rate ()'.
        /// </summary>
        protected string BuildBaselineInfoString()
        {
            string st = "";
            string mode = Service.BaselineMode.ToString();
            st = "Mode = " + mode;

            if (Service.BaselineMode == BaselineMode.Rate)
            {
                st = st + " (";
                bool first = true;
                foreach (int el in Service.BaselineRates)
                {
                    if (!first)
                    {
                        st = st + "; ";
                    }
                    first = false;
                    st = st + el.ToString();
                }
                st = st + ")";
            }
            else
            {
                // In any other mode, the first entry of BaselineRates is read as a row-major well
                // index, so the list must not be empty. The first group in Assay.Groups order that
                // contains that well supplies the name inside the parentheses.
                st = st + " (";
                foreach (WellGroup g in Service.Assay.Groups)
                {
                    List<Well> wells = AssayHelper.GetWellsForGroup(Service.Assay, g.Ordinal);
                    List<int> wellindices = new List<int>();
                    foreach (Well w in wells)
                    {
                        wellindices.Add(w.ColumnIndex + w.RowIndex * Service.Assay.Plate.ColumnCount);
                    }
                    if (wellindices.Contains(Service.BaselineRates[0]))
                    {
                        st = st + g.GroupName;
                        st = st + ")";
                        break;
                    }
                }
            }

            return st;

        }

        /// <summary>
        /// Style indexes keyed by name, such as BOLD_STYLE. Every key used by the writers in this
        /// class must be present.
        /// </summary>
        protected IDictionary<string, UInt32Value> StyleMap
        {
            get { return _stylemap; }
            set { _stylemap = value; }
        }

        /// <summary>
        /// Workbook helper that every writer here goes through for lookups, values, merges and
        /// hiding.
        /// </summary>
        protected OpenXMLUtil Xlsxwrapper
        {
            get { return _xlsxwrapper; }
            set { _xlsxwrapper = value; }
        }

        /// <summary>
        /// Returns the style index of the cell found by the given defined name, so that a template
        /// cell's formatting can be reused.
        /// </summary>
        protected UInt32Value GetStyleRef(string defname)
        {
            return Xlsxwrapper.GetCell(defname, true).StyleIndex;
        }
    }
}
