/*
 * Exports an assay into a report generator workbook. Export copies the template file named by the
 * package into the caller's memory stream, and DoExport opens that stream and writes into it.
 * DoExport derives the well configuration from the plate size, loads styles, and writes the
 * settings sections one below another by passing a running row number through them. It then writes
 * three passes of rate data, hides helper sheets, and saves and disposes the wrapper even when
 * writing fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommonServiceLocator;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;
using XfeExportService;

namespace Xfe.Services.Export.Exporters
{
    public class ExcelReportGeneratorExporter
        : ExcelExporter
    {
        public ExcelReportGeneratorExporter(XfeExportService.XfeExportService _e)
            : base(_e)
        {
        }

        public override void Export(MemoryStream ms, IPackageContent pkg)
        {
            // Only a ReportGeneratorContentPackage is accepted; any other package type, or null,
            // gives an ArgumentException.
            var package = pkg as ReportGeneratorContentPackage;
            if (package == null)
            {
                throw new ArgumentException("Package");
            }

            string defdir = ConfigurationService.Get<string>(ConfigurationSetting.ExportTemplates);

            var file = package.Filename;

            // When the template is missing, the error is logged, shown in a dialog and then
            // thrown, so nothing is copied into ms.
            if (!File.Exists(file))
            {
                TraceHelper.WriteError("Export; Missing Excel Template File: " + file);
                var dlg = ServiceLocator.Current.GetInstance<IDialogService>();
                dlg.ShowError("File Export Error", "Missing Excel Template File: " + file
                    + ". Please contact Agilent Cell Analysis Technical Support.");
                throw new ApplicationException(string.Format("Template file {0} not found", file));
            }

            using (var fileStream = File.OpenRead(file))
            {
                fileStream.CopyTo(ms);
                // Rewinds the stream so the wrapper reads the copied template from its first byte,
                // not from the end position left by CopyTo.
                ms.Seek(0, 0);
            }

            DoExport(ms);
        }

        /// <summary>
        /// The main export method that pushes the data into excel spreadsheet and exports the data into report generator template
        /// </summary>
        /// <param name="stream"></param>
        protected override void DoExport(MemoryStream stream)
        {
            Xlsxwrapper = new OpenXMLUtil(stream);
            try
            {
                // The well count picks the configuration. For example, 12 columns by 8 rows gives
                // 96 and XFe96, and 6 by 4 gives 24 and XFe24. Any other product stops the export
                // before anything is written.
                var plateSize = Service.Assay.Plate.ColumnCount * Service.Assay.Plate.RowCount;
                Service.Wellconfig = WellConfiguration.None;

                if (plateSize == 24) Service.Wellconfig = WellConfiguration.XFe24;
                else if (plateSize == 96) Service.Wellconfig = WellConfiguration.XFe96;
                else if (plateSize == 8) Service.Wellconfig = WellConfiguration.XFe8;
                else throw new ApplicationException(string.Format(
                    "Unknown Plate configuration having {0} wells",
                    Service.Assay.Plate.Wells.Count));

                // Styles load after the wrapper exists, because LoadStyles reads the template
                // through Xlsxwrapper.
                LoadStyles();
                WriteAssayConfiguration();
                WriteGroupInfo();
                WriteGroupLayout(Service.Wellconfig);
                // notesrow holds the running row. Each later section takes it by ref and can move
                // it, and each +2 leaves a gap before the next section.
                int notesrow = WriteProtocol();
                notesrow += 2;
                // This section and its gap are skipped when the calibration dictionary is null or
                // empty.
                if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName != null && Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.Count > 0)
                {
                    WriteCalculationSettings(ref notesrow);
                    notesrow += 2;
                }
                WriteNormalizationSettings(ref notesrow);
                notesrow += 2;
                // Only one buffer section is written, chosen by whether the service has PPR rate
                // data.
                if (Service.WehavePPRratedata)
                {
                    WriteBufferCapacitySettings(ref notesrow);
                }
                else
                {
                    WriteBufferFactorSettings(ref notesrow);
                }
                notesrow += 2;
                WriteNotes(ref notesrow);
                // write OCR/ECR data
                WriteRateData(0);
                // write PPR rate data
                Service.ConfigureServiceForNormalizationAndBaseline(true, false);
                // Each configuration call changes the service before the pass that follows it, so
                // reordering these calls changes what the second and third passes write.
                WriteRateData(1);
                // write PPR normalized + baseline rate data
                Service.ConfigureServiceForNormalizationAndBaseline(false, true);
                WriteRateData(2);

                // Sheets are hidden only when all the writing succeeds; an exception skips this
                // step but still reaches the save below.
                Xlsxwrapper.HideSheet("styles", /*useProtected=*/ true);
                if (Service.NormalizationValues == null || Service.NormalizationValues.Count == 0)
                    Xlsxwrapper.HideSheet("Normalize", /*useProtected=*/ true);
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("DoExport; Error {0}: {1}.\r\n{2}", e.GetType().Name, e.Message, e.StackTrace.ToString());
                throw e;
            }
            finally
            {
                // Runs on both success and failure, so a partly written workbook is still saved
                // before the wrapper is disposed.
                if (Xlsxwrapper != null) Xlsxwrapper.Document.WorkbookPart.Workbook.Save();
                if (Xlsxwrapper != null) Xlsxwrapper.Dispose();
            }
        }
    }
}
