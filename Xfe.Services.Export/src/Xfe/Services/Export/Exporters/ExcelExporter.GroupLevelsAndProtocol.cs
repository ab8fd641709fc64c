/*
 * Writes two parts of an Excel export from the assay held by Service: per-well level readings and
 * a summary of the run protocol. Both methods find sheet, start column and start row through
 * template defined names fetched from Xlsxwrapper, and pick cell formats from StyleMap.
 * WriteGroupLevelData builds every Row in memory and appends them to the sheet in one batch.
 * WriteProtocol writes cells one at a time, one column per instruction, and returns the row just
 * past the tallest column. Neither method calls the other, and they share no state.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Services.Export;
using Xfe.Services.Export.Exporters;
using XfeExportService;
using CalibrationQuality = MIRONO.Client.Domain.CalibrationQuality;

namespace Xfe.Services.Export.Exporters
{
    public partial class ExcelExporter : BaseExporter
    {

        /// <summary>
        /// Writes one row per well per tick for every rate span to the level-data sheet. Wells in a
        /// group come first, in group order, and the other wells follow. Nothing is written when
        /// Leveldata is null.
        /// </summary>
        protected void WriteGroupLevelData()
        {
            if (Service.Leveldata != null)
            {
                // Each defined name gives a SheetName, StartColumn and StartRow. Only tickColumn's
                // StartRow and SheetName place the rows. The other names give just a column label,
                // so all these columns are assumed to sit on the tick column's sheet.
                DefinedNameVal measurementColumn = Xlsxwrapper.GetDefinedNameByKey("MEASUREMENT_DATA_GROUP_LZ");
                DefinedNameVal tickColumn = Xlsxwrapper.GetDefinedNameByKey("LEVEL_DATA_GROUP_LZ");
                DefinedNameVal wellColumn = Xlsxwrapper.GetDefinedNameByKey("WELL_LEVEL_GROUP_DATUM");
                DefinedNameVal groupColumn = Xlsxwrapper.GetDefinedNameByKey("GROUP_LEVEL_GROUP_DATUM");
                DefinedNameVal timeColumn = Xlsxwrapper.GetDefinedNameByKey("TIME_LEVEL_GROUP_DATUM2");
                DefinedNameVal phTimeColumn = Xlsxwrapper.GetDefinedNameByKey("PH_TIME_LEVEL_GROUP_DATUM");
                DefinedNameVal O2TimeTitle = Xlsxwrapper.GetDefinedNameByKey("O2_TIMESTAMP_GROUP_TITLE");
                DefinedNameVal PhTimeTitle = Xlsxwrapper.GetDefinedNameByKey("PH_TIMESTAMP_GROUP_TITLE");

                DefinedNameVal envTempColumn = Xlsxwrapper.GetDefinedNameByKey("ENV_TEMP_GROUP_DATUM");
                DefinedNameVal trayTempColumn = Xlsxwrapper.GetDefinedNameByKey("TRAY_TEMP_GROUP_DATUM");
                DefinedNameVal o2Column = Xlsxwrapper.GetDefinedNameByKey("O2_GROUP_DATUM");
                DefinedNameVal o2ValidColumn = Xlsxwrapper.GetDefinedNameByKey("O2_VALID_GROUP_DATUM");
                DefinedNameVal o2RefDarkColumn = Xlsxwrapper.GetDefinedNameByKey("O2_REF_DARK_GROUP_DATUM");
                DefinedNameVal o2RefLightColumn = Xlsxwrapper.GetDefinedNameByKey("O2_REF_LIGHT_GROUP_DATUM");
                DefinedNameVal o2DarkColumn = Xlsxwrapper.GetDefinedNameByKey("O2_DARK_GROUP_DATUM");
                DefinedNameVal o2LightColumn = Xlsxwrapper.GetDefinedNameByKey("O2_LIGHT_GROUP_DATUM");
                DefinedNameVal o2CorEmColumn = Xlsxwrapper.GetDefinedNameByKey("O2_COR_EM_GROUP_DATUM");
                DefinedNameVal phColumn = Xlsxwrapper.GetDefinedNameByKey("PH_GROUP_DATUM");
                DefinedNameVal phValidColumn = Xlsxwrapper.GetDefinedNameByKey("PH_VALID_GROUP_DATUM");
                DefinedNameVal phRefDarkColumn = Xlsxwrapper.GetDefinedNameByKey("PH_REF_DARK_GROUP_DATUM");
                DefinedNameVal phRefLightColumn = Xlsxwrapper.GetDefinedNameByKey("PH_REF_LIGHT_GROUP_DATUM");
                DefinedNameVal phDarkColumn = Xlsxwrapper.GetDefinedNameByKey("PH_DARK_GROUP_DATUM");
                DefinedNameVal phLightColumn = Xlsxwrapper.GetDefinedNameByKey("PH_LIGHT_GROUP_DATUM");
                DefinedNameVal phCorEmColumn = Xlsxwrapper.GetDefinedNameByKey("PH_COR_EM_GROUP_DATUM");

                // Counts the rows built so far. Adding it to the template start row gives each new
                // row its RowIndex.
                uint rowOffset = 0;
                IList<Row> rows = new List<Row>();

                // Keyed first by group name, then by well text. Each list gathers one value per
                // written row, in the order the rows are built.
                Dictionary<string, Dictionary<string, List<double>>> O2ValuesByGroupAndWell = new Dictionary<string, Dictionary<string, List<double>>>();
                Dictionary<string, Dictionary<string, List<double>>> PhValuesByGroupAndWell = new Dictionary<string, Dictionary<string, List<double>>>();

                // These instruments relabel column 7 of the environment-temperature sheet.
                if (Service.Assay.Instrument == AppAndInstrumentLocator.Xfe96PGuid || Service.Assay.Instrument == AppAndInstrumentLocator.RalriVikGuid || Service.Assay.Instrument == AppAndInstrumentLocator.Xfe24PGuid || Service.Assay.Instrument == AppAndInstrumentLocator.Xfe24PHGuid)
                {
                    // Row 1 is the title row, and column 7 is given as a number and turned into
                    // its letter label.
                    Xlsxwrapper.SetValue(envTempColumn.SheetName, OpenXMLUtil.ColumnNumberToLabel(7), 1, "Manif. Temperature", StyleMap["GRID_TITLE_STYLE"]);
                }

                // The other instruments use one timestamp column. The first title is renamed and
                // the pH timestamp title is blanked.
                if (!(Service.Assay.Instrument == AppAndInstrumentLocator.Xfe96PGuid || Service.Assay.Instrument == AppAndInstrumentLocator.RalriVikGuid || Service.Assay.Instrument == AppAndInstrumentLocator.Xfe24PGuid || Service.Assay.Instrument == AppAndInstrumentLocator.Xfe24PHGuid))
                {
                    Xlsxwrapper.SetValue(O2TimeTitle.SheetName, O2TimeTitle.StartColumn, 1, "TimeStamp", StyleMap["GRID_TITLE_STYLE"]);
                    // An empty string with a null style clears the pH timestamp title, because
                    // these instruments write no pH timestamp cell.
                    Xlsxwrapper.SetValue(PhTimeTitle.SheetName, PhTimeTitle.StartColumn, 1, "", null);
                }
                // Sets the order in which wells are written within each tick. A well listed under
                // several groups is added once per group, so it gets that many rows per tick.
                List<int> wellIndexOrder = new List<int>();
                foreach (WellGroup g in Service.Assay.Groups)
                {
                    foreach (Well w in AssayHelper.GetWellsForGroup(Service.Assay, g.GroupName))
                    {
                        // A well's flat index is row * ColumnCount + column. For example, on a
                        // 12-column plate, row 1, column 3 gives 15. Leveldata records are matched
                        // on this same index.
                        wellIndexOrder.Add(w.RowIndex * Service.Assay.Plate.ColumnCount + w.ColumnIndex);
                    }
                }

                // Wells that belong to no group are added after the grouped wells, so each plate
                // well appears once. List.Contains is a linear scan, so this pass is quadratic in
                // the well count.
                for (int i = 0; i < Service.Assay.Plate.Wells.Count; i++)
                {
                    if (!wellIndexOrder.Contains(i))
                        wellIndexOrder.Add(i);
                }

                // spanNumber is 1-based, so the list is read at spanNumber - 1.
                var rateSpanCount = Service.Assay.AssayDataSet.RateSpans.Count;
                for (int spanNumber = 1; spanNumber <= rateSpanCount; spanNumber++)
                {
                    var startTick = Service.Assay.AssayDataSet.RateSpans[spanNumber - 1].StartTickIndex;
                    var endTick = Service.Assay.AssayDataSet.RateSpans[spanNumber - 1].EndTickIndex;
                    
                    
                    // Both tick bounds are inclusive. A span from tick 0 to tick 2 covers 3 ticks,
                    // so two such spans on a 96-well plate give 2 * 3 * 96 = 576 rows.
                    for (int tick = startTick; tick <= endTick; tick++)
                    {
                        foreach (var wIndex in wellIndexOrder)
                        {
                            // Takes the first record for this well and tick. An
                            // ArgumentOutOfRangeException is thrown when no record exists, so
                            // Leveldata must hold a reading for every listed well at every tick
                            // inside every rate span.
                            var data =
                                Service.Leveldata.Where(x => x.Well == wIndex && x.Tick == tick)
                                    .ToList()[0];
                            // These flags only swap the O2 or pH value cell for "N/A". Validity
                            // flags and raw LED readings are still written.
                            var o2OutOfRange = false;
                            var phOutOfRange = false;


                            // LedStatusValues is indexed [row][column]. When this well's
                            // calibration status is OutOfRange, the O2 value cell gets "N/A"
                            // instead of a number. The calibration dictionary must contain both an
                            // "O2" and a "pH" entry, or a KeyNotFoundException is thrown.
                            if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"]
                                    .LedStatusValues[
                                        AssayHelper.RowIndexFromWellIndex(Service.Assay, data.Well)][
                                        AssayHelper.ColumnIndexFromWellIndex(Service.Assay, data.Well)]
                                == CalibrationQuality.OutOfRange)
                            {
                                o2OutOfRange = true;
                            }

                            if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"]
                                    .LedStatusValues[
                                        AssayHelper.RowIndexFromWellIndex(Service.Assay, data.Well)][
                                        AssayHelper.ColumnIndexFromWellIndex(Service.Assay, data.Well)]
                                == CalibrationQuality.OutOfRange)
                            {
                                phOutOfRange = true;
                            }

                            // The span index found from the tick is written 1-based in the first
                            // column.
                            int rateSpanNumberFromTick;
                            // Only the out value is used. The span is looked up from the record's
                            // tick, not taken from spanNumber.
                            Service.Assay.AssayDataSet.GetRateSpanIndexByTickIndex(data.Tick,
                                out rateSpanNumberFromTick);
                            // Rows are numbered consecutively from the template's start row. rowOffset
                            // counts every row written, across all spans and wells.
                            uint rowIndex = uint.Parse(tickColumn.StartRow) + rowOffset;
                            // Cells are added to this detached Row. It joins the sheet only when
                            // the batch is appended after the loops.
                            Row singleRow = new Row() { RowIndex = rowIndex };

                            // A found span index of 0 is written as 1.
                            Xlsxwrapper.AddCell(singleRow, measurementColumn.StartColumn, rateSpanNumberFromTick + 1);
                            Xlsxwrapper.AddCell(singleRow, tickColumn.StartColumn, data.Tick);
                            Xlsxwrapper.AddCell(singleRow, wellColumn.StartColumn, data.WellText);
                            Xlsxwrapper.AddCell(singleRow, groupColumn.StartColumn, data.GroupName);

                            // The O2 and pH dictionaries are filled in step with the same group
                            // and well keys. Only the O2 dictionary is checked, so both must
                            // always be added together.
                            if (!O2ValuesByGroupAndWell.Keys.Contains(data.GroupName))
                            {
                                O2ValuesByGroupAndWell.Add(data.GroupName, new Dictionary<string, List<double>>());
                                PhValuesByGroupAndWell.Add(data.GroupName, new Dictionary<string, List<double>>());
                            }

                            if (!O2ValuesByGroupAndWell[data.GroupName].Keys.Contains(data.WellText))
                            {
                                O2ValuesByGroupAndWell[data.GroupName].Add(data.WellText, new List<double>());
                                PhValuesByGroupAndWell[data.GroupName].Add(data.WellText, new List<double>());
                            }

                            // Values go in unconditionally, so NaN, infinity or out-of-range
                            // readings are collected as they are.
                            O2ValuesByGroupAndWell[data.GroupName][data.WellText].Add(data.O2);
                            PhValuesByGroupAndWell[data.GroupName][data.WellText].Add(data.Ph);

                            // The instruments listed here get separate O2 and pH timestamps with
                            // milliseconds. All others get a single timestamp to the second.
                            if (Service.Assay.Instrument == AppAndInstrumentLocator.Xfe96PGuid || Service.Assay.Instrument == AppAndInstrumentLocator.RalriVikGuid || Service.Assay.Instrument == AppAndInstrumentLocator.Xfe24PGuid || Service.Assay.Instrument == AppAndInstrumentLocator.Xfe24PHGuid)
                            {
                                // The backslashes make the colon and dot literal characters in the
                                // format string.
                                Xlsxwrapper.AddCell(singleRow, timeColumn.StartColumn,
                                    data.O2TimeStamp.ToString("hh\\:mm\\:ss\\.fff"));
                                Xlsxwrapper.AddCell(singleRow, phTimeColumn.StartColumn,
                                    data.PhTimeStamp.ToString("hh\\:mm\\:ss\\.fff"));
                            }
                            else
                            {
                                // This branch drops fractional seconds and uses the record's
                                // single TimeStamp.
                                Xlsxwrapper.AddCell(singleRow, timeColumn.StartColumn, data.TimeStamp.ToString("hh\\:mm\\:ss"));
                            }
                            Xlsxwrapper.AddCell(singleRow, envTempColumn.StartColumn,
                                   data.EnvironmentalTemperature, StyleMap["NUMBER_STYLE"]);
                            Xlsxwrapper.AddCell(singleRow, trayTempColumn.StartColumn,
                                data.WellTemperature, StyleMap["NUMBER_STYLE"]);
                            // The validity flag is written whether or not O2 level data is
                            // present.
                            Xlsxwrapper.AddCell(singleRow, o2ValidColumn.StartColumn,
                                data.O2IsValid ? "Y" : "N", StyleMap["CENTER_STYLE"]);

                            // When this flag is false, the O2 value cell is left empty, but the O2
                            // raw columns below are still filled.
                            if (Service.Wehaveo2leveldata)
                            {

                                if (o2OutOfRange)
                                {
                                    Xlsxwrapper.AddCell(singleRow, o2Column.StartColumn, "N/A", StyleMap["RIGHT_JUSTIFY_STYLE"]);
                                }
                                else if (double.IsInfinity(data.O2) || double.IsNaN(data.O2))
                                {
                                    // Infinity or NaN is replaced by the largest non-infinite O2
                                    // across all of Leveldata, not only this well. For example,
                                    // readings 2.1, +Infinity and 5.4 put 5.4 in the infinite
                                    // cell. The scan runs again for each such cell. Max throws
                                    // InvalidOperationException when every O2 value is infinite.
                                    Xlsxwrapper.AddCell(singleRow, o2Column.StartColumn, 
                                        Service.Leveldata.Where(x => !double.IsInfinity(x.O2)).Max(x => x.O2), StyleMap["NUMBER_STYLE"]);
                                }
                                else
                                {
                                    Xlsxwrapper.AddCell(singleRow, o2Column.StartColumn, data.O2, StyleMap["NUMBER_STYLE"]);
                                }
                            
                            }
                            // The LED reference and emission readings use INTEGER_STYLE, while the
                            // corrected emission uses NUMBER_STYLE. All are written even when
                            // calibration is out of range.
                            Xlsxwrapper.AddCell(singleRow, o2RefDarkColumn.StartColumn,
                                data.O2LedOffReferenceValue, StyleMap["INTEGER_STYLE"]);
                            Xlsxwrapper.AddCell(singleRow, o2RefLightColumn.StartColumn,
                                data.O2LedOnReferenceValue, StyleMap["INTEGER_STYLE"]);
                            Xlsxwrapper.AddCell(singleRow, o2DarkColumn.StartColumn,
                                data.O2LedOffEmissionValue, StyleMap["INTEGER_STYLE"]);
                            Xlsxwrapper.AddCell(singleRow, o2LightColumn.StartColumn,
                                data.O2LedOnEmissionValue, StyleMap["INTEGER_STYLE"]);
                            Xlsxwrapper.AddCell(singleRow, o2CorEmColumn.StartColumn,
                                data.O2CorrectedEmissionValue, StyleMap["NUMBER_STYLE"]);
                            Xlsxwrapper.AddCell(singleRow, phValidColumn.StartColumn,
                                data.PhIsValid ? "Y" : "N", StyleMap["CENTER_STYLE"]);
                            // When pH level data is absent, the pH value cell is left empty.
                            // Unlike O2, a non-finite pH is passed to AddCell unchanged.
                            if (Service.WehavepHleveldata)
                            {
                                if (phOutOfRange)
                                {
                                    Xlsxwrapper.AddCell(singleRow, phColumn.StartColumn, "N/A", StyleMap["RIGHT_JUSTIFY_STYLE"]);
                                }
                                
                                else
                                {
                                    Xlsxwrapper.AddCell(singleRow, phColumn.StartColumn, data.Ph, StyleMap["NUMBER_STYLE"]);
                                }

                            }
                            Xlsxwrapper.AddCell(singleRow, phRefDarkColumn.StartColumn,
                                data.PhLedOffReferenceValue, StyleMap["INTEGER_STYLE"]);
                            Xlsxwrapper.AddCell(singleRow, phRefLightColumn.StartColumn,
                                data.PhLedOnReferenceValue, StyleMap["INTEGER_STYLE"]);
                            Xlsxwrapper.AddCell(singleRow, phDarkColumn.StartColumn,
                                data.PhLedOffEmissionValue, StyleMap["INTEGER_STYLE"]);
                            Xlsxwrapper.AddCell(singleRow, phLightColumn.StartColumn,
                                data.PhLedOnEmissionValue, StyleMap["INTEGER_STYLE"]);
                            Xlsxwrapper.AddCell(singleRow, phCorEmColumn.StartColumn,
                                data.PhCorrectedEmissionValue, StyleMap["NUMBER_STYLE"]);
                            // Advanced once per record so the next well lands on the next row,
                            // whatever the span or tick.
                            rowOffset++;
                            rows.Add(singleRow);
                        }
                    }
                }

                // Rows are appended in one batch after all cells are built. Spreadsheet rows must
                // stay in ascending RowIndex order, so the sheet must hold no rows at or beyond
                // the start row before this call.
                SheetData sheetData = Xlsxwrapper.GetWorksheetPart(tickColumn.SheetName).Worksheet.GetFirstChild<SheetData>();
                sheetData.Append(rows);
            }
        }

        /// <summary>
        /// Lays out one column per protocol instruction, starting at PROTOCOL_SUMMARY_LZ. Steps
        /// that are not in the run history, or loops that were not completed, are styled as errors.
        /// Returns the start row plus the height of the tallest column.
        /// </summary>
        protected int WriteProtocol()
        {
            DefinedNameVal protocolSummaryLoc = Xlsxwrapper.GetDefinedNameByKey("PROTOCOL_SUMMARY_LZ");
            // Turns the column label into a number so columns can be stepped through. For example,
            // start column "C" gives 3, and the instruction at position k goes in column 3 + k.
            int columnStart = OpenXMLUtil.ColumnLabelToNumber(protocolSummaryLoc.StartColumn);
            // widthOffset is the current instruction's column past the start. heightExpansion
            // tracks the tallest column, in rows below the start row.
            int widthOffset = 0;
            int heightExpansion = 0;
            // Carries over from the most recent calibration step to later pause rows.
            TimeSpan equilibrateTime = TimeSpan.FromMinutes(0);
            int commandIndex = 0;
            // Set when any cell is styled as an error. It adds a notice above the summary at the
            // end.
            bool errorMessage = false;
            // Write Run Protocol
            foreach (InstructionBase instruction in Service.Assay.Protocol.Instructions)
            {
                // A step missing from the history turns every cell in its column red, not just one
                // line.
                bool isInHistory = AssayHelper.IsCommandInHistory(Service.Assay, instruction);
                UInt32Value styleID = StyleMap["NORMAL_STYLE"];
                if (!isInHistory)
                {
                    styleID = StyleMap["ERROR_STYLE"];
                    errorMessage = true;
                }

                // Row offset below the start row for this column. It becomes 1 after the name and
                // ends as this column's height.
                uint localOffset = 0;
                // An unnamed step is shown as "Step N". N is the Ordinal when it is positive,
                // otherwise Position + 1.
                var instructionName = string.IsNullOrWhiteSpace(instruction.InstructionName) ? "Step " + 
                                      (instruction.Ordinal > 0 ? instruction.Ordinal : instruction.Position + 1) : instruction.InstructionName;
                Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                    uint.Parse(protocolSummaryLoc.StartRow), instructionName, styleID);
                
                localOffset++;

                if (instruction is CalibrationInstruction)
                {
                    // This text goes to the start row, the same cell as the step name.
                    Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName,
                        OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart), uint.Parse(protocolSummaryLoc.StartRow), 
                        "Calibration", styleID);
                    // After this step localOffset is 2, so the equilibration line lands two rows
                    // below the start and the row in between is left blank. The offset is not
                    // advanced past that line, so this column counts as 2 rows tall.
                    localOffset++;

                    Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName,
                        OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                        uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                        "Equilibration: " + (((CalibrationInstruction)instruction).EqualibrateAfterCalibrate ? "Yes" : "No"), styleID);

                    // All three values are read from configuration each time a calibration step is
                    // met.
                    int ticksPerMinute = ConfigurationService.Get<int>(ConfigurationSetting.TicksPerMinute);
                    int loops = ConfigurationService.Get<int>(ConfigurationSetting.MaxNumberOfCalEquilibrationLoops);
                    int timeBetweenPhChecks = ConfigurationService.Get<int>(ConfigurationSetting.MinutesPerCalEquilibrationLoop);
                    // equilibrateTime is set only by a calibration step and is read by the pause
                    // rows of later measurement and injection steps. Before any calibration it
                    // stays zero. For example, 3 minutes between checks, 5 loops and 1 tick per
                    // minute give (3 * 5) * 1 = 15 minutes.
                    equilibrateTime = TimeSpan.FromMinutes(( timeBetweenPhChecks * loops) * ticksPerMinute);
                }
                else if (instruction is MeasurementInstruction)
                {
                    // Skips a row, so Mix is written at start row + 2 with a blank row under the
                    // name.
                    localOffset++;

                    MeasurementInstruction item = instruction as MeasurementInstruction;
                    List<int> pauseIndex = item.PauseBeforeCycles;
                    List<bool> pauseEqual = item.EquilibrateAfterPauses;
                    Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                        uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                        "Mix: " + item.MixTime, styleID);
                    localOffset++;
                    Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                        uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                        "Wait: " + item.WaitTime, styleID);
                    localOffset++;
                    Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                        uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                        "Measure: " + item.MeasureTime, styleID);
                    localOffset++;
                    // Only the Cycles line takes the error style when the command did not
                    // complete. The other lines keep the column's style.
                    UInt32Value loopStyle = styleID;
                    // commandIndex counts every instruction of any type, so it matches the
                    // instruction's position in Instructions.
                    if (!AssayHelper.IsCommandCompleted(Service.Assay, commandIndex))
                    {
                        loopStyle = StyleMap["ERROR_STYLE"];
                        errorMessage = true;
                    }
                    Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                        uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                        "Cycles: " + item.LoopCount, loopStyle);
                    localOffset++;
                    Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                        uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                        "Duration: " + AssayHelper.GetTotalDuration(item), styleID);
                    localOffset++;
                    // PauseTimes is in seconds and is read in parallel with PauseBeforeCycles and
                    // EquilibrateAfterPauses. Those lists must be at least as long as
                    // PauseBeforeCycles. For example, 90 seconds shows as "1.50 min". The cycle
                    // number is shown 1-based.
                    for (int i = 0; i < pauseIndex.Count; i++)
                    {
                        // new TimeSpan(0, 0, s) reads PauseTimes[i] as whole seconds.
                        TimeSpan t = new TimeSpan(0, 0, item.PauseTimes[i]);
                        Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName,
                            OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                            uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                            "Pause after cycle " + (pauseIndex[i] + 1) + ": " + t.TotalMinutes.ToString("F") + " min", styleID);
                        localOffset++;
                        if (pauseEqual[i])
                        {
                            Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName,
                                OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                                uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                                "Equilibrate: " + (new DateTime(equilibrateTime.Ticks)).ToString("HH:mm:ss"), styleID);
                            localOffset++;
                        }
                    }
                }
                else if (instruction is InjectionInstruction)
                {
                    // Unlike a measurement step, no blank row is skipped here, so the port line or
                    // Mix sits right under the name.
                    InjectionInstruction item = instruction as InjectionInstruction;
                    List<int> pauseIndex = item.PauseBeforeCycles;
                    List<bool> pauseEqual = item.EquilibrateAfterPauses;
                    if (item.AssociatedPorts.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        // Each port is added in its text form, followed by a comma. For example,
                        // two ports whose text is A and B build "A,B," and then "A,B".
                        foreach (PortLocations ports in item.AssociatedPorts)
                        {
                            sb.Append(ports);
                            sb.Append(",");
                        }
                        // Removes the trailing comma. This is reached only when at least one port
                        // exists, so the length is never zero here.
                        var portString = sb.ToString().Substring(0, sb.Length - 1);
                        Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                            uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                            "Port(s): " + portString, styleID);
                        localOffset++;
                    }
                    // Without a measurement after injection, only the port line is written for
                    // this step.
                    if (item.MeasureAfterInjection)
                    {
                        Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                            uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                            "Mix: " + item.MixTime, styleID);
                        localOffset++;
                        Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                            uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                            "Wait: " + item.WaitTime, styleID);
                        localOffset++;
                        Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                            uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                            "Measure: " + item.MeasureTime, styleID);
                        localOffset++;
                        UInt32Value loopStyle = styleID;
                        // This uses the same commandIndex check as a measurement step, so only the
                        // Cycles line is marked when the step did not complete.
                        if (!AssayHelper.IsCommandCompleted(Service.Assay, commandIndex))
                        {
                            loopStyle = StyleMap["ERROR_STYLE"];
                            errorMessage = true;
                        }
                        Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                            uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                            "Cycles: " + item.LoopCount, loopStyle);
                        localOffset++;
                        Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                            uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                            "Duration: " + AssayHelper.GetTotalDuration(item), styleID);
                        localOffset++;
                        // The pause rows follow the same rules as in a measurement step.
                        // PauseTimes and EquilibrateAfterPauses are read at each index of
                        // PauseBeforeCycles.
                        for (int i = 0; i < pauseIndex.Count; i++)
                        {
                            TimeSpan t = new TimeSpan(0, 0, item.PauseTimes[i]);
                            Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName,
                                OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                                uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                                "Pause after cycle " + (pauseIndex[i] + 1) + ": " +
                                t.TotalMinutes.ToString("F") + " min", styleID);
                            localOffset++;
                            if (pauseEqual[i])
                            {
                                Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName,
                                    OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                                    uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                                    "Equilibrate: " + (new DateTime(equilibrateTime.Ticks)).ToString("HH:mm:ss"), styleID);
                                localOffset++;
                            }
                        }
                    }
                }
                else if (instruction is CustomCycleInstruction)
                {
                    CustomCycleInstruction item = instruction as CustomCycleInstruction;
                    // The blank row under the name matches the measurement layout, so the first
                    // command starts at start row + 2.
                    localOffset++;
                    StringBuilder timesSb;
                    // Commands other than Mix, Wait or Measure are written as the bare duration
                    // with no label.
                    foreach (InstrumentCommandBase custom in item.InstrumentCommands)
                    {
                        // A new builder is made for each command, so every row holds just one
                        // command's text.
                        timesSb = new StringBuilder();
                        if (custom is MixCommand)
                        {
                            timesSb.Append("Mix: ");
                        }
                        else if (custom is WaitCommand)
                        {
                            timesSb.Append("Wait: ");
                        }
                        else if (custom is MeasureCommand)
                        {
                            timesSb.Append("Measure: ");
                        }
                        timesSb.Append(custom.Duration);
                        Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                            uint.Parse(protocolSummaryLoc.StartRow) + localOffset, timesSb.ToString(), styleID);
                        localOffset++;
                    }
                    // localOffset is not advanced after this line, so a column ending here counts
                    // its own Duration row as its height.
                    Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                        uint.Parse(protocolSummaryLoc.StartRow) + localOffset,
                        "Duration: " + AssayHelper.GetTotalDuration(item), styleID);
                }
                else
                {
                    // Other instruction types show only their total duration, one row below the
                    // name.
                    Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, OpenXMLUtil.ColumnNumberToLabel(widthOffset + columnStart),
                        uint.Parse(protocolSummaryLoc.StartRow) + 1, AssayHelper.GetTotalDuration(instruction).ToString(), styleID);
                }
                // Advanced for every instruction, including ones that write no Cycles line, so it
                // stays in step with the instruction's position.
                commandIndex++;
                // heightExpansion holds the tallest column so far and sets the returned row.
                if (localOffset > heightExpansion)
                {
                    heightExpansion = (int)localOffset;
                }
                // Moves to the next column, so instructions sit side by side in protocol order.
                widthOffset++;
            }

            if (errorMessage)
            {
                // The notice goes in column B, one row above the summary, so the template's start
                // row must be 2 or more.
                Xlsxwrapper.SetValue(protocolSummaryLoc.SheetName, "B", uint.Parse(protocolSummaryLoc.StartRow) - 1,
                    "Commands in red were not completed or executed", StyleMap["ERROR_STYLE"]);
            }

            // For example, StartRow 5 and a tallest column that is a measurement step with two
            // pauses, the first with equilibration, give a height of 10. That is name, blank, Mix,
            // Wait, Measure, Cycles, Duration, pause, equilibrate, pause. The method returns 15,
            // the first row below that column.
            return int.Parse(protocolSummaryLoc.StartRow) + heightExpansion;
        }

    }
}
