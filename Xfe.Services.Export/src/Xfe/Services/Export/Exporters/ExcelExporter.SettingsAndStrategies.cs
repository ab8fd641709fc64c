/*
 * Writes assay settings into an Excel workbook through an OpenXML wrapper: normalization, buffer
 * factor and buffer capacity plate grids, the assay notes, and the group strategy table. Each
 * method takes the current sheet row by reference, writes its block starting there and moves the
 * row forward, so the caller can chain blocks one after another. Labels go to the sheet behind the
 * PROTOCOL_SUMMARY_LZ defined name. Per-well grids go to the sheet behind GROUP_LAYOUT_LZ,
 * starting at that name's start column, with plate headers from DrawWellplateHeadersAt. Wells are
 * addressed row-major, as ColumnCount * (row - 1) + (col - 1). WriteGroupStrategies selects the
 * groups to show and works out which ports are in use, then writes the header before handing off
 * to WriteGroupStrategiesData.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Interfaces.Services;

using DocumentFormat.OpenXml;

namespace Xfe.Services.Export.Exporters
{
    public partial class ExcelExporter : BaseExporter
    {
        /// <summary>
        /// Writes the normalization block: a bold title, unit and scale-factor label rows, then a
        /// plate grid of per-well normalization values. Example with StartRow 10 and an 8-row
        /// plate: title on 10, unit on 11, factor on 12, 'Normalization Values:' on 13, grid rows
        /// 14 to 21. StartRow returns as 21, the last grid row rather than the next free one.
        /// </summary>
        protected void WriteNormalizationSettings(ref int StartRow)
        {
            // Without an assay data set nothing is written and StartRow is left unchanged.
            if (Service.Assay.AssayDataSet == null)
                return;

            int column = 1;
            bool bHasSetting = true;

            // With no values the label rows still appear, but the unit and factor cells stay empty
            // and the grid is filled with blank centred cells.
            if (Service.NormalizationValues == null || Service.NormalizationValues.Count < 1)
                bHasSetting = false;

            // uint.Parse(StartRow.ToString()) throws for a negative StartRow, so the row passed in
            // must be zero or more.
            var protocolSummary = Xlsxwrapper.GetDefinedNameByKey("PROTOCOL_SUMMARY_LZ");
            Xlsxwrapper.SetValue(protocolSummary.SheetName, OpenXMLUtil.ColumnNumberToLabel(column),
                                 uint.Parse(StartRow.ToString()), "Normalization Settings", StyleMap["BOLD_STYLE"]);
            StartRow = StartRow + 1;
            Xlsxwrapper.SetValue(protocolSummary.SheetName, OpenXMLUtil.ColumnNumberToLabel(column),
                                 uint.Parse(StartRow.ToString()), "Normalization Unit:", null);
            if (bHasSetting)
                Xlsxwrapper.SetValue(protocolSummary.SheetName, OpenXMLUtil.ColumnNumberToLabel(column + 1),
                                     uint.Parse(StartRow.ToString()), Service.NormalizationUnit, null);

            StartRow = StartRow + 1;

            Xlsxwrapper.SetValue(protocolSummary.SheetName, OpenXMLUtil.ColumnNumberToLabel(column),
                                 uint.Parse(StartRow.ToString()), "Norm. Scale Factor:", null);
            if (bHasSetting)
                Xlsxwrapper.SetValue(protocolSummary.SheetName, OpenXMLUtil.ColumnNumberToLabel(column + 1),
                                     uint.Parse(StartRow.ToString()), Service.NormalizationFactor, null);

            StartRow = StartRow + 1;
            // The grid itself is written to the sheet behind GROUP_LAYOUT_LZ, starting at that
            // name's start column, while the labels stay on the protocol summary sheet.
            var groupLayout = Xlsxwrapper.GetDefinedNameByKey("GROUP_LAYOUT_LZ");
            UInt32 rowBase = (UInt32)StartRow;

            Xlsxwrapper.SetValue(protocolSummary.SheetName, OpenXMLUtil.ColumnNumberToLabel(column),
                                 uint.Parse(StartRow.ToString()), "Normalization Values:", null);
            // Plate headers are anchored at rowBase, the label row, so the grid cells begin one
            // row lower at wellRowBase + row.
            this.DrawWellplateHeadersAt(groupLayout.SheetName, groupLayout.StartColumn, rowBase);

            // Plate column col lands at sheet column wellColumnBase + col, one to the right of the
            // start column; for example, start column C (3) puts plate column 1 in D.
            int wellColumnBase = OpenXMLUtil.ColumnLabelToNumber(groupLayout.StartColumn);
            // wellRowBase equals rowBase here; both point at the 'Normalization Values:' label
            // row.
            UInt32 wellRowBase = (UInt32)StartRow;
            for (UInt32 row = 1; row <= Service.Assay.Plate.RowCount; row++)
            {
                for (int col = 1; col <= Service.Assay.Plate.ColumnCount; col++)
                {
                    // Row-major well index, with the product taken in 64 bits before it is
                    // narrowed to Int32. With 12 columns, plate row 2 and column 3 give 12 * 1 + 2
                    // = 14.
                    Int32 index = (Int32)(Service.Assay.Plate.ColumnCount * ((Int64)(row - 1)) + (col - 1));
                    // A failure on one cell, such as a values list shorter than the plate, is
                    // logged and the loop goes on with the next cell.
                    try
                    {
                        String columnLabel = OpenXMLUtil.ColumnNumberToLabel(
                            (col + wellColumnBase));
                        if (Service.NormalizationValues == null || Service.NormalizationValues.Count < 1)
                        {
                            Xlsxwrapper.SetValue(groupLayout.SheetName, columnLabel, row + wellRowBase, "",
                                                 StyleMap["CENTER_GRID_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.SetValue(groupLayout.SheetName, columnLabel, row + wellRowBase,
                                                 Service.NormalizationValues[index],
                                                 StyleMap["NERD_STYLE_GRID"]);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The sheet row and column are logged rather than the plate index, so the
                        // entry points at the affected cell.
                        TraceHelper.WriteError("WriteNormalizationSettings; Exception at {0}, {1}: {2}\r\n{3}", wellRowBase + row,
                                               wellColumnBase + col, ex.Message, ex.StackTrace.ToString());
                    }
                }
            }
            StartRow = StartRow + Service.Assay.Plate.RowCount;
        }

        /// <summary>
        /// Writes the buffer factor block: a bold title, a blank row, a 'Buffer Factor :' label and
        /// a plate grid of resolved per-well buffer factors. A value of zero is shown as N/A.
        /// Values are first resolved for every plate position into valuesList and then written in
        /// the same row-major order.
        /// </summary>
        protected void WriteBufferFactorSettings(ref int StartRow)
        {
            if (Service.Assay.AssayDataSet == null)
                return;

            int column = 1;

            var protocolSummary = Xlsxwrapper.GetDefinedNameByKey("PROTOCOL_SUMMARY_LZ");
            Xlsxwrapper.SetValue(protocolSummary.SheetName, OpenXMLUtil.ColumnNumberToLabel(column),
                                 uint.Parse(StartRow.ToString()), "Buffer Factor Settings", StyleMap["BOLD_STYLE"]);
            // Skips one row, so the label and grid start two rows below the title.
            StartRow = StartRow + 2;
            var groupLayout = Xlsxwrapper.GetDefinedNameByKey("GROUP_LAYOUT_LZ");
            UInt32 rowBase = (UInt32)StartRow;

            // Only factors strictly above zero count as set; zero or negative values fall through
            // to another source.
            double minBFValue = 0.0;
            // Used for null wells, for background wells without a stored factor, and for group
            // wells whose first running media is not a lookup and has no positive factor.
            double defaultBF = ConfigurationService.Get<double>(ConfigurationSetting.SCREEN_DEFAULT_BUFFER_FACTOR);
            // Used for background wells whose stored factor is not positive, and for media flagged
            // for lookup.
            Double assayBF = Service.Assay.GetBufferFactor();
            var valuesList = new List<double>();

            // first, get buffer factor data
            for (Int32 index = 0; index < Service.Assay.Plate.RowCount * Service.Assay.Plate.ColumnCount; index++)
            {
                double bufferFactorValue = defaultBF;
                // Wells is indexed directly and outside any try, so it must hold at least RowCount
                // * ColumnCount entries; a null entry keeps the default.
                Well well = Service.Assay.Plate.Wells[index];
                if (well != null)
                {
                    if (well.IsBackground)
                    {
                        // For background wells, a missing factor gives the default, a positive
                        // factor is used as it is, and zero or a negative value gives the assay
                        // factor. For example, a stored 0 with an assay factor of 2.4 yields 2.4.
                        if (well.BufferFactor == null)
                            bufferFactorValue = defaultBF;
                        else
                        {
                            if (well.BufferFactor > minBFValue)
                                bufferFactorValue = (Double)well.BufferFactor;
                            else
                                bufferFactorValue = assayBF;
                        }
                    }
                    else if (well.ParentGroup != null &&
                            well.ParentGroup?.RunningMediaCondition != null &&
                            well.ParentGroup.RunningMediaCondition.RunningMedia != null &&
                            well.ParentGroup.RunningMediaCondition.RunningMedia.Count > 0)
                    {
                        // Non-background wells look only at the first running media of their
                        // group. A lookup flag takes the assay factor, a positive media factor is
                        // used as it is, and otherwise the default stays. Wells whose group has no
                        // running media also keep the default.
                        XFeMedia rMedia = well.ParentGroup.RunningMediaCondition.RunningMedia[0];
                        if (rMedia.BufferFactorLookup)
                            bufferFactorValue = assayBF;
                        else if (rMedia.BufferFactor > (Decimal)minBFValue)
                            bufferFactorValue = (Double)rMedia.BufferFactor;
                    }
                }
                // Exactly one value is added per plate position, so valuesList lines up with the
                // row-major index used below.
                valuesList.Add(bufferFactorValue);
            }

            Xlsxwrapper.SetValue(protocolSummary.SheetName, OpenXMLUtil.ColumnNumberToLabel(column),
            uint.Parse(StartRow.ToString()), "Buffer Factor :", null);
            // As in the normalization block, the headers sit on the label row and the grid starts
            // one row below it.
            this.DrawWellplateHeadersAt(groupLayout.SheetName, groupLayout.StartColumn, rowBase);

            int wellColumnBase = OpenXMLUtil.ColumnLabelToNumber(groupLayout.StartColumn);
            UInt32 wellRowBase = (UInt32)StartRow;
            for (UInt32 row = 1; row <= Service.Assay.Plate.RowCount; row++)
            {
                for (int col = 1; col <= Service.Assay.Plate.ColumnCount; col++)
                {
                    // Same row-major index as the resolving loop, so each grid cell reads the
                    // value resolved for its own well.
                    Int32 index = (Int32)(Service.Assay.Plate.ColumnCount * ((Int64)(row - 1)) + (col - 1));
                    try
                    {
                        String columnLabel = OpenXMLUtil.ColumnNumberToLabel(
                            (col + wellColumnBase));
                        // A resolved factor of exactly zero, for instance from a zero default or a
                        // zero assay factor, is written as N/A text instead of a number.
                        if (valuesList[index] == 0.0)
                        {
                            Xlsxwrapper.SetValue(groupLayout.SheetName, columnLabel, row + wellRowBase, "N/A",
                                                 StyleMap["GRID_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.SetValue(groupLayout.SheetName, columnLabel, row + wellRowBase,
                                                 valuesList[index],
                                                 StyleMap["NERD_STYLE_GRID"]);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The per-cell catch keeps one bad position from stopping the rest of the
                        // grid.
                        TraceHelper.WriteError("WriteBufferFactorSettingsException at {0}, {1}: {2}\r\n{3}", wellRowBase + row,
                                               wellColumnBase + col, ex.Message, ex.StackTrace.ToString());
                    }
                }
            }
            // StartRow ends on the last grid row, the label row plus RowCount.
            StartRow = StartRow + Service.Assay.Plate.RowCount;
        }

        /// <summary>
        /// Writes the buffer capacity block in the same layout as the buffer factor block: title,
        /// blank row, label, then a plate grid where zero shows as N/A.
        /// </summary>
        protected void WriteBufferCapacitySettings(ref int StartRow)
        {
            if (Service.Assay.AssayDataSet == null)
                return;

            int column = 1;

            var protocolSummary = Xlsxwrapper.GetDefinedNameByKey("PROTOCOL_SUMMARY_LZ");
            Xlsxwrapper.SetValue(protocolSummary.SheetName, OpenXMLUtil.ColumnNumberToLabel(column),
                                 uint.Parse(StartRow.ToString()), "Buffer Capacity Settings", StyleMap["BOLD_STYLE"]);
            StartRow = StartRow + 2;
            var groupLayout = Xlsxwrapper.GetDefinedNameByKey("GROUP_LAYOUT_LZ");
            UInt32 rowBase = (UInt32)StartRow;

            // first, get buffer capacity data
            var valuesList = new List<double>();
            // Every position starts at the assay's default capacity, so null wells and wells with
            // no other source keep it.
            for (Int32 index = 0; index < Service.Assay.Plate.RowCount * Service.Assay.Plate.ColumnCount; index++)
            {
                valuesList.Add(Service.Assay.DefaultBufferCapacity);
            }

            // Wells must hold at least RowCount * ColumnCount entries, and this loop has no try
            // around it.
            for (Int32 index = 0; index < Service.Assay.Plate.RowCount * Service.Assay.Plate.ColumnCount; index++)
            {
                Well well = Service.Assay.Plate.Wells[index];
                if (well != null)
                {
                    if (well.IsBackground)
                    {
                        // Background wells take any stored capacity, including zero or a negative
                        // value, because only HasValue is tested. Unlike the buffer factor, there
                        // is no assay-level fallback.
                        if (well.BufferCapacity.HasValue)
                            valuesList[index] = well.BufferCapacity.Value;
                    }
                    else if (well.ParentGroup != null &&
                             well.ParentGroup?.RunningMediaCondition != null &&
                            well.ParentGroup.RunningMediaCondition.RunningMedia != null &&
                            well.ParentGroup.RunningMediaCondition.RunningMedia.Count > 0)
                    {
                        // Other wells take the capacity of the first running media only when it is
                        // above zero; otherwise the default stays.
                        XFeMedia rMedia = well.ParentGroup.RunningMediaCondition.RunningMedia[0];
                        if (rMedia.BufferCapacity > (Decimal)0.0)
                            valuesList[index] = (Double)rMedia.BufferCapacity;
                    }
                }
            }

            Xlsxwrapper.SetValue(protocolSummary.SheetName, OpenXMLUtil.ColumnNumberToLabel(column),
            uint.Parse(StartRow.ToString()), "Buffer Capacity :", null);
            this.DrawWellplateHeadersAt(groupLayout.SheetName, groupLayout.StartColumn, rowBase);

            int wellColumnBase = OpenXMLUtil.ColumnLabelToNumber(groupLayout.StartColumn);
            UInt32 wellRowBase = (UInt32)StartRow;
            for (UInt32 row = 1; row <= Service.Assay.Plate.RowCount; row++)
            {
                for (int col = 1; col <= Service.Assay.Plate.ColumnCount; col++)
                {
                    Int32 index = (Int32)(Service.Assay.Plate.ColumnCount * ((Int64)(row - 1)) + (col - 1));
                    try
                    {
                        String columnLabel = OpenXMLUtil.ColumnNumberToLabel(
                            (col + wellColumnBase));
                        // Zero, whether stored on a background well or coming from the default, is
                        // shown as N/A.
                        if (valuesList[index] == 0.0)
                        {
                            Xlsxwrapper.SetValue(groupLayout.SheetName, columnLabel, row + wellRowBase, "N/A",
                                                 StyleMap["GRID_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.SetValue(groupLayout.SheetName, columnLabel, row + wellRowBase,
                                                 valuesList[index],
                                                 StyleMap["NERD_STYLE_GRID"]);
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.WriteError("WriteBufferCapacitySettings; Exception at {0}, {1}: {2}\r\n{3}", wellRowBase + row,
                                               wellColumnBase + col, ex.Message, ex.StackTrace.ToString());
                    }
                }
            }
            // StartRow ends on the last grid row, matching the other grid blocks.
            StartRow = StartRow + Service.Assay.Plate.RowCount;
        }

        /// <summary>
        /// Writes a bold Notes title, then the assay notes as plain text with one line per row,
        /// followed by any data QC notes. If Notes is null nothing is written at all, even when
        /// data QC notes exist. If both are empty, only the title is written.
        /// </summary>
        protected void WriteNotes(ref int StartRow)
        {
            if (Service.Assay.AssayDataSet == null)
                return;

            if (Service.Assay.Notes == null)
                return;

            int column = 1;
            var protocolSummary = Xlsxwrapper.GetDefinedNameByKey("PROTOCOL_SUMMARY_LZ");
            Xlsxwrapper.SetValue(protocolSummary.SheetName, OpenXMLUtil.ColumnNumberToLabel(column),
                                 uint.Parse(StartRow.ToString()), "Notes", StyleMap["BOLD_STYLE"]);
            StartRow = StartRow + 1;

            if (Service.Assay.Notes.Length > 0 || Service.Assay.DataQCNotes?.Length > 0)
            {
                // The RichTextBox serves only to turn RTF notes into plain text; when assigning
                // the RTF throws, the raw notes string is used instead.
                RichTextBox rtbTemp = new RichTextBox();
                String notes = "";
                if (Service.Assay.Notes.Length > 0)
                {
                    try
                    {
                        rtbTemp.Rtf = Service.Assay.Notes;
                        notes = rtbTemp.Text;
                    }
                    catch
                    {
                        notes = Service.Assay.Notes;
                    }
                }
                // append dataQC notes
                if (Service.Assay.DataQCNotes != null &&
                    Service.Assay.DataQCNotes.Length > 0)
                {
                    // Data QC notes follow a '<Data QC>' marker line. Example: notes 'a\nb' with
                    // QC notes 'c' give 'a\nb\n<Data QC>\nc', which is four rows; with empty notes
                    // the first row is blank.
                    string DataQCNotesAdd = "\n<Data QC>\n";
                    DataQCNotesAdd += Service.Assay.DataQCNotes;
                    notes = notes + DataQCNotesAdd;
                }

                // notes can be empty here when the RTF holds no text and there are no QC notes;
                // then no rows are added.
                if (notes.Length > 0)
                {
                    // Splitting on '\n' alone leaves any '\r' at the ends of lines; the
                    // control-character filter below strips it, along with tabs.
                    String[] lines = notes.Split('\n');
                    for (Int32 i = 0; i < lines.Length; i++)
                    {
                        string CleanLine = new string(lines[i].Where(c => !char.IsControl(c)).ToArray());
                        Xlsxwrapper.SetValue(protocolSummary.SheetName, OpenXMLUtil.ColumnNumberToLabel(column),
                                         uint.Parse((StartRow + i).ToString()), CleanLine, null);
                    }
                    // Unlike the grid methods, StartRow ends one row past the last note line.
                    StartRow = StartRow + lines.Length;
                }
            }
        }

        /// <summary>
        /// Builds the inputs for the group strategy table. These are the non-background groups that
        /// own at least one well, and a four-flag list marking which ports hold contents in any of
        /// those groups. It then writes the header and the data rows.
        /// </summary>
        protected void WriteGroupStrategies(ref int StartRow)
        {
            List<WellGroup> groupsWType = new List<WellGroup>();
            foreach (WellGroup g in Service.Assay.Groups)
            {
                // Wells are matched to the group by its ordinal through AssayHelper; groups with
                // no wells and background groups are left out.
                if (AssayHelper.GetWellsForGroup(Service.Assay, g.Ordinal).Count > 0
                        && !g.IsBackground)
                {
                    groupsWType.Add(g);
                }
            }

            // Flags are indexed 0 to 3 for ports A to D and start as false.
            List<Boolean> portsHasData = new List<Boolean>();
            for (int i = 0; i < 4; i++)
            {
                portsHasData.Add(false);
            }
            foreach (WellGroup g in groupsWType)
            {
                // Groups without an injection condition, or with no injections, set no flags.
                if (g.InjectionCondition != null &&
                    g.InjectionCondition.Injections != null &&
                    g.InjectionCondition.Injections.Count > 0)
                {
                    // A port is flagged only when an injection at it has at least one content
                    // entry; injections with empty contents leave the flag untouched.
                    foreach (PortInjection pi in g.InjectionCondition.Injections)
                    {
                        if (pi.Port.PortLocation == PortLocations.A && pi.PortContents.Count > 0)
                        {
                            portsHasData[0] = true;
                        }
                        else if (pi.Port.PortLocation == PortLocations.B && pi.PortContents.Count > 0)
                        {
                            portsHasData[1] = true;
                        }
                        else if (pi.Port.PortLocation == PortLocations.C && pi.PortContents.Count > 0)
                        {
                            portsHasData[2] = true;
                        }
                        else if (pi.Port.PortLocation == PortLocations.D && pi.PortContents.Count > 0)
                        {
                            portsHasData[3] = true;
                        }
                    }
                }
            }

            // Group strategies
            WriteGroupStrategiesHeader(ref StartRow, portsHasData);
            // The header must be written first: it advances StartRow by three, so the data rows
            // start below it.
            WriteGroupStrategiesData(ref StartRow, groupsWType, portsHasData);
        }

        /// <summary>
        /// Writes the three header rows of the group strategy table, from StartRow to StartRow + 2,
        /// on the protocol summary sheet. Column layout: 1 is Group, 2 is the group Name, 3 to 26
        /// are four port blocks of six columns, 27 to 32 are Pretreatment, 33 and 34 are Media, 35
        /// and 36 are Cells. Titles go into merged ranges, and the other cells of each range get an
        /// empty value in the same style.
        /// </summary>
        protected void WriteGroupStrategiesHeader(ref int StartRow, List<Boolean> Ports)
        {
            var protocolSummary =
                Xlsxwrapper.GetDefinedNameByKey("PROTOCOL_SUMMARY_LZ");
            // Group Header
            Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                StartRow, 1, StartRow + 2, 1);
            // merge or not
            Xlsxwrapper.SetValue(protocolSummary.SheetName,
                OpenXMLUtil.ColumnNumberToLabel(1), (UInt16)StartRow,
                "Group", StyleMap["THICK_BORDER_GRID_TITLE"]);
            // The extra Group text and the blank third cell sit inside the three-row merge above
            // and only carry its border style.
            Xlsxwrapper.SetValue(protocolSummary.SheetName,
                OpenXMLUtil.ColumnNumberToLabel(1), (UInt16)(StartRow + 1),
                "Group", StyleMap["THICK_BORDER_GRID_TITLE"]);
            Xlsxwrapper.SetValue(protocolSummary.SheetName,
                OpenXMLUtil.ColumnNumberToLabel(1), (UInt16)(StartRow + 2),
                "", StyleMap["THICK_BORDER_GRID_TITLE"]);

            // Injection Condition Header
            // number of ports
            int numPorts = 4;
            int factorColStart = 2;
            // With four ports of six columns each this is 2 + 24 = 26, the last port column.
            int factorColEnd = 2 + numPorts * 6;
            Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                StartRow, factorColStart, StartRow, factorColEnd);
            // merge or not
            Xlsxwrapper.SetValue(protocolSummary.SheetName,
                OpenXMLUtil.ColumnNumberToLabel(2), (UInt16)StartRow,
                "Injection Strategy", StyleMap["THICK_BORDER_GRID_TITLE2"]);
            // merge or not
            if (numPorts > 0)
            {
                // Blank styled cells fill columns 3 to 26 under the merged Injection Strategy
                // title.
                for (int i = factorColStart + 1; i <= factorColEnd; i++)
                {
                    Xlsxwrapper.SetValue(protocolSummary.SheetName,
                        OpenXMLUtil.ColumnNumberToLabel(i), (UInt16)StartRow,
                        "", StyleMap["THICK_BORDER_GRID_TITLE2"]);
                }
            }
            // Column 2 holds the group name header, merged across the second and third header
            // rows.
            Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                StartRow + 1, 2, StartRow + 2, 2);
            Xlsxwrapper.SetValue(protocolSummary.SheetName,
                OpenXMLUtil.ColumnNumberToLabel(2), (UInt16)(StartRow + 1),
                "Name", StyleMap["THICK_BORDER_GRID_TITLE3"]);
            Xlsxwrapper.SetValue(protocolSummary.SheetName,
                OpenXMLUtil.ColumnNumberToLabel(2), (UInt16)(StartRow + 2),
                "", StyleMap["THICK_BORDER_GRID_TITLE3"]);

            int currentDataColumnIndex;
            // port
            currentDataColumnIndex = 1;
            if (numPorts > 0)
            {
                // Port blocks start at column 3. Each pass writes six sub-headers and advances
                // index by six, so port A covers 3 to 8, B 9 to 14, C 15 to 20 and D 21 to 26.
                int index = 3;

                // Merged Cells
                for (int i = 0; i < 4; i++)
                {
                    // The port title is merged on the second header row, and its sub-headers go on
                    // the third.
                    Xlsxwrapper.MergeCells(protocolSummary.SheetName, StartRow + 1,
                        index, StartRow + 1, index + 4);
                    // Port titles follow the loop counter from 0 for A to 3 for D, the same order
                    // as the flags built by WriteGroupStrategies.
                    string portName = "";
                    if (i == 0)
                        portName = "Port A";
                    else if (i == 1)
                        portName = "Port B";
                    else if (i == 2)
                        portName = "Port C";
                    else if (i == 3)
                        portName = "Port D";
                    Xlsxwrapper.SetValue(protocolSummary.SheetName,
                        OpenXMLUtil.ColumnNumberToLabel(index), (UInt16)(StartRow + 1),
                        portName, StyleMap["THIN_BORDER_GRID_TITLE"]);
                    // set empty value for borders
                    for (int j = index + 1; j <= index + 5; j++)
                    {
                        Xlsxwrapper.SetValue(protocolSummary.SheetName,
                            OpenXMLUtil.ColumnNumberToLabel(j), (UInt16)(StartRow + 1),
                            "", StyleMap["THIN_BORDER_GRID_TITLE"]);
                    }

                    // standard header
                    Xlsxwrapper.SetValue(protocolSummary.SheetName,
                        OpenXMLUtil.ColumnNumberToLabel(index), (UInt16)(StartRow + 2),
                        "Port Name", StyleMap["THIN_BORDER_GRID_TITLE2"]);
                    index = index + 1; // move 1 unit right
                    Xlsxwrapper.SetValue(protocolSummary.SheetName,
                        OpenXMLUtil.ColumnNumberToLabel(index), (UInt16)(StartRow + 2),
                        "Compound", StyleMap["THIN_BORDER_GRID_TITLE2"]);
                    index = index + 1; // move 1 unit right
                    Xlsxwrapper.SetValue(protocolSummary.SheetName,
                        OpenXMLUtil.ColumnNumberToLabel(index), (UInt16)(StartRow + 2),
                        "Concentration", StyleMap["THIN_BORDER_GRID_TITLE2"]);
                    index = index + 1; // move 1 unit right
                    Xlsxwrapper.SetValue(protocolSummary.SheetName,
                        OpenXMLUtil.ColumnNumberToLabel(index), (UInt16)(StartRow + 2),
                        "Unit", StyleMap["THIN_BORDER_GRID_TITLE2"]);
                    index = index + 1; // move 1 unit right
                    Xlsxwrapper.SetValue(protocolSummary.SheetName,
                        OpenXMLUtil.ColumnNumberToLabel(index), (UInt16)(StartRow + 2),
                        "Solvent", StyleMap["THIN_BORDER_GRID_TITLE2"]);
                    index = index + 1; // move 1 unit right
                    Xlsxwrapper.SetValue(protocolSummary.SheetName,
                        OpenXMLUtil.ColumnNumberToLabel(index), (UInt16)(StartRow + 2),
                        "%", StyleMap["THIN_BORDER_GRID_TITLE2"]);
                    index = index + 1; // move 1 unit right
                }

                // After the four blocks, index is 27, the first column past the ports.
                currentDataColumnIndex = index;
                // header for preteatment and media differs slightly
                // pre-treatment
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow, currentDataColumnIndex, StartRow, currentDataColumnIndex + 5);
                // Pretreatment spans six columns, 27 to 32. Each of its sub-headers is merged down
                // across the second and third rows, instead of sitting only on the third row as in
                // the port blocks.
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)StartRow,
                    "Pretreatment", StyleMap["THICK_BORDER_GRID_TITLE2_B"]);
                for (int i = currentDataColumnIndex + 1; i <= currentDataColumnIndex + 5; i++)
                {
                    Xlsxwrapper.SetValue(protocolSummary.SheetName,
                        OpenXMLUtil.ColumnNumberToLabel(i), (UInt16)StartRow,
                        "", StyleMap["THICK_BORDER_GRID_TITLE2_B"]);
                }
                // The third-row cell under each merged sub-header gets a blank value in the same
                // style as the title above it.
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow + 1, currentDataColumnIndex, StartRow + 2, currentDataColumnIndex);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex),
                    (UInt16)(StartRow + 1),
                    "Name", StyleMap["THICK_BORDER_GRID_TITLE3_B"]);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)(StartRow + 2),
                "", StyleMap["THICK_BORDER_GRID_TITLE3_B"]);
                currentDataColumnIndex = currentDataColumnIndex + 1;
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow + 1, currentDataColumnIndex, StartRow + 2, currentDataColumnIndex);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex),
                    (UInt16)(StartRow + 1),
                    "Compound", StyleMap["THICK_BORDER_GRID_TITLE4_B"]);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)(StartRow + 2),
                "", StyleMap["THICK_BORDER_GRID_TITLE4_B"]);
                currentDataColumnIndex = currentDataColumnIndex + 1;
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow + 1, currentDataColumnIndex, StartRow + 2, currentDataColumnIndex);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex),
                    (UInt16)(StartRow + 1),
                    "Concentration", StyleMap["THICK_BORDER_GRID_TITLE4_B"]);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)(StartRow + 2),
                "", StyleMap["THICK_BORDER_GRID_TITLE4_B"]);
                currentDataColumnIndex = currentDataColumnIndex + 1;
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow + 1, currentDataColumnIndex, StartRow + 2, currentDataColumnIndex);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex),
                    (UInt16)(StartRow + 1),
                    "Unit", StyleMap["THICK_BORDER_GRID_TITLE4_B"]);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)(StartRow + 2),
                "", StyleMap["THICK_BORDER_GRID_TITLE4_B"]);
                currentDataColumnIndex = currentDataColumnIndex + 1;
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow + 1, currentDataColumnIndex, StartRow + 2, currentDataColumnIndex);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex),
                    (UInt16)(StartRow + 1),
                    "Solvent", StyleMap["THICK_BORDER_GRID_TITLE4_B"]);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)(StartRow + 2),
                "", StyleMap["THICK_BORDER_GRID_TITLE4_B"]);
                currentDataColumnIndex = currentDataColumnIndex + 1;
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow + 1, currentDataColumnIndex, StartRow + 2, currentDataColumnIndex);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex),
                    (UInt16)(StartRow + 1),
                    "%", StyleMap["THICK_BORDER_GRID_TITLE4_B"]);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)(StartRow + 2),
                "", StyleMap["THICK_BORDER_GRID_TITLE4_B"]);
                // currentDataColumnIndex is now 33, the first column after Pretreatment.
                currentDataColumnIndex = currentDataColumnIndex + 1;
                // media
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow, currentDataColumnIndex, StartRow, currentDataColumnIndex + 1);
                // Media takes two columns, 33 and 34, with Name and Type headers each merged over
                // two rows.
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)StartRow,
                    "Media", StyleMap["THICK_BORDER_GRID_TITLE2_C"]);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex + 1),
                    (UInt16)StartRow,
                    "", StyleMap["THICK_BORDER_GRID_TITLE2_C"]);
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow + 1, currentDataColumnIndex, StartRow + 2, currentDataColumnIndex);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex),
                    (UInt16)(StartRow + 1),
                    "Name", StyleMap["THICK_BORDER_GRID_TITLE3_C"]);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)(StartRow + 2),
                "", StyleMap["THICK_BORDER_GRID_TITLE3_C"]);
                currentDataColumnIndex = currentDataColumnIndex + 1;
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow + 1, currentDataColumnIndex, StartRow + 2, currentDataColumnIndex);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex),
                    (UInt16)(StartRow + 1),
                    "Type", StyleMap["THICK_BORDER_GRID_TITLE4_C"]);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)(StartRow + 2),
                "", StyleMap["THICK_BORDER_GRID_TITLE4_C"]);
                currentDataColumnIndex = currentDataColumnIndex + 1;
                // cells
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow, currentDataColumnIndex, StartRow, currentDataColumnIndex + 1);
                // Cells uses the same two-column layout at columns 35 and 36.
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)StartRow,
                    "Cells", StyleMap["THICK_BORDER_GRID_TITLE2_D"]);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex + 1),
                    (UInt16)StartRow,
                    "", StyleMap["THICK_BORDER_GRID_TITLE2_D"]);
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow + 1, currentDataColumnIndex, StartRow + 2, currentDataColumnIndex);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex),
                    (UInt16)(StartRow + 1),
                    "Name", StyleMap["THICK_BORDER_GRID_TITLE3_D"]);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)(StartRow + 2),
                "", StyleMap["THICK_BORDER_GRID_TITLE3_D"]);
                currentDataColumnIndex = currentDataColumnIndex + 1;
                Xlsxwrapper.MergeCells(protocolSummary.SheetName,
                    StartRow + 1, currentDataColumnIndex, StartRow + 2, currentDataColumnIndex);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex),
                    (UInt16)(StartRow + 1),
                    "Type", StyleMap["THICK_BORDER_GRID_TITLE4_D"]);
                Xlsxwrapper.SetValue(protocolSummary.SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentDataColumnIndex), (UInt16)(StartRow + 2),
                "", StyleMap["THICK_BORDER_GRID_TITLE4_D"]);
            }

            // The header always takes three rows, so StartRow moves to the first row below it.
            StartRow = StartRow + 3;
        }
    }
}
