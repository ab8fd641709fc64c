/*
 * Fills the rate-by-group sheets and the level data sheet of an Excel workbook through Open XML.
 * Each method looks up defined names in the template to learn the sheet and the start row and
 * column of every field. It then builds one Row per record, places cells at those columns, and
 * appends the rows to that sheet's SheetData in a single batch at the end. Both methods read
 * Service for the assay, the data and the availability flags, and use StyleMap for cell styles. A
 * well whose O2 or pH calibration LED status is Poor gets "N/A" instead of the matching value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Xfe.Services.Export;

namespace Xfe.Services.Export.Exporters
{
    public partial class ExcelExporter : BaseExporter
    {
        #region Rates Region and Region stats methods

        /// <summary>
        /// Type picks the sheet variant: 0 raw, 1 normalized, 2 baselined, 3 normalized baselined.
        /// Any other value writes like 0, but if there is no rate data at all it hides no sheet.
        /// </summary>
        protected void WriteRateGroupData(int Type = 0)
        {
            // With none of the four rate flags set there is nothing to write, so the sheet for
            // this variant is hidden and the method returns before any defined name is looked up.
            if ((Service.WehaveOCRratedata == false) && (Service.WehaveECARratedata == false) && (Service.WehavePPRratedata == false) && (Service.WehavePERratedata == false))
            {
                if (Type == 0)
                {
                    Xlsxwrapper.HideSheet("Rate (Groups)", true);
                }
                else if (Type == 1)
                {
                    Xlsxwrapper.HideSheet("Normalized Rate (Groups)", true);
                }
                else if (Type == 2)
                {
                    Xlsxwrapper.HideSheet("Baselined Rate (Groups)", true);
                }
                else if (Type == 3)
                {
                    Xlsxwrapper.HideSheet("Norm - Baselined Rate (Groups)", true);
                }
                return;
            }
            DefinedNameVal datumRate;
            DefinedNameVal timeRate;
            DefinedNameVal regionIDRate;
            DefinedNameVal groupRate;
            DefinedNameVal ocrRate;
            DefinedNameVal ecarRate;
            DefinedNameVal pprRate;
            DefinedNameVal ocrEcarRate;

            var ocrRateUnit = "pmol/min";
            var ecarRateUnit = "mpH/min";
            var perRateUnit = "pmol/min";
            // Each case binds the same set of locals to a different family of defined names, so
            // the row-writing loop below is shared by all variants. The compiler's
            // definite-assignment rule is why the default branch must also assign every local.
            switch (Type)
            {
                case 0: //Rate data
                    datumRate = Xlsxwrapper.GetDefinedNameByKey("RATE_DATA_GROUP_LZ");
                    timeRate = Xlsxwrapper.GetDefinedNameByKey("TIME_RATE_GROUP_DATUM");
                    regionIDRate = Xlsxwrapper.GetDefinedNameByKey("WELL_RATE_GROUP_DATUM");
                    groupRate = Xlsxwrapper.GetDefinedNameByKey("GROUP_RATE_GROUP_DATUM");
                    ocrRate = Xlsxwrapper.GetDefinedNameByKey("OCR_RATE_GROUP_DATUM");
                    ecarRate = Xlsxwrapper.GetDefinedNameByKey("ECAR_RATE_GROUP_DATUM");
                    pprRate = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_GROUP_DATUM");
                    ocrEcarRate = Xlsxwrapper.GetDefinedNameByKey("OCRECAR_RATE_GROUP_DATUM");
                    break;
                case 1: //Normalized Rate Data
                    datumRate = Xlsxwrapper.GetDefinedNameByKey("RATE_DATA_GROUP_N");
                    timeRate = Xlsxwrapper.GetDefinedNameByKey("TIME_RATE_GROUP_N");
                    regionIDRate = Xlsxwrapper.GetDefinedNameByKey("WELL_RATE_GROUP_N");
                    groupRate = Xlsxwrapper.GetDefinedNameByKey("GROUP_RATE_GROUP_N");
                    ocrRate = Xlsxwrapper.GetDefinedNameByKey("OCR_RATE_GROUP_N");
                    ecarRate = Xlsxwrapper.GetDefinedNameByKey("ECAR_RATE_GROUP_N");
                    pprRate = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_GROUP_N");
                    ocrEcarRate = Xlsxwrapper.GetDefinedNameByKey("OCRECAR_RATE_GROUP_N");
                    if (Service.NormalizationUnit.Length == 0)
                    {
                        ocrRateUnit += "/Norm. Unit";
                        ecarRateUnit += "/Norm. Unit";
                        perRateUnit += "/Norm. Unit";
                    }
                    else
                    {
                        ocrRateUnit += "/" + Service.NormalizationUnit;
                        ecarRateUnit += "/" + Service.NormalizationUnit;
                        perRateUnit += "/" + Service.NormalizationUnit;
                    }
                    break;
                case 2: //Baselined Rate Data
                    datumRate = Xlsxwrapper.GetDefinedNameByKey("RATE_DATA_GROUP_BL");
                    timeRate = Xlsxwrapper.GetDefinedNameByKey("TIME_RATE_GROUP_BL");
                    regionIDRate = Xlsxwrapper.GetDefinedNameByKey("WELL_RATE_GROUP_BL");
                    groupRate = Xlsxwrapper.GetDefinedNameByKey("GROUP_RATE_GROUP_BL");
                    ocrRate = Xlsxwrapper.GetDefinedNameByKey("OCR_RATE_GROUP_BL");
                    ecarRate = Xlsxwrapper.GetDefinedNameByKey("ECAR_RATE_GROUP_BL");
                    pprRate = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_GROUP_BL");
                    ocrEcarRate = Xlsxwrapper.GetDefinedNameByKey("OCRECAR_RATE_GROUP_BL");
                    ocrRateUnit = perRateUnit = ecarRateUnit = "%";

                    // The baselined variants also write a single descriptive string into the cell
                    // at the start of BASELINE_INFO_GROUP_BL. StartRow is held as text and parsed
                    // to uint, so a non-numeric row in the template throws here.
                    var defBaselineInfoRate = Xlsxwrapper.GetDefinedNameByKey("BASELINE_INFO_GROUP_BL");
                    Xlsxwrapper.SetValue(defBaselineInfoRate.SheetName, defBaselineInfoRate.StartColumn, uint.Parse(defBaselineInfoRate.StartRow), BuildBaselineInfoString());
                    break;
                case 3: //Normalized Baselined Rate Data
                    datumRate = Xlsxwrapper.GetDefinedNameByKey("RATE_DATA_GROUP_NBL");
                    timeRate = Xlsxwrapper.GetDefinedNameByKey("TIME_RATE_GROUP_NBL");
                    regionIDRate = Xlsxwrapper.GetDefinedNameByKey("WELL_DATA_GROUP_NBL");
                    groupRate = Xlsxwrapper.GetDefinedNameByKey("GROUP_DATA_GROUP_NBL");
                    ocrRate = Xlsxwrapper.GetDefinedNameByKey("OCR_DATA_GROUP_NBL");
                    ecarRate = Xlsxwrapper.GetDefinedNameByKey("ECAR_DATA_GROUP_NBL");
                    pprRate = Xlsxwrapper.GetDefinedNameByKey("PPR_DATA_GROUP_NBL");
                    ocrEcarRate = Xlsxwrapper.GetDefinedNameByKey("OCRECAR_DATA_GROUP_NBL");
                    ocrRateUnit = perRateUnit = ecarRateUnit = "%";

                    // The same baseline text as in case 2 goes into the normalized-baselined
                    // sheet's own info cell.
                    var defNormBaselineInfoRate = Xlsxwrapper.GetDefinedNameByKey("BASELINE_INFO_GROUP_NBL");
                    Xlsxwrapper.SetValue(defNormBaselineInfoRate.SheetName, defNormBaselineInfoRate.StartColumn, uint.Parse(defNormBaselineInfoRate.StartRow), BuildBaselineInfoString());
                    break;
                default: //Raw Rate Data
                    datumRate = Xlsxwrapper.GetDefinedNameByKey("RATE_DATA_GROUP_LZ");
                    timeRate = Xlsxwrapper.GetDefinedNameByKey("TIME_RATE_GROUP_DATUM");
                    regionIDRate = Xlsxwrapper.GetDefinedNameByKey("WELL_RATE_GROUP_DATUM");
                    groupRate = Xlsxwrapper.GetDefinedNameByKey("GROUP_RATE_GROUP_DATUM");
                    ocrRate = Xlsxwrapper.GetDefinedNameByKey("OCR_RATE_GROUP_DATUM");
                    ecarRate = Xlsxwrapper.GetDefinedNameByKey("ECAR_RATE_GROUP_DATUM");
                    pprRate = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_GROUP_DATUM");
                    ocrEcarRate = Xlsxwrapper.GetDefinedNameByKey("OCRECAR_RATE_GROUP_DATUM");
                    break;
            }
            // This is the offset from the template's start row. It grows once per written row
            // across all periods, so rows stay contiguous.
            uint datrowIndRate = 0;
            IList<Row> DatumListRate = new List<Row>();
            // This becomes the output order of wells. Wells come group by group in Assay.Groups
            // order first, then any leftover wells in ascending index order.
            List<int> renderedWells = new List<int>();
            foreach(var group in Service.Assay.Groups)
            {
                foreach(var well in MIRONO.Client.Domain.Assay.AssayHelper.GetWellsForGroup(Service.Assay, group.GroupName))
                {
                    // A flat well index is row times column count plus column. For example, on a
                    // plate with 12 columns the well at row 1, column 2 gets index 14.
                    renderedWells.Add((well.RowIndex * Service.Assay.Plate.ColumnCount) + well.ColumnIndex);
                }
            }
            // Wells that belong to no group are appended here, so every plate well index from 0 to
            // Wells.Count - 1 appears in the list at least once.
            for(int i = 0; i < Service.Assay.Plate.Wells.Count; i++)
            {
                if (!renderedWells.Contains(i))
                {
                    renderedWells.Add(i);
                }
            }
            // Measurement periods are numbered from 1 to validRate inclusive. The outer loop is
            // period-major, so with 3 periods and 96 wells there are 288 rows, and period 2 starts
            // at StartRow + 96.
            var validRate = AssayHelper.GetNumValidRate(Service.Assay);
            for (int i = 1; i <= validRate; i++)
            {

                foreach (var wellIndex in renderedWells)
                {

                    // This takes the WellData entries for this well and period. The next line
                    // expects at least one match, and an empty list throws
                    // ArgumentOutOfRangeException.
                    var dataListRate = Service.WellData.Where(x => (x.WellIndex == wellIndex) && (x.MeasurementPeriod == i)).ToList();
                    var rateDatum = dataListRate[0];
                    var o2PoorCalibration = false;
                    var zeroNormalization = false;
                    var phPoorCalibration = false;

                    var BackgroundWells = AssayHelper.GetBackgroundWells(Service.Assay);
                    //a zero normalization value on a non-background well makes its normalized rates N/A
                    if (Type == 1 || Type == 3)
                    {
                        // NormalizationValues is indexed by flat well index. A null or empty list
                        // means no normalization was applied, so this case never marks values N/A.
                        if (Service.NormalizationValues != null && Service.NormalizationValues.Count > 0 && Service.NormalizationValues[rateDatum.WellIndex] == 0 && !BackgroundWells.Contains(rateDatum.WellIndex))
                        {
                            zeroNormalization = true;
                        }
                    }
                    // Calibration lookups use the analyte names "O2" and "pH" as dictionary keys,
                    // so a data set lacking either one throws KeyNotFoundException.
                    var o2Data = Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"];
                    var phData = Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"];
                    // LedStatusValues is indexed [row][column]. The flat well index is split back
                    // into row and column before the Poor status is checked.
                    if (o2Data.LedStatusValues[AssayHelper.RowIndexFromWellIndex(Service.Assay, rateDatum.WellIndex)][AssayHelper.ColumnIndexFromWellIndex(Service.Assay, rateDatum.WellIndex)] == CalibrationQuality.Poor)
                    {
                        o2PoorCalibration = true;
                    }
                    if (phData.LedStatusValues[AssayHelper.RowIndexFromWellIndex(Service.Assay, rateDatum.WellIndex)][AssayHelper.ColumnIndexFromWellIndex(Service.Assay, rateDatum.WellIndex)] == CalibrationQuality.Poor)
                    {
                        phPoorCalibration = true;
                    }
                    // The sheet row is the defined start row plus the running offset. For example,
                    // StartRow "5" with offset 10 gives row 15.
                    var rowindexRate = uint.Parse(datumRate.StartRow) + datrowIndRate;
                    var rateRow = new Row { RowIndex = rowindexRate };
                    Xlsxwrapper.AddCell(rateRow, datumRate.StartColumn, rateDatum.MeasurementPeriod);
                    Xlsxwrapper.AddCell(rateRow, timeRate.StartColumn, rateDatum.X, StyleMap["NUMBER_STYLE"]);
                    Xlsxwrapper.AddCell(rateRow, regionIDRate.StartColumn, rateDatum.WellText);
                    Xlsxwrapper.AddCell(rateRow, groupRate.StartColumn, rateDatum.GroupName);
                    // Each rate column is written only when its data flag is set. Otherwise the
                    // cell is left out of the row entirely rather than written empty.
                    if(Service.WehaveOCRratedata)
                    {
                        if (o2PoorCalibration || zeroNormalization)
                        {
                            Xlsxwrapper.AddCell(rateRow, ocrRate.StartColumn, "N/A", StyleMap["RIGHT_JUSTIFY_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.AddCell(rateRow, ocrRate.StartColumn, rateDatum.OCR, StyleMap["NUMBER_STYLE"]);
                        }
                    }
                    // ECAR is masked by the pH calibration status, not the O2 one.
                    if (Service.WehaveECARratedata)
                    {
                        if (phPoorCalibration || zeroNormalization)
                        {
                            Xlsxwrapper.AddCell(rateRow, ecarRate.StartColumn, "N/A", StyleMap["RIGHT_JUSTIFY_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.AddCell(rateRow, ecarRate.StartColumn, rateDatum.ECAR, StyleMap["NUMBER_STYLE"]);
                        }
                    }
                    // The PER value is placed in the column of the PPR defined name, and like ECAR
                    // it is masked by the pH calibration or a zero normalization.
                    if (Service.WehavePERratedata)
                    {
                        if (phPoorCalibration || zeroNormalization)
                        {
                            Xlsxwrapper.AddCell(rateRow, pprRate.StartColumn, "N/A", StyleMap["RIGHT_JUSTIFY_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.AddCell(rateRow, pprRate.StartColumn, rateDatum.Per, StyleMap["NUMBER_STYLE"]);
                        }
                    }

                    DatumListRate.Add(rateRow);
                    datrowIndRate++;
                }
            }
            // The rows go into the first SheetData of the sheet that holds the RATE_DATA defined
            // name. SpreadsheetML expects rows in ascending RowIndex order, so any template rows
            // must lie above the start row.
            var sheetDataRate = Xlsxwrapper.GetWorksheetPart(datumRate.SheetName).Worksheet.GetFirstChild<SheetData>();
            sheetDataRate.Append(DatumListRate);
        }
        #endregion Rates

        /// <summary>
        /// Insert the level data sheet from the data source
        /// </summary>
        protected void WriteLevelData()
        {
            // With no level data the method writes nothing and leaves the sheet as the template
            // has it.
            if (Service.Leveldata != null)
            {
                var Measurementsnumber = Xlsxwrapper.GetDefinedNameByKey("MEASUREMENT_DATA_LZ");
                var tickDatum = Xlsxwrapper.GetDefinedNameByKey("LEVEL_DATA_LZ");
                var RegionIdDatum = Xlsxwrapper.GetDefinedNameByKey("WELL_LEVEL_DATUM");
                var groupDatum = Xlsxwrapper.GetDefinedNameByKey("GROUP_LEVEL_DATUM");
                var timeStampDatum = Xlsxwrapper.GetDefinedNameByKey("TIME_LEVEL_DATUM");
                var phTimeStampDatum = Xlsxwrapper.GetDefinedNameByKey("PH_TIME_LEVEL_DATUM");
                var o2TimeStampTitleCell = Xlsxwrapper.GetDefinedNameByKey("O2_TIMESTAMP_TITLE");
                var phTimeStampTitleCell = Xlsxwrapper.GetDefinedNameByKey("PH_TIMESTAMP_TITLE");
                var envTemperatueDatum = Xlsxwrapper.GetDefinedNameByKey("ENV_TEMP_DATUM");
                var trayTemperatueDatum = Xlsxwrapper.GetDefinedNameByKey("TRAY_TEMP_DATUM");
                var O2levelData = Xlsxwrapper.GetDefinedNameByKey("O2_DATUM");
                var O2isValidData = Xlsxwrapper.GetDefinedNameByKey("O2_VALID_DATUM");
                var O2ledoffreferencedata = Xlsxwrapper.GetDefinedNameByKey("O2_REF_DARK_DATUM");
                var O2ledonreferencedata = Xlsxwrapper.GetDefinedNameByKey("O2_REF_LIGHT_DATUM");
                var O2ledoffreferencedemiss = Xlsxwrapper.GetDefinedNameByKey("O2_DARK_DATUM");
                var O2ledonreferencedemiss = Xlsxwrapper.GetDefinedNameByKey("O2_LIGHT_DATUM");
                var O2ledemiscordatum = Xlsxwrapper.GetDefinedNameByKey("O2_COR_EM_DATUM");
                var PhlevelData = Xlsxwrapper.GetDefinedNameByKey("PH_DATUM");
                var PhisvalidData = Xlsxwrapper.GetDefinedNameByKey("PH_VALID_DATUM");
                var PhledoffreferencedataLevel = Xlsxwrapper.GetDefinedNameByKey("PH_REF_DARK_DATUM");
                var PhledonreferencedataLevel = Xlsxwrapper.GetDefinedNameByKey("PH_REF_LIGHT_DATUM");
                var PhledoffreferencedemissLevel = Xlsxwrapper.GetDefinedNameByKey("PH_DARK_DATUM");
                var PhledonreferencedemissLevel = Xlsxwrapper.GetDefinedNameByKey("PH_LIGHT_DATUM");
                var PhledemiscordatumLevel = Xlsxwrapper.GetDefinedNameByKey("PH_COR_EM_DATUM");

                uint datrowindLevel = 0;

                IList<Row> DatumlistLevel = new List<Row>();

                var groupWelldatalevel = new Dictionary<string, Dictionary<string, List<double>>>();
                var groupWelldatalevelPh = new Dictionary<string, Dictionary<string, List<double>>>();

                // For these four instruments, row 1 of column 7 on the temperature sheet is
                // retitled "Manif. Temperature". The same instrument check also selects the dual
                // timestamp format below.
                if ((Service.Assay.Instrument == AppAndInstrumentLocator.Xfe96PGuid) || (Service.Assay.Instrument == AppAndInstrumentLocator.RalriVikGuid) ||
                    (Service.Assay.Instrument == AppAndInstrumentLocator.Xfe24PGuid) || (Service.Assay.Instrument == AppAndInstrumentLocator.Xfe24PHGuid))
                {
                    Xlsxwrapper.SetValue(envTemperatueDatum.SheetName, OpenXMLUtil.ColumnNumberToLabel(7), 1, "Manif. Temperature", StyleMap["GRID_TITLE_STYLE"]);
                }

                // This is the exact negation of the test above. Other instruments get a single
                // "TimeStamp" title and a blanked pH timestamp title, matching the one timestamp
                // cell each of their rows receives.
                if (!(Service.Assay.Instrument == AppAndInstrumentLocator.Xfe96PGuid) && !(Service.Assay.Instrument == AppAndInstrumentLocator.RalriVikGuid) &&
                    !(Service.Assay.Instrument == AppAndInstrumentLocator.Xfe24PGuid) && !(Service.Assay.Instrument == AppAndInstrumentLocator.Xfe24PHGuid))
                {
                    Xlsxwrapper.SetValue(o2TimeStampTitleCell.SheetName, o2TimeStampTitleCell.StartColumn, 1, "TimeStamp", StyleMap["GRID_TITLE_STYLE"]);
                    Xlsxwrapper.SetValue(phTimeStampTitleCell.SheetName, phTimeStampTitleCell.StartColumn, 1, "", null);
                }

                // One sheet row is written per level datum, in the order Leveldata yields them,
                // starting at the LEVEL_DATA start row.
                foreach (var levelDatum in Service.Leveldata)
                {
                    var o2PoorCalibration = false;
                    var phPoorCalibration = false;
                    // As in the rate sheet, the O2 and pH calibration status of the datum's well
                    // decides whether its level values are replaced by "N/A".
                    var o2Data = Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"];
                    var phData = Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"];
                    if (o2Data.LedStatusValues[AssayHelper.RowIndexFromWellIndex(Service.Assay, levelDatum.Well)][AssayHelper.ColumnIndexFromWellIndex(Service.Assay, levelDatum.Well)] == CalibrationQuality.Poor)
                    {
                        o2PoorCalibration = true;
                    }
                    if (phData.LedStatusValues[AssayHelper.RowIndexFromWellIndex(Service.Assay, levelDatum.Well)][AssayHelper.ColumnIndexFromWellIndex(Service.Assay, levelDatum.Well)] == CalibrationQuality.Poor)
                    {
                        phPoorCalibration = true;
                    }

                    int rateSpanIndex;
                    // The tick is mapped to its zero-based rate span. Adding 1 makes the
                    // measurement column 1-based, matching the period numbers written on the rate
                    // sheets.
                    Service.Assay.AssayDataSet.GetRateSpanIndexByTickIndex(levelDatum.Tick, out rateSpanIndex);

                    var rowindex = uint.Parse(tickDatum.StartRow) + datrowindLevel;

                    var levelRow = new Row { RowIndex = rowindex };


                    Xlsxwrapper.AddCell(levelRow, Measurementsnumber.StartColumn, rateSpanIndex + 1);
                    Xlsxwrapper.AddCell(levelRow, tickDatum.StartColumn, levelDatum.Tick);
                    Xlsxwrapper.AddCell(levelRow, RegionIdDatum.StartColumn, levelDatum.WellText);
                    Xlsxwrapper.AddCell(levelRow, groupDatum.StartColumn, levelDatum.GroupName);
                    if(!groupWelldatalevel.Keys.Contains(levelDatum.GroupName))
                    {
                        groupWelldatalevel.Add(levelDatum.GroupName, new Dictionary<string, List<double>>());
                        groupWelldatalevelPh.Add(levelDatum.GroupName, new Dictionary<string, List<double>>());
                    }
                    if(!groupWelldatalevel[levelDatum.GroupName].Keys.Contains(levelDatum.WellText))
                    {
                        groupWelldatalevel[levelDatum.GroupName].Add(levelDatum.WellText, new List<double>());
                        groupWelldatalevelPh[levelDatum.GroupName].Add(levelDatum.WellText, new List<double>());
                    }
                    groupWelldatalevel[levelDatum.GroupName][levelDatum.WellText].Add(levelDatum.O2);
                    groupWelldatalevelPh[levelDatum.GroupName][levelDatum.WellText].Add(levelDatum.Ph);
                    if ((Service.Assay.Instrument == AppAndInstrumentLocator.Xfe96PGuid) || (Service.Assay.Instrument == AppAndInstrumentLocator.RalriVikGuid) ||
                    (Service.Assay.Instrument == AppAndInstrumentLocator.Xfe24PGuid) || (Service.Assay.Instrument == AppAndInstrumentLocator.Xfe24PHGuid))
                    {
                        // These instruments report separate O2 and pH timestamps at millisecond
                        // precision. The backslashes make the colons and dot literal characters in
                        // the format string.
                        Xlsxwrapper.AddCell(levelRow, timeStampDatum.StartColumn, levelDatum.O2TimeStamp.ToString("hh\\:mm\\:ss\\.fff"));
                        Xlsxwrapper.AddCell(levelRow, phTimeStampDatum.StartColumn, levelDatum.PhTimeStamp.ToString("hh\\:mm\\:ss\\.fff"));
                    } else
                    {
                        // Other instruments have one timestamp, written to whole seconds, and the
                        // pH timestamp column stays empty.
                        Xlsxwrapper.AddCell(levelRow, timeStampDatum.StartColumn, levelDatum.TimeStamp.ToString("hh\\:mm\\:ss"));
                    }
                    Xlsxwrapper.AddCell(levelRow, envTemperatueDatum.StartColumn, levelDatum.EnvironmentalTemperature, StyleMap["NUMBER_STYLE"]);
                    Xlsxwrapper.AddCell(levelRow, trayTemperatueDatum.StartColumn, levelDatum.WellTemperature, StyleMap["NUMBER_STYLE"]);
                    // The validity flag is written as "Y" or "N" even when the O2 level column
                    // itself is switched off.
                    Xlsxwrapper.AddCell(levelRow, O2isValidData.StartColumn, (levelDatum.O2IsValid) ? "Y" : "N", StyleMap["CENTER_STYLE"]);
                    if (Service.Wehaveo2leveldata)
                    {
                        if (o2PoorCalibration)
                        {
                            Xlsxwrapper.AddCell(levelRow, O2levelData.StartColumn, "N/A", StyleMap["RIGHT_JUSTIFY_STYLE"]);
                        }
                        else if (Double.IsInfinity(levelDatum.O2) || Double.IsNaN(levelDatum.O2))
                        {
                            // A non-finite O2 level is replaced by the largest O2 value among all
                            // level data that is not infinite. This scans the whole list again for
                            // each such row.
                            Xlsxwrapper.AddCell(levelRow, O2levelData.StartColumn, Service.Leveldata.Where(x => !Double.IsInfinity(x.O2)).Max(x => x.O2), StyleMap["NUMBER_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.AddCell(levelRow, O2levelData.StartColumn, levelDatum.O2, StyleMap["NUMBER_STYLE"]);
                        }
                    }
                    // The raw reference and emission readings are always written, even when
                    // calibration is Poor. Only the O2 level cell is masked.
                    Xlsxwrapper.AddCell(levelRow, O2ledoffreferencedata.StartColumn, levelDatum.O2LedOffReferenceValue, StyleMap["INTEGER_STYLE"]);
                    Xlsxwrapper.AddCell(levelRow, O2ledonreferencedata.StartColumn, levelDatum.O2LedOnReferenceValue, StyleMap["INTEGER_STYLE"]);
                    Xlsxwrapper.AddCell(levelRow, O2ledoffreferencedemiss.StartColumn, levelDatum.O2LedOffEmissionValue, StyleMap["INTEGER_STYLE"]);
                    Xlsxwrapper.AddCell(levelRow, O2ledonreferencedemiss.StartColumn, levelDatum.O2LedOnEmissionValue, StyleMap["INTEGER_STYLE"]);
                    Xlsxwrapper.AddCell(levelRow, O2ledemiscordatum.StartColumn, levelDatum.O2CorrectedEmissionValue, StyleMap["NUMBER_STYLE"]);

                    // Now do the stuff for pH
                    Xlsxwrapper.AddCell(levelRow, PhisvalidData.StartColumn, (levelDatum.PhIsValid) ? "Y" : "N", StyleMap["CENTER_STYLE"]);
                    // The pH level cell follows the same flag and calibration rules as O2, but NaN
                    // or infinite pH values are written as they are.
                    if (Service.WehavepHleveldata)
                    {
                        if (phPoorCalibration)
                        {
                            Xlsxwrapper.AddCell(levelRow, PhlevelData.StartColumn, "N/A", StyleMap["RIGHT_JUSTIFY_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.AddCell(levelRow, PhlevelData.StartColumn, levelDatum.Ph, StyleMap["NUMBER_STYLE"]);
                        }
                    }
                    Xlsxwrapper.AddCell(levelRow, PhledoffreferencedataLevel.StartColumn, levelDatum.PhLedOffReferenceValue, StyleMap["INTEGER_STYLE"]);
                    Xlsxwrapper.AddCell(levelRow, PhledonreferencedataLevel.StartColumn, levelDatum.PhLedOnReferenceValue, StyleMap["INTEGER_STYLE"]);
                    Xlsxwrapper.AddCell(levelRow, PhledoffreferencedemissLevel.StartColumn, levelDatum.PhLedOffEmissionValue, StyleMap["INTEGER_STYLE"]);
                    Xlsxwrapper.AddCell(levelRow, PhledonreferencedemissLevel.StartColumn, levelDatum.PhLedOnEmissionValue, StyleMap["INTEGER_STYLE"]);
                    Xlsxwrapper.AddCell(levelRow, PhledemiscordatumLevel.StartColumn, levelDatum.PhCorrectedEmissionValue, StyleMap["NUMBER_STYLE"]);

                    // The offset advances after every datum, so the rows fill consecutive sheet
                    // rows with no gaps.
                    datrowindLevel++;
                    DatumlistLevel.Add(levelRow);
                }

                // All level rows go to the sheet that holds LEVEL_DATA_LZ. The other level defined
                // names supply only columns, so they are expected to sit on that same sheet.
                var sheetDataLevel = Xlsxwrapper.GetWorksheetPart(tickDatum.SheetName).Worksheet.GetFirstChild<SheetData>();
                sheetDataLevel.Append(DatumlistLevel);
            }
        }
    }
}
