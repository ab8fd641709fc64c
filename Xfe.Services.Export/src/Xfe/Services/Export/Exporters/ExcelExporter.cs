/*
 * Fills an Excel assay export by copying a workbook template into the caller's memory stream and
 * then writing assay data into cells that it finds through the template's defined names. Export
 * finds and copies the template. DoExport then opens the stream through the OpenXML wrapper,
 * records the plate's well configuration on the shared service, and calls the section writers in a
 * fixed order, passing a row cursor through the settings sections. The workbook is saved in a
 * finally block. Rate data is written four times, once for each view, and the service is
 * reconfigured before each of the last three. Which labels are rewritten and which cells each rate
 * row gets depend on the rate data flags the service reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Update;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using CommonServiceLocator;
using System.Collections.Generic;
using DocumentFormat.OpenXml.Validation;
using System.Diagnostics;
using System.Drawing;
using MIRONO.Client.Domain.Assay.Data;

namespace Xfe.Services.Export.Exporters
{
    public partial class ExcelExporter : BaseExporter
    {
        /// <summary>
        /// Name of the workbook template. Export looks for it under the configured output root, in
        /// a subfolder named after the package id.
        /// </summary>
        const string TEMPLATE_FILE = "AssayExportTemplateRedux.xlsx";
        const double TEMPLATE_VERSION = 1.0;

        MIRONO.Infrastructure.OpenXMLUtil _xlsxwrapper = null;
        IDictionary<string, UInt32Value> _stylemap = null;

        /// <summary>
        /// Passes the optional export service straight to the base class. The methods below read
        /// assay data and flags through Service.
        /// </summary>
        public ExcelExporter(XfeExportService.XfeExportService _e = null) : base(_e){}

        // implementation of Exporting Template
        public override void Export(MemoryStream ms, IPackageContent pkg)
        {
            // Only a ReportGeneratorContentPackage can be exported here, because its Id picks the
            // template folder. Any other package type, or null, ends in the ArgumentException
            // below.
            ReportGeneratorContentPackage package = pkg as ReportGeneratorContentPackage;
            if (package == null)
            {
                throw new ArgumentException("Package");
            }

            // Builds the path as output root, then package id, then template file name. For
            // example, with root R and id P the path is R\P\AssayExportTemplateRedux.xlsx on
            // Windows.
            string templatePath = Path.Combine(ConfigurationService.Get<string>(ConfigurationSetting.CustomerCDROutputPathRoot),
                package.Id, TEMPLATE_FILE);

            // A missing template is traced, shown to the user in an error dialog, and then raised
            // as FileNotFoundException. The stream is left untouched.
            if (!File.Exists(templatePath))
            {
                TraceHelper.WriteError("Missing Excel Template File: " + templatePath);
                ServiceLocator.Current.GetInstance<IDialogService>().ShowError("File Export Error",
                    "Missing Excel Template File: " + templatePath + ". Please contact Agilent Cell Analysis Technical Support.");

                throw new System.IO.FileNotFoundException();
            }
            
            // Copy template to the stream so we can update it
            using (FileStream fs = File.OpenRead(templatePath))
            {
                // The template bytes are written at the stream's current position, so the package
                // starts at the right place only if the caller passes an empty stream.
                fs.CopyTo(ms);
                // Rewinds the stream so that the OpenXML wrapper in DoExport reads the package
                // from its first byte.
                ms.Seek(0, SeekOrigin.Begin);
            }

            // creates the wrapper around the underling stream and then pass along to internal method
            DoExport(ms);
        }

        /// <summary>
        /// Encapsulate the document handler such that the user of the memory stream won't have to deal with it.
        /// Basically, the call to using the SpreadsheetDocument and calling wb.Save() must happen within the
        /// scope of the call itself. And, since this routine knows everything that needs to be done, then...
        /// </summary>
        /// <param name="stream"></param>
        protected virtual void DoExport(MemoryStream stream)
        {
            // The wrapper edits the stream in place. The finally block below saves the workbook
            // before the using block disposes the wrapper, and the edits persist only if the save
            // happens inside this scope.
            using (Xlsxwrapper = new OpenXMLUtil(stream))
            {
                try
                {
                    // set the configuration flag
                    var wellcount = Service.Assay.Plate.ColumnCount * Service.Assay.Plate.RowCount;

                    // Reset before the checks so that no configuration from an earlier export
                    // stays on the shared service. Later writers, such as WriteGroupLayout, read
                    // this value.
                    Service.Wellconfig = WellConfiguration.None;
                    // The well count is columns times rows, so a 4x6 plate gives 24, an 8x12 plate
                    // gives 96, and a 1x8 strip gives 8.
                    if (wellcount == 24)
                    {
                        Service.Wellconfig = WellConfiguration.XFe24;
                    }
                    else if (wellcount == 96)
                    {
                        Service.Wellconfig = WellConfiguration.XFe96;
                    }
                    else if (wellcount == 8)
                    {
                        Service.Wellconfig = WellConfiguration.XFe8;
                    }
                    else
                    {
                        // Any other well count stops the export. The catch block logs the
                        // exception and throws it again, and the finally block still saves the
                        // workbook.
                        throw new ApplicationException(String.Format("Unknown Plate configuration having {0} wells",
                            Service.Assay.Plate.Wells.Count));
                    }

                    // When LoadStyles returns true, the method returns before writing any section.
                    // Because the finally block still runs, the untouched template is still saved
                    // to the stream.
                    if (LoadStyles())
                    {
                        return;
                    }

                    // 1: Read the Data from the assay
                    // --- scope on the wrapper is important! ---
                    WriteAssayConfiguration();
                    // Group information is written before the layout and the protocol.
                    WriteGroupInfo();
                    // The layout writer takes the configuration chosen above, so that
                    // configuration must be set before this call.
                    WriteGroupLayout(Service.Wellconfig);
                    // WriteProtocol returns a row number that becomes the cursor for the sections
                    // that follow. Each section after it gets the cursor by ref and leaves a gap
                    // of two rows before the next one.
                    int datum = WriteProtocol();
                    // 0: Boundaries...
                    datum += 2; // Protocol does a +1, just add 2 here
                    
                    // read calculation if in use
                    if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName != null &&
                        Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.Count > 0)
                    {
                        // Calculation settings are written only when the assay has analyte
                        // calibrations. When there are none, this section and its gap of two rows
                        // are skipped, and the normalization settings move up.
                        WriteCalculationSettings(ref datum);
                        // 0: Boundaries...
                        datum += 2;
                    }

                    // write out the normalization settings
                    WriteNormalizationSettings(ref datum);
                    // 0: Boundaries...
                    datum += 2;
                    //Writing PPR/PER rate data
                    if (Service.WehavePPRratedata == true)
                    {
                        // Only one of the buffer sections is written. Buffer capacity is chosen
                        // when the service reports PPR rate data, and buffer factor otherwise.
                        WriteBufferCapacitySettings(ref datum);
                    }
                    else
                    {
                        WriteBufferFactorSettings(ref datum);
                    }
                    // 0: Boundaries...
                    datum += 2;


                    // write out the notes
                    WriteNotes(ref datum);
                    // 0: Boundaries...
                    datum += 2;

                    // write out the group strategies
                    WriteGroupStrategies(ref datum);

                    // write out the calibration 
                    if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName != null &&
                        Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.Count > 0)
                    {
                        // The same test as for the calculation settings decides whether the
                        // calibration temperature and the O2 and pH calibration data are written.
                        WriteCalibrationTemperature();
                        WriteCalibrationData(CalculationType.O2);
                        WriteCalibrationData(CalculationType.pH);
                    }
                    
                    // Level data and group level data are written to their own named areas and do
                    // not use the row cursor.
                    WriteLevelData();
                    WriteGroupLevelData();
                    // Runs before the rate writers. It rewrites the template's PPR titles to PER
                    // or clears them, depending on the rate data flags.
                    EditPerLabels();//Edits titles and labels as per if ppr or per rates were not found in the assay.
                    
                    
                    // Type 0 is the plain rate view. It runs before any
                    // ConfigureServiceForNormalizationAndBaseline call, so it uses whatever
                    // normalization and baseline state the service already has.
                    WriteRateData();
                    WriteRateGroupData();
                    WriteRatePlates();
                    WriteRateColumns();

                    
                    /* The rate data should print out just as was seen on the UI...
                     * Normal = Norm?TypeInSettings, Baseline = None, Norm - Baselined = Norm?TypeInSettings, Baseline = WhateverEntered, Per = None
                     */
                    //This code writes Normalized data only, if TypeInSettings are not empty i.e not None
                    Service.ConfigureServiceForNormalizationAndBaseline(true, false);
                    // Type 1 is the normalized view. It is written after the service is set to
                    // normalize without a baseline.
                    WriteRateData(1);
                    WriteRateGroupData(1);
                    WriteRatePlates(1);
                    WriteRateColumns(1);

                    //This code writes Baselined data only
                    Service.ConfigureServiceForNormalizationAndBaseline(false, true);
                    // Type 2 is the baselined view. It is written after the service is set to
                    // apply a baseline without normalization.
                    WriteRateData(2);
                    WriteRateGroupData(2);
                    WriteRatePlates(2);
                    WriteRateColumns(2);

                    //Region This code writes both Normalized and Baselined data.
                    Service.ConfigureServiceForNormalizationAndBaseline(true, true);
                    // Type 3 writes the view that is both normalized and baselined. The service is
                    // left in this state after the export.
                    WriteRateData(3);
                    WriteRateGroupData(3);
                    WriteRatePlates(3);
                    WriteRateColumns(3);


                    // The assay export shows the command history, for Test Stand assays.
                    WriteCommandHistory();

                    // The styles sheet stays in the workbook but is hidden. It is not removed, and
                    // it is hidden last, after every writer has run.
                    Xlsxwrapper.HideSheet("styles", true);
                }
                catch (Exception x)
                {
                    // Logs the exception type, message and stack trace before the exception is
                    // thrown again to the caller.
                    TraceHelper.WriteError("DoExport; Error {0}: {1}.\r\n{2}", x.GetType().Name, x.Message,
                        x.StackTrace.ToString());
                    throw x;
                }
                finally
                {
                    // Save away what we've done...
                    if (Xlsxwrapper != null) Xlsxwrapper.Document.WorkbookPart.Workbook.Save();
                }
            }
        }

        /// <summary>
        /// Writes one row per command history entry, starting at the row of INSTRUCTION_NAME_LZ.
        /// Each value goes into the column of its own defined name. Nothing is written when the
        /// history is empty.
        /// </summary>
        protected void WriteCommandHistory()
        {
            if (Service.Assay.AssayDataSet.CommandHistory.Count() > 0)
            {
                // Six defined names give the column for each field. Only the instruction name
                // gives the sheet and the starting row.
                DefinedNameVal toLZ = Xlsxwrapper.GetDefinedNameByKey("INSTRUCTION_NAME_LZ");
                DefinedNameVal commandNameLZ = Xlsxwrapper.GetDefinedNameByKey("COMMAND_NAME_LZ");
                DefinedNameVal commandIndexLZ = Xlsxwrapper.GetDefinedNameByKey("COMMAND_INDEX_LZ");
                DefinedNameVal startTimeLZ = Xlsxwrapper.GetDefinedNameByKey("START_TIME_LZ");
                DefinedNameVal endTimeLZ = Xlsxwrapper.GetDefinedNameByKey("END_TIME_LZ");
                DefinedNameVal completionStatusLZ = Xlsxwrapper.GetDefinedNameByKey("COMPLETION_STATUS_LZ");

                // Every cell goes onto this one sheet, including the cells whose columns come from
                // the other five names.
                string sheetName = toLZ.SheetName;

                // The offset counts entries, so entry n lands n rows below the starting row. With
                // a start row of 10, the third entry goes to row 12.
                uint offset = 0;
                foreach (var cmd in Service.Assay.AssayDataSet.CommandHistory)
                {
                    // StartRow is held as text, so it is parsed on each pass.
                    uint nextRow = uint.Parse(toLZ.StartRow) + offset;

                    Xlsxwrapper.SetValue(sheetName, toLZ.StartColumn, nextRow, cmd.InstructionName);
                    // A null command name is written as an empty string.
                    Xlsxwrapper.SetValue(sheetName, commandNameLZ.StartColumn, nextRow, (cmd.CommandName ?? ""));
                    Xlsxwrapper.SetValue(sheetName, commandIndexLZ.StartColumn, nextRow, cmd.CommandIndex);

                    // Times are built by hand as year/month/day hour:minute, with no zero padding.
                    // A minute of 5 is written as "5", not "05", and seconds are dropped.
                    string dt = cmd.StartTime.Year.ToString() + "/" + cmd.StartTime.Month.ToString() + "/" + cmd.StartTime.Day.ToString() ;
                    dt = dt + " " + cmd.StartTime.Hour.ToString() + ":" +cmd.StartTime.Minute.ToString();
                    Xlsxwrapper.SetValue(sheetName, startTimeLZ.StartColumn, nextRow, dt);

                    // The end time uses the same format as the start time.
                    dt = cmd.EndTime.Year.ToString() + "/" + cmd.EndTime.Month.ToString() + "/" + cmd.EndTime.Day.ToString();
                    dt = dt + " " + cmd.EndTime.Hour.ToString() + ":"+ cmd.EndTime.Minute.ToString();
                    Xlsxwrapper.SetValue(sheetName, endTimeLZ.StartColumn, nextRow, dt);

                    Xlsxwrapper.SetValue(sheetName, completionStatusLZ.StartColumn, nextRow, cmd.CompletionStatus);

                    // Advances to the next row, one row per entry.
                    offset++;
                }
            }
        }

        //Edits titles and labels as per if ppr or per rates were not found in the assay.
        protected void EditPerLabels()
        {
            // Sixteen defined names mark the PPR titles and labels on the rate sheets. Each gives
            // a sheet name, a start column and a start row.
            DefinedNameVal pprRate_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_TITLE");
            DefinedNameVal pprRateGroups_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_GROUPS_TITLE");
            DefinedNameVal pprRatePlates_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_PLATES_LABEL");
            DefinedNameVal pprRateColumns_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_COLS_LABEL");
            DefinedNameVal pprRateMeasurement_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_N");
            DefinedNameVal pprRateGroups_MeasurementTitle = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_GROUP_N");
            DefinedNameVal pprRatePlates_MeasurementTitle = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_NPLATES_LABEL");
            DefinedNameVal pprRateColumns_MeasurementTitle = Xlsxwrapper.GetDefinedNameByKey("PPR_NRATE_COLS_LABEL");
            DefinedNameVal pprRateBase_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_DATA_BL");
            DefinedNameVal pprRateBaseGroups_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_GROUP_BL");
            DefinedNameVal pprRateBasePlates_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_BLPLATES_LABEL");
            DefinedNameVal pprRateBaseColumns_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_BLRATE_COLS_LABEL");
            DefinedNameVal pprNRateBase_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_DATA_NBL");
            DefinedNameVal pprNRateBaseGroups_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_DATA_GROUP_NBL");
            DefinedNameVal pprNRateBasePlates_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_NBLPLATES_LABEL");
            DefinedNameVal pprNRateBaseColumns_Title = Xlsxwrapper.GetDefinedNameByKey("PPR_NBLRATE_COLS_LABEL");

            // The sheet names are taken from each defined name so that each label is written on
            // the sheet where the template puts it.
            string pprRateTitle = pprRate_Title.SheetName;
            string pprRateGroupsTitle = pprRateGroups_Title.SheetName;
            string pprRatePlatesTitle = pprRatePlates_Title.SheetName;
            string pprRateColumnsTitle = pprRateColumns_Title.SheetName;
            string pprRateMeasurementTitle = pprRateMeasurement_Title.SheetName;
            string pprRateGroupsMeasurementTitle = pprRateGroups_MeasurementTitle.SheetName;
            string pprRatePlatesMeasurementTitle = pprRatePlates_MeasurementTitle.SheetName;
            string pprRateColumnsMeasurementTitle = pprRateColumns_MeasurementTitle.SheetName;
            string pprRateBaseTitle = pprRateBase_Title.SheetName;
            string pprRateBaseGroupsTitle = pprRateBaseGroups_Title.SheetName;
            string pprRateBasePlatesTitle = pprRateBasePlates_Title.SheetName;
            string pprRateBaseColumnsTitle = pprRateBaseColumns_Title.SheetName;
            string pprNRateBaseTitle = pprNRateBase_Title.SheetName;
            string pprNRateBaseGroupsTitle = pprNRateBaseGroups_Title.SheetName;
            string pprNRateBasePlatesTitle = pprNRateBasePlates_Title.SheetName;
            string pprNRateBaseColumnsTitle = pprNRateBaseColumns_Title.SheetName;
            

            // Columns are converted from letters to numbers here and back to letters in the
            // SetValue calls below, so the label cell stays in the column named in the template.
            int pprRate_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprRate_Title.StartColumn);
            int pprRateGroups_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprRateGroups_Title.StartColumn);
            int pprRatePlates_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprRatePlates_Title.StartColumn);
            int pprRateColumns_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprRateColumns_Title.StartColumn);
            int pprRateMeasurement_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprRateMeasurement_Title.StartColumn);
            int pprRateGroups_MeasurementTitleCol = OpenXMLUtil.ColumnLabelToNumber(pprRateGroups_MeasurementTitle.StartColumn);
            int pprRatePlates_MeasurementTitleCol = OpenXMLUtil.ColumnLabelToNumber(pprRatePlates_MeasurementTitle.StartColumn);
            int pprRateColumns_MeasurementTitleCol = OpenXMLUtil.ColumnLabelToNumber(pprRateColumns_MeasurementTitle.StartColumn);
            int pprRateBase_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprRateBase_Title.StartColumn);
            int pprRateBaseGroups_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprRateBaseGroups_Title.StartColumn);
            int pprRateBasePlates_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprRateBasePlates_Title.StartColumn);
            int pprRateBaseColumns_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprRateBaseColumns_Title.StartColumn);
            int pprNRateBase_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprNRateBase_Title.StartColumn);
            int pprNRateBaseGroups_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprNRateBaseGroups_Title.StartColumn);
            int pprNRateBasePlates_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprNRateBasePlates_Title.StartColumn);
            int pprNRateBaseColumns_TitleCol = OpenXMLUtil.ColumnLabelToNumber(pprNRateBaseColumns_Title.StartColumn);

            // Runs when PER data is present, or when PPR data is absent. When PPR data is present
            // and PER data is absent, neither block runs and the template's own text stays.
            if(Service.WehavePERratedata == true || Service.WehavePPRratedata == false)
            {
                //Setting titles and labels as required with new PER naming convention as per the data being present
                Xlsxwrapper.SetValue(pprRateTitle, OpenXMLUtil.ColumnNumberToLabel(pprRate_TitleCol), uint.Parse(pprRate_Title.StartRow), "PER");
                Xlsxwrapper.SetValue(pprRateGroupsTitle, OpenXMLUtil.ColumnNumberToLabel(pprRateGroups_TitleCol), uint.Parse(pprRateGroups_Title.StartRow), "PER");
                Xlsxwrapper.SetValue(pprRatePlatesTitle, OpenXMLUtil.ColumnNumberToLabel(pprRatePlates_TitleCol), uint.Parse(pprRatePlates_Title.StartRow), "PER Data");
                Xlsxwrapper.SetValue(pprRateColumnsTitle, OpenXMLUtil.ColumnNumberToLabel(pprRateColumns_TitleCol), uint.Parse(pprRateColumns_Title.StartRow), "PER Data");
                Xlsxwrapper.SetValue(pprRatePlatesMeasurementTitle, OpenXMLUtil.ColumnNumberToLabel(pprRatePlates_MeasurementTitleCol), uint.Parse(pprRatePlates_MeasurementTitle.StartRow), "PER Data");
                Xlsxwrapper.SetValue(pprNRateBasePlatesTitle, OpenXMLUtil.ColumnNumberToLabel(pprNRateBasePlates_TitleCol), uint.Parse(pprNRateBasePlates_Title.StartRow), "PER Data");
                Xlsxwrapper.SetValue(pprRateBasePlatesTitle, OpenXMLUtil.ColumnNumberToLabel(pprRateBasePlates_TitleCol), uint.Parse(pprRateBasePlates_Title.StartRow), "PER Data");
                Xlsxwrapper.SetValue(pprRateColumnsMeasurementTitle, OpenXMLUtil.ColumnNumberToLabel(pprRateColumns_MeasurementTitleCol), uint.Parse(pprRateColumns_MeasurementTitle.StartRow), "PER Data");
                Xlsxwrapper.SetValue(pprNRateBaseColumnsTitle, OpenXMLUtil.ColumnNumberToLabel(pprNRateBaseColumns_TitleCol), uint.Parse(pprNRateBaseColumns_Title.StartRow), "PER Data");
                Xlsxwrapper.SetValue(pprRateBaseColumnsTitle, OpenXMLUtil.ColumnNumberToLabel(pprRateBaseColumns_TitleCol), uint.Parse(pprRateBaseColumns_Title.StartRow), "PER Data");
                // The measurement titles go one row above the named start row. With a start row of
                // 5, the text is written to row 5 minus 1, which is row 4.
                Xlsxwrapper.SetValue(pprRateMeasurementTitle, pprRateMeasurement_Title.StartColumn, uint.Parse(pprRateMeasurement_Title.StartRow) - 1, "PER");
                Xlsxwrapper.SetValue(pprRateGroupsMeasurementTitle, pprRateGroups_MeasurementTitle.StartColumn, uint.Parse(pprRateGroups_MeasurementTitle.StartRow) - 1, "PER");
                Xlsxwrapper.SetValue(pprNRateBaseGroupsTitle, pprNRateBaseGroups_Title.StartColumn, uint.Parse(pprNRateBaseGroups_Title.StartRow) - 1, "PER");
                Xlsxwrapper.SetValue(pprRateBaseTitle, pprRateBase_Title.StartColumn, uint.Parse(pprRateBase_Title.StartRow) - 1, "PER");
                Xlsxwrapper.SetValue(pprRateBaseGroupsTitle, pprRateBaseGroups_Title.StartColumn, uint.Parse(pprRateBaseGroups_Title.StartRow) - 1, "PER");
                Xlsxwrapper.SetValue(pprNRateBaseTitle, pprNRateBase_Title.StartColumn, uint.Parse(pprNRateBase_Title.StartRow) - 1, "PER");
            }
            // When neither PER nor PPR data is present, the condition above was also true. This
            // block then overwrites the PER text just written with empty strings in the same
            // sixteen cells.
            if (Service.WehavePERratedata == false && Service.WehavePPRratedata == false)
            {
                //Setting titles and labels as required with names being empty as no ppr or per data is found.
                Xlsxwrapper.SetValue(pprRateTitle, OpenXMLUtil.ColumnNumberToLabel(pprRate_TitleCol), uint.Parse(pprRate_Title.StartRow), "");
                Xlsxwrapper.SetValue(pprRateGroupsTitle, OpenXMLUtil.ColumnNumberToLabel(pprRateGroups_TitleCol), uint.Parse(pprRateGroups_Title.StartRow), "");
                Xlsxwrapper.SetValue(pprRatePlatesTitle, OpenXMLUtil.ColumnNumberToLabel(pprRatePlates_TitleCol), uint.Parse(pprRatePlates_Title.StartRow), "");
                Xlsxwrapper.SetValue(pprRateColumnsTitle, OpenXMLUtil.ColumnNumberToLabel(pprRateColumns_TitleCol), uint.Parse(pprRateColumns_Title.StartRow), "");
                Xlsxwrapper.SetValue(pprRatePlatesMeasurementTitle, OpenXMLUtil.ColumnNumberToLabel(pprRatePlates_MeasurementTitleCol), uint.Parse(pprRatePlates_MeasurementTitle.StartRow), "");
                Xlsxwrapper.SetValue(pprNRateBasePlatesTitle, OpenXMLUtil.ColumnNumberToLabel(pprNRateBasePlates_TitleCol), uint.Parse(pprNRateBasePlates_Title.StartRow), "");
                Xlsxwrapper.SetValue(pprRateBasePlatesTitle, OpenXMLUtil.ColumnNumberToLabel(pprRateBasePlates_TitleCol), uint.Parse(pprRateBasePlates_Title.StartRow), "");
                Xlsxwrapper.SetValue(pprRateColumnsMeasurementTitle, OpenXMLUtil.ColumnNumberToLabel(pprRateColumns_MeasurementTitleCol), uint.Parse(pprRateColumns_MeasurementTitle.StartRow), "");
                Xlsxwrapper.SetValue(pprNRateBaseColumnsTitle, OpenXMLUtil.ColumnNumberToLabel(pprNRateBaseColumns_TitleCol), uint.Parse(pprNRateBaseColumns_Title.StartRow), "");
                Xlsxwrapper.SetValue(pprRateBaseColumnsTitle, OpenXMLUtil.ColumnNumberToLabel(pprRateBaseColumns_TitleCol), uint.Parse(pprRateBaseColumns_Title.StartRow), "");
                Xlsxwrapper.SetValue(pprRateMeasurementTitle, pprRateMeasurement_Title.StartColumn, uint.Parse(pprRateMeasurement_Title.StartRow) - 1, "");
                Xlsxwrapper.SetValue(pprRateGroupsMeasurementTitle, pprRateGroups_MeasurementTitle.StartColumn, uint.Parse(pprRateGroups_MeasurementTitle.StartRow) - 1, "");
                Xlsxwrapper.SetValue(pprNRateBaseGroupsTitle, pprNRateBaseGroups_Title.StartColumn, uint.Parse(pprNRateBaseGroups_Title.StartRow) - 1, "");
                Xlsxwrapper.SetValue(pprRateBaseTitle, pprRateBase_Title.StartColumn, uint.Parse(pprRateBase_Title.StartRow) - 1, "");
                Xlsxwrapper.SetValue(pprRateBaseGroupsTitle, pprRateBaseGroups_Title.StartColumn, uint.Parse(pprRateBaseGroups_Title.StartRow) - 1, "");
                Xlsxwrapper.SetValue(pprNRateBaseTitle, pprNRateBase_Title.StartColumn, uint.Parse(pprNRateBase_Title.StartRow) - 1, "");
            }
            
        }
        //THIS METHOD TAKES AN INTEGER TYPE WHICH CONTROLS THE KIND OF RATE DATA THAT IS WRITTEN.
        //Type: 0 = Normal only; 1 = Normalized only, 2 = Baselined only; 3 = Normalized & Baselined
        protected void WriteRateData(int Type = 0)
        {
            // When the service has no OCR, ECAR, PPR or PER data, the sheet for the requested view
            // is hidden and nothing is written. Any other Type value hides no sheet.
            if(!Service.WehaveOCRratedata && !Service.WehaveECARratedata && !Service.WehavePPRratedata && !Service.WehavePERratedata) 
            {
                switch (Type)
                {
                    case 0: Xlsxwrapper.HideSheet("Rate", true); break;
                    case 1: Xlsxwrapper.HideSheet("Normalized Rate", true); break;
                    case 2: Xlsxwrapper.HideSheet("Baselined Rate", true); break;
                    case 3: Xlsxwrapper.HideSheet("Norm - Baselined Rate", true); break;
                }
                return;
            }

            DefinedNameVal dName; DefinedNameVal timeName; DefinedNameVal wellName; DefinedNameVal groupName;
            DefinedNameVal ocrName; DefinedNameVal ecarName; DefinedNameVal pprName;
            //UNITS
            string ocrUnit = "pmol/min";
            string ecarUnit = "mpH/min";
            string pprUnit = "pmol/min";

            switch (Type)
            {
                // The default case handles Type 0 and any value outside 1 to 3, so those values
                // all write to the plain rate sheet.
                default:// 0: //Writing OCR, ECAR, PPR from Normal Rate...
                    #region Set variables without unit with underlying rate data
                    dName = Xlsxwrapper.GetDefinedNameByKey("RATE_DATA_LZ"); //measurement period
                    timeName = Xlsxwrapper.GetDefinedNameByKey("TIME_RATE_DATUM"); //well time
                    wellName = Xlsxwrapper.GetDefinedNameByKey("WELL_RATE_DATUM"); //well name
                    groupName = Xlsxwrapper.GetDefinedNameByKey("GROUP_RATE_DATUM"); //well group name
                    ocrName = Xlsxwrapper.GetDefinedNameByKey("OCR_RATE_DATUM"); //Normal OCR rate data
                    ecarName = Xlsxwrapper.GetDefinedNameByKey("ECAR_RATE_DATUM"); //Normal ECAR rate data
                    pprName = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_DATUM"); //Normal PPR rate data
                    // The OCR/ECAR name is looked up in each case, but no cell in this method is
                    // written to it.
                    DefinedNameVal ocrecarName = Xlsxwrapper.GetDefinedNameByKey("OCRECAR_RATE_DATUM"); //Normal OCR/ECAR rate data
                    #endregion

                    break;
                case 1: //Writing OCR, ECAR, PPR from Normalized Rate...
                    #region Set variables and units with normalized underlying rate data
                    dName = Xlsxwrapper.GetDefinedNameByKey("RATE_DATA_N");
                    timeName = Xlsxwrapper.GetDefinedNameByKey("TIME_RATE_N");
                    wellName = Xlsxwrapper.GetDefinedNameByKey("WELL_RATE_N");
                    groupName = Xlsxwrapper.GetDefinedNameByKey("GROUP_RATE_N");
                    ocrName = Xlsxwrapper.GetDefinedNameByKey("OCR_RATE_N"); //Normalized OCR rate data
                    ecarName = Xlsxwrapper.GetDefinedNameByKey("ECAR_RATE_N"); //Normalized ECAR rate data
                    pprName = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_N"); //Normalized PPR rate data
                    ocrecarName = Xlsxwrapper.GetDefinedNameByKey("OCRECAR_RATE_N"); //Normalized OCR/ECAR rate data
                    // Normalized units get a suffix. It is the service's normalization unit when
                    // one is set, and the placeholder "Norm. Unit" when the unit string is empty.
                    // For example, with the unit "ug", OCR becomes pmol/min/ug.
                    if (Service.NormalizationUnit.Length == 0)
                    {
                        ocrUnit += "/Norm. Unit";
                        ecarUnit += "/Norm. Unit";
                        pprUnit += "/Norm. Unit";
                    }
                    else
                    {
                        ocrUnit = ocrUnit + "/" + Service.NormalizationUnit;
                        ecarUnit = ecarUnit + "/" + Service.NormalizationUnit;
                        pprUnit = pprUnit + "/" + Service.NormalizationUnit;
                    }
                    #endregion
                    break;
                case 2://Writing OCR, ECAR, PPR from Baselined Rate ...
                    #region Set variables with baselined underlying rate data and unit change and writing baseline information to spreadsheet
                    dName = Xlsxwrapper.GetDefinedNameByKey("RATE_DATA_BL");
                    timeName = Xlsxwrapper.GetDefinedNameByKey("TIME_RATE_BL");
                    wellName = Xlsxwrapper.GetDefinedNameByKey("WELL_RATE_BL");
                    groupName = Xlsxwrapper.GetDefinedNameByKey("GROUP_RATE_BL");
                    ocrName = Xlsxwrapper.GetDefinedNameByKey("OCR_RATE_BL"); //Baselined OCR rate data
                    ecarName = Xlsxwrapper.GetDefinedNameByKey("ECAR_RATE_BL"); //Baselined ECAR rate data
                    pprName = Xlsxwrapper.GetDefinedNameByKey("PPR_RATE_BL"); //Baselined PPR rate data
                    ocrecarName = Xlsxwrapper.GetDefinedNameByKey("OCRECAR_RATE_BL"); //Baselined OCR/ECAR rate data
                    // Baselined values are shown as percentages.
                    ocrUnit = "%";
                    ecarUnit = "%";
                    pprUnit = "%";
                    DefinedNameVal baselineInfo = Xlsxwrapper.GetDefinedNameByKey("BASELINE_INFO_BL");
                    // Writes the baseline description built by BuildBaselineInfoString to this
                    // sheet's info cell before any well rows are added.
                    Xlsxwrapper.SetValue(baselineInfo.SheetName, baselineInfo.StartColumn, uint.Parse(baselineInfo.StartRow), BuildBaselineInfoString());
                    #endregion
                    break;
                case 3://Writing OCR, ECAR, PPR from Norm-Baselined rate
                    #region Set variables with normalized-baselined underlying rate data and unit change and writing baseline information to spreadsheet
                    dName = Xlsxwrapper.GetDefinedNameByKey("RATE_DATA_NBL");
                    timeName = Xlsxwrapper.GetDefinedNameByKey("TIME_RATE_NBL");
                    wellName = Xlsxwrapper.GetDefinedNameByKey("WELL_DATA_NBL");
                    groupName = Xlsxwrapper.GetDefinedNameByKey("GROUP_DATA_NBL");
                    ocrName = Xlsxwrapper.GetDefinedNameByKey("OCR_DATA_NBL"); //NormalizedBaselined OCR rate data
                    ecarName = Xlsxwrapper.GetDefinedNameByKey("ECAR_DATA_NBL"); //Normalized Baselined ECAR rate data
                    pprName = Xlsxwrapper.GetDefinedNameByKey("PPR_DATA_NBL"); //Normalized Baselined PPR rate data
                    ocrecarName = Xlsxwrapper.GetDefinedNameByKey("OCRECAR_DATA_NBL"); //Normalized Baselined OCR/ECAR rate data
                    // The normalized-baselined view also uses percent units and writes its own
                    // baseline info cell.
                    ocrUnit = "%";
                    ecarUnit = "%";
                    pprUnit = "%";
                    DefinedNameVal normBaselineInfo = Xlsxwrapper.GetDefinedNameByKey("BASELINE_INFO_NBL");
                    Xlsxwrapper.SetValue(normBaselineInfo.SheetName, normBaselineInfo.StartColumn, uint.Parse(normBaselineInfo.StartRow), BuildBaselineInfoString());
                    #endregion
                    break;
            }
            // The row offset grows by one for each well, so wells fill consecutive rows from the
            // start row of the measurement-period name.
            uint iOffset = 0;
            
            // Rows are collected here and appended to the sheet in one step after the loop.
            IList<Row> rows = new List<Row>();

            foreach (var well in Service.WellData)
            {
                bool ThisO2WellNoCal = false;
                bool ThisPH2WellNoCal = false;
                bool isNA = false;

                // The background well list is looked up again for every well. Background wells are
                // never marked N/A for normalization.
                List<int> backgroundWells = AssayHelper.GetBackgroundWells(Service.Assay);

                if ((Type == 1 || Type == 3))
                {
                    // In the normalized views (types 1 and 3), a well is marked N/A when
                    // normalization values exist, this well's value is zero, and the well is not a
                    // background well. An empty or null list marks no well.
                    if((Service.NormalizationValues != null && Service.NormalizationValues.Count > 0) && Service.NormalizationValues[well.WellIndex] == 0 && !backgroundWells.Contains(well.WellIndex))
                    {
                        isNA = true;
                    }
                }

                // The well index is turned into a plate row and column to read the O2 calibration
                // status for that well. The calibrations must include entries keyed "O2" and "pH",
                // because both are read for every well.
                if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(Service.Assay, well.WellIndex)][AssayHelper.ColumnIndexFromWellIndex(Service.Assay, well.WellIndex)] == MIRONO.Client.Domain.CalibrationQuality.Failed)
                {
                    ThisO2WellNoCal = true;
                }
                // A failed pH calibration is flagged separately from O2. It affects both the ECAR
                // and PER cells.
                if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(Service.Assay, well.WellIndex)][AssayHelper.ColumnIndexFromWellIndex(Service.Assay, well.WellIndex)] == MIRONO.Client.Domain.CalibrationQuality.Failed)
                {
                    ThisPH2WellNoCal = true;
                }

                // For example, with a start row of "5", the well at offset 2 is written to row 7.
                uint nextRow = (uint.Parse(dName.StartRow) + iOffset);

                Row rateRow = new Row { RowIndex = nextRow };
                
                //Data For PER, PPR and OCR/ECAR type template workbook
                Xlsxwrapper.AddCell(rateRow, dName.StartColumn, well.MeasurementPeriod);
                Xlsxwrapper.AddCell(rateRow, timeName.StartColumn, well.X, StyleMap["NUMBER_STYLE"]);
                Xlsxwrapper.AddCell(rateRow, wellName.StartColumn, well.WellText);
                Xlsxwrapper.AddCell(rateRow, groupName.StartColumn, well.GroupName);
                if (Service.WehaveOCRratedata)
                {
                    // A failed O2 calibration or a normalization N/A replaces the OCR value with
                    // right-justified "N/A" text.
                    if (ThisO2WellNoCal || isNA)
                    {
                        Xlsxwrapper.AddCell(rateRow, ocrName.StartColumn, "N/A", StyleMap["RIGHT_JUSTIFY_STYLE"]);
                    }
                    else
                    {
                        Xlsxwrapper.AddCell(rateRow, ocrName.StartColumn, well.OCR, StyleMap["NUMBER_STYLE"]);
                    }
                }
                // The ECAR column is written only when the service reports ECAR data. It shows N/A
                // when the pH calibration failed or the well is N/A.
                if (Service.WehaveECARratedata)
                {
                    if (ThisPH2WellNoCal || isNA)
                    {
                        Xlsxwrapper.AddCell(rateRow, ecarName.StartColumn, "N/A", StyleMap["RIGHT_JUSTIFY_STYLE"]);
                    }
                    else
                    {
                        Xlsxwrapper.AddCell(rateRow, ecarName.StartColumn, well.ECAR, StyleMap["NUMBER_STYLE"]);
                    }
                }
                // The PER value goes into the column of the PPR defined name and uses the pH
                // calibration status. The PPR flag does not add a cell here.
                if (Service.WehavePERratedata)
                {
                    if (ThisPH2WellNoCal || isNA)
                    {
                        Xlsxwrapper.AddCell(rateRow, pprName.StartColumn, "N/A", StyleMap["RIGHT_JUSTIFY_STYLE"]);
                    }
                    else
                    {
                        Xlsxwrapper.AddCell(rateRow, pprName.StartColumn, well.Per, StyleMap["NUMBER_STYLE"]);
                    }
                }
                //Adding Row to List for appending to sheet
                rows.Add(rateRow);

                // Moves the offset to the next well's row.
                iOffset++;
            }
            //End: looping on wells here
            //Appending Data Rows To Sheet
            Xlsxwrapper.GetWorksheetPart(dName.SheetName).Worksheet.GetFirstChild<SheetData>().Append(rows);
        }
    }
}
