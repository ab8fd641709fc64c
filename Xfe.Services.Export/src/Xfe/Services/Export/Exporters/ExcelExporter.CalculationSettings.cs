/*
 * Writes a block of an assay's calculation settings as label and value rows into the sheet that
 * the defined name PROTOCOL_SUMMARY_LZ points to, starting at a row the caller gives. Labels go in
 * the first column and values in the second; the pH gain equation is the exception and spreads
 * four coefficients across columns two to five. StartRow is passed by reference and advanced as
 * rows are written, with double steps leaving one blank row before the O2 and pH section headers,
 * so the caller can keep writing below the block. Which rows appear depends on the O2 calculation
 * method, the OCR and ECAR rate techniques and the service's PPR flag, and each choice is a switch
 * or if branch that writes its own rows. Values are read from Service.Assay and its AssayDataSet
 * at call time, and cell formats come from the StyleMap keys BOLD_STYLE, NUMBER_STYLE and
 * NERD_STYLE.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;

namespace Xfe.Services.Export.Exporters
{
    /// <summary>
    /// Excel exporter.
    /// </summary>
    public partial class ExcelExporter : BaseExporter
    {
    #region Protected Methods

        /// <summary>
        /// Writes the calculation settings.
        /// </summary>
        /// <param name="StartRow">The start row.</param>
        protected void WriteCalculationSettings(ref int StartRow)
        {
            // Without an assay data set nothing is written and StartRow goes back to the caller
            // unchanged. Most later reads go through AssayDataSet, so this guard has to run before
            // any write.
            if (Service.Assay.AssayDataSet == null)
                return;

            // Column 1 holds labels and startCol + 1 holds values. Changing this number shifts the
            // whole block sideways, including the pH gain coefficients, which use startCol + 1
            // through startCol + 4.
            var startCol = 1;
            // Only the SheetName of the defined name is used, and every cell below is written to
            // that sheet.
            var reportSummarySheet = Xlsxwrapper.GetDefinedNameByKey("PROTOCOL_SUMMARY_LZ");
            // Each write turns the int row into a uint by formatting it and parsing it back. A
            // negative StartRow makes uint.Parse throw an OverflowException, so callers must pass
            // zero or more. The block title uses BOLD_STYLE.
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Calculation Settings", StyleMap["BOLD_STYLE"]);
            // Most rows are written first and incremented after, so after each increment StartRow
            // names the next empty row.
            StartRow++;

            //Atmospheric Pressure
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Atmospheric Pressure", null);
            // Atmospheric pressure is written as a number with NUMBER_STYLE, taken from the
            // environment modifiers without any conversion.
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure, StyleMap["NUMBER_STYLE"]);
            StartRow++;

            //Background Correction
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Background Correction", null);
            // Background correction is a flag on the service, not a data-set value, and it is
            // shown as the words Yes or No rather than as a bool.
            if (Service.DoBackgroundCorrection)
            {
                Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "Yes", null);
            }
            else
            {
                Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "No", null);
            }
            StartRow++;

            //%O2
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "% O2", null);
            // The O2 fraction comes from the environment modifiers, the same source as atmospheric
            // pressure.
            var percO2 = Service.Assay.AssayDataSet.EnvironmentDataModifiers.O2Percentage;

            // A stored value of exactly 1.0 is replaced by 0.21 before scaling, and any other
            // value passes through unchanged. A stored 1.0 therefore shows as 21, and a stored
            // 0.05 shows as 5. The comparison is exact, so a value such as 0.9999 is not replaced.
            if (percO2 == 1.0)
                percO2 = 0.21;
            // Multiplying by 100 makes the cell read as a percentage, which matches the % O2
            // label.
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), percO2 * 100, StyleMap["NUMBER_STYLE"]);
            
            // Adding 2 leaves one blank row before the O2 section. Traced from StartRow = 10: rows
            // 10 to 13 hold the title, pressure, background correction and % O2, row 14 stays
            // empty, and the O2 Settings header lands on row 15.
            StartRow += 2;

            // The O2 header uses BOLD_STYLE, like the block title.
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "O2 Settings", StyleMap["BOLD_STYLE"]);
            // The Calculation Method label and the method name share one row. Each case writes its
            // name into the value column before it advances. In the trace this is row 16.
            StartRow++;
            //Calc Method - Common
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Calculation Method", null);

            // Only KSV, AKOS and LEAP write rows here. Any other method leaves just the label with
            // an empty value, and StartRow stays on that row, so the += 2 after the switch still
            // produces one blank row.
            switch (Service.Assay.AssayDataSet.O2DataModifiers.O2CalculationMethod)
            {
                #region Ksv Method

                // KSV writes the method name, ksv, plate volume, leak correction and leak
                // parameter, then the OCR technique and its parameters. Continuing the trace,
                // these fill rows 16 to 21 before the technique-specific rows.
                case O2CalculationMethod.KSV:
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "KSV", null);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "ksv", null);
                    // Ksv uses NERD_STYLE, the same style the other Ksv and FO values below use,
                    // rather than NUMBER_STYLE.
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Ksv, StyleMap["NERD_STYLE"]);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Plate Volume", null);
                    // KSV shows O2DataModifiers.PlateVolume. AKOS and LEAP show
                    // Plate.ChamberVolume instead, under the label Pseudo Volume.
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.PlateVolume, StyleMap["NUMBER_STYLE"]);
                    StartRow++;

                    //Leak
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Leak Correction", null);
                    // The leak-correction setting is written as its ToString text, not as Yes or
                    // No like background correction.
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.DoKsvLeakCorrection.ToString(), null);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Leak Parameter", null);
                    // No increment follows this write directly; the increment after the Rate
                    // Modifier comment moves on to the OCR technique row.
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.KsvLeakParameter, StyleMap["NUMBER_STYLE"]);

                    //Rate Modifier
                    StartRow++;
                    // As with Calculation Method, the technique label and the technique name share
                    // one row, which is row 21 in the trace.
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "OCR Technique", null);
                    // Each technique writes its name, then Edge Offset on the next row. Fix Delta
                    // adds a Delta row and 2 Points adds an Average row, while Line Fit has only
                    // the offset. Any other technique leaves the value cell empty and writes no
                    // parameter rows.
                    switch (Service.Assay.AssayDataSet.O2DataModifiers.RateModifier.Technique)
                    {
                        // Fix Delta uses three rows: the name, Edge Offset and Delta.
                        case RateTechnique.FixDelta:
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "Fix Delta", null);
                            StartRow++;
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Edge Offset", null);
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.RateModifier.Offset, StyleMap["NUMBER_STYLE"]);
                            StartRow++;
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Delta", null);
                            // The case ends without advancing, so StartRow is left on the last
                            // written row. The outer break and the += 2 after the switch then
                            // leave one blank row: in the trace Delta sits on row 23, row 24 is
                            // empty and pH Settings lands on row 25.
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.RateModifier.Delta, StyleMap["NUMBER_STYLE"]);
                            break;

                        case RateTechnique.LineFit:
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "Line Fit", null);
                            StartRow++;
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Edge Offset", null);
                            // Line Fit stops after the offset row, so this branch ends one row
                            // earlier than Fix Delta or 2 Points.
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.RateModifier.Offset, StyleMap["NUMBER_STYLE"]);
                         
                           
                            break;

                        case RateTechnique.TwoPoints:
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "2 Points", null);
                            StartRow++;
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Edge Offset", null);
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.RateModifier.Offset, StyleMap["NUMBER_STYLE"]);
                            StartRow++;
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Average", null);
                            // 2 Points records the rate modifier's Average in the place where Fix
                            // Delta records Delta.
                            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.RateModifier.Average, StyleMap["NUMBER_STYLE"]);
                            break;
                    }

                    break;

                #endregion Ksv Method

                #region AKOS Method

                // From the method row on, AKOS writes eleven rows: the name, ksv, the
                // temperature-correction flag, corrected ksv, calculated FO, pseudo volume and
                // five plate values. It has no leak-correction or OCR technique rows.
                case O2CalculationMethod.AKOS:
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "AKOS", null);
                    StartRow++;
                    //Ksv
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "ksv", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Ksv, StyleMap["NERD_STYLE"]);
                    StartRow++;

                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Ksv Temp Correction", null);
                    // DoKsvTempCorrection is also tested as a condition just below, so this writes
                    // its bool text, True or False.
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection.ToString(), null);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Corrected Ksv", null);
                    // The Corrected Ksv row always holds a number. It shows the corrected value
                    // when temperature correction is on and otherwise repeats the plain Ksv, so
                    // with correction off the ksv and Corrected Ksv rows show the same value.
                    if (Service.Assay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection)
                        Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.CorrectedKsv, StyleMap["NERD_STYLE"]);
                    else
                        Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Ksv, StyleMap["NERD_STYLE"]);

                    StartRow++;
                    //Calc FO
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Calculated FO", null);
                    // FO is written with NERD_STYLE, the same as the Ksv values.
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.FO, StyleMap["NERD_STYLE"]);
                    StartRow++;
                    //Plate Volume
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Pseudo Volume", null);
                    // The pseudo volume comes from the plate object's ChamberVolume, not from the
                    // PlateVolume that the KSV branch and the pH section show.
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Plate.ChamberVolume, StyleMap["NUMBER_STYLE"]);
                    StartRow++;

                    //Plate
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "TAC", null);
                    // The five plate rows TAC, TAW, TW, TC and TP take the plate's TauAC, TauAW,
                    // TauW, TauC and TauP in that order, each with NUMBER_STYLE.
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Plate.TauAC, StyleMap["NUMBER_STYLE"]);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "TAW", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Plate.TauAW, StyleMap["NUMBER_STYLE"]);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "TW", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Plate.TauW, StyleMap["NUMBER_STYLE"]);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "TC", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Plate.TauC, StyleMap["NUMBER_STYLE"]);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "TP", null);
                    // TP is the last AKOS row and has no increment after it, so the += 2 after the
                    // switch leaves exactly one blank row.
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Plate.TauP, StyleMap["NUMBER_STYLE"]);

                    break;

                #endregion AKOS Method

                #region LEAP Method

                // LEAP writes the same eleven rows as AKOS from the same O2DataModifiers fields
                // and differs only in the method name. The two branches are separate copies, so
                // editing one does not change the other.
                case O2CalculationMethod.LEAP:

                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "LEAP", null);
                    StartRow++;
                    //Ksv
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "ksv", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Ksv, StyleMap["NERD_STYLE"]);
                    StartRow++;

                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Ksv Temp Correction", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection.ToString(), null);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Corrected Ksv", null);
                    // This uses the same rule as AKOS: the corrected Ksv when temperature
                    // correction is on, otherwise the plain Ksv.
                    if (Service.Assay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection)
                        Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.CorrectedKsv, StyleMap["NERD_STYLE"]);
                    else
                        Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Ksv, StyleMap["NERD_STYLE"]);

                    StartRow++;
                    //Calc FO
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Calculated FO", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.FO, StyleMap["NERD_STYLE"]);
                    StartRow++;
                    //Plate Volume
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Pseudo Volume", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Plate.ChamberVolume, StyleMap["NUMBER_STYLE"]);
                    StartRow++;
                    //Plate
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "TAC", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Plate.TauAC, StyleMap["NUMBER_STYLE"]);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "TAW", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Plate.TauAW, StyleMap["NUMBER_STYLE"]);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "TW", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Plate.TauW, StyleMap["NUMBER_STYLE"]);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "TC", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Plate.TauC, StyleMap["NUMBER_STYLE"]);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "TP", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.Plate.TauP, StyleMap["NUMBER_STYLE"]);

                    // As in AKOS, the branch ends on the TP row without advancing.
                    break;

                #endregion LEAP Method
            }

            // Stepping two rows past the last written row leaves one blank row before the pH
            // section, whichever O2 branch ran.
            StartRow += 2;
            // The pH header uses BOLD_STYLE, like the other section headers.
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "pH Settings", StyleMap["BOLD_STYLE"]);
            StartRow++;
            //Gain Eq
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Gain Equation", null);
            // The pH calibration is looked up by the literal key "pH", so the data set needs that
            // entry for the gain-equation row and everything after it to be written.
            var analyteCalibration = Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"];
            // The coefficients C1 to C4 sit side by side on the Gain Equation row, from startCol +
            // 1 through startCol + 4, all with NERD_STYLE. This is the only row in the block that
            // uses more than two columns.
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), analyteCalibration.GainEquation.C1, StyleMap["NERD_STYLE"]);
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 2), uint.Parse(StartRow.ToString()), analyteCalibration.GainEquation.C2, StyleMap["NERD_STYLE"]);
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 3), uint.Parse(StartRow.ToString()), analyteCalibration.GainEquation.C3, StyleMap["NERD_STYLE"]);
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 4), uint.Parse(StartRow.ToString()), analyteCalibration.GainEquation.C4, StyleMap["NERD_STYLE"]);
            StartRow++;
            //ECAR Technique
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "ECAR Technique", null);

            // This switch mirrors the OCR one above but reads pHDataModifiers.RateModifier, so the
            // ECAR and OCR techniques can differ. Each technique writes the same rows it does for
            // OCR.
            switch (Service.Assay.AssayDataSet.pHDataModifiers.RateModifier.Technique)
            {
                case RateTechnique.FixDelta:
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "Fix Delta", null);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Edge Offset", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.pHDataModifiers.RateModifier.Offset, StyleMap["NUMBER_STYLE"]);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Delta", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.pHDataModifiers.RateModifier.Delta, StyleMap["NUMBER_STYLE"]);
                    // As in the OCR switch, each case stops on its last written row; the increment
                    // after the switch moves on to the Temperature Gain Correction row.
                    break;

                case RateTechnique.LineFit:
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "Line Fit", null);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Edge Offset", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.pHDataModifiers.RateModifier.Offset, StyleMap["NUMBER_STYLE"]);
                    break;

                case RateTechnique.TwoPoints:
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "2 Points", null);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Edge Offset", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.pHDataModifiers.RateModifier.Offset, StyleMap["NUMBER_STYLE"]);
                    StartRow++;
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Average", null);
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.pHDataModifiers.RateModifier.Average, StyleMap["NUMBER_STYLE"]);
                    break;
            }
            // Only one step is taken here, unlike at the end of the O2 section, so no blank row
            // separates the ECAR rows from Temperature Gain Correction.
            StartRow++;
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Temperature Gain Correction", null);
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.pHDataModifiers.DoTemperatureGainCorrection.ToString(), null);
            // This moves past the temperature row, and the next header follows directly, with no
            // blank row.
            StartRow++;
            // WehavePPRratedata chooses between two layouts. With PPR data the header is Proton
            // Flux Settings with a buffer capacity, and the block ends with a fixed PPR technique
            // and offset. Without it the header is Proton Efflux Settings with a buffer factor,
            // and the block ends with kVol. The same flag is tested again below, so both parts
            // follow the same choice within one call.
            if (Service.WehavePPRratedata)
            {
                Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Proton Flux Settings", StyleMap["BOLD_STYLE"]);
                StartRow++;
                //Buffer Capacity
                Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Default Buffer Capacity", null);
                // A buffer capacity of exactly zero is shown as the text N/A instead of a number.
                // Any other value, including a negative one, is written as a number with
                // NERD_STYLE.
                if (Service.Assay.DefaultBufferCapacity == 0)
                {
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "N/A", null);
                }
                else
                {
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.DefaultBufferCapacity, StyleMap["NERD_STYLE"]);
                }
            }
            else
            {
                Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Proton Efflux Settings", StyleMap["BOLD_STYLE"]);
                StartRow++;
                //Buffer Factor
                Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Default Buffer Factor", null);
                // The same rule applies to the default buffer factor: exactly zero becomes N/A,
                // and anything else is written with NERD_STYLE.
                if (Service.Assay.DefaultBufferFactor == 0)
                {
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "N/A", null);
                }
                else
                {
                    Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.DefaultBufferFactor, StyleMap["NERD_STYLE"]);
                }
            }

            // Both branches leave StartRow on their buffer row, so this step moves on to the
            // Calibration pH row.
            StartRow++;
            //Cal pH
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Calibration pH", null);
            // Calibration pH and the buffer defaults are read from Service.Assay itself, not from
            // AssayDataSet.
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.DefaultCalibrationPH, StyleMap["NERD_STYLE"]);
            StartRow++;
            //Plate Volume
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Plate Volume", null);
            // The pH section's Plate Volume shows O2DataModifiers.PlateVolume again, the same
            // value the KSV branch shows.
            Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.O2DataModifiers.PlateVolume, StyleMap["NUMBER_STYLE"]);
            StartRow++;

            if (Service.WehavePPRratedata)
            {
                // With PPR data the technique cell always holds the constant text Fix, and only
                // the PPR offset from pHDataModifiers is exported after it.
                Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "PPR Technique", null);
                Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), "Fix", null);
                StartRow++;
                Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "Offset", null);
                // No increment follows, so on this path StartRow returns to the caller pointing at
                // the Offset row. The kVol path instead returns it one past the kVol row.
                Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), Service.Assay.AssayDataSet.pHDataModifiers.PPROffset, StyleMap["NUMBER_STYLE"]);
            }
            else
            {
                Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol), uint.Parse(StartRow.ToString()), "kVol", null);

                // A kVol of zero or below in the plate data is replaced by the value looked up
                // from the plate type, or by the calculation's default 1.41 when the lookup fails.
                // The exported number is therefore always the one actually used, never the stored
                // non-positive value.
                var kVol = MIRONO.Client.Domain.Assay.AssayHelper.GetKVolume(Service.Assay, () => PlateService);
                // GetKVolume receives the assay and a lambda returning PlateService rather than
                // the service itself. Its result is written with NUMBER_STYLE.
                Xlsxwrapper.SetValue(reportSummarySheet.SheetName, MIRONO.Infrastructure.OpenXMLUtil.ColumnNumberToLabel(startCol + 1), uint.Parse(StartRow.ToString()), kVol, StyleMap["NUMBER_STYLE"]);
                // This increment leaves StartRow one past the kVol row when control returns to the
                // caller.
                StartRow++;
            }
        }

    #endregion Protected Methods
    }
}
