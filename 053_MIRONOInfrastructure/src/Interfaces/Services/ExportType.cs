namespace MIRONO.Infrastructure.Interfaces.Services
{
    public enum ExportType
    {
        /// <summary>
        /// None means no export is requested.
        /// </summary>
        None,
        Excel,
        GraphPad,
        ExcelReportGenerator
    }
}
