/*
 * Export targets numbered 0 to 7; every member has a distinct value.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public enum ExportType
    {
        None,
        Excel,
        GraphPad,
        ExcelReportGenerator,
        Custom = 4,
        MicrosoftExcel = 5,
        Prism = 6,
        ReportGenerator = 7
    }
}
