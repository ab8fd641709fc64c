using MIRONO.Client.Domain;
using XfeExportService;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.Export.Exporters
{
    /// <summary>
    /// Returns an implementation of IExportAssays
    /// </summary>
    public class ExporterFactory
    {
        /// <summary>
        /// Generates an exporter class for exporting to the chosen format
        /// </summary>
        /// <returns>An implementation of IExportAssays</returns>
        public static IExportAssays GetExporter(XfeExportService.XfeExportService service, ExportType e)
        {
            // Custom exports use the report-generator template exporter, which takes its template
            // file from the package. Excel and GraphPad use their own exporters.
            switch (e)
            {
                case ExportType.Excel:
                    return new ExcelExporter(service);
                case ExportType.GraphPad:
                    return new GraphPadExporter(service);
                case ExportType.ExcelReportGenerator:
                    return new ExcelReportGeneratorExporter(service);
                default:
                    // An ExportType value without a case here is rejected rather than given a
                    // default exporter.
                    throw new System.ArgumentException(string.Format("Unknown Export type {0}", e.ToString()));
            }
        }
    }
}
