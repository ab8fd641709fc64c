namespace Xfe.View.AnalyzeBase.Data
{
    /// <summary>
    /// One entry of the report generator manifest, as LoadReportGenerators reads it.
    /// </summary>
    public class ReportGenerator
    {
        public string GeneratorName { get; set; }
        public string GeneratorGUID { get; set; }
        public string IconPath { get; set; }
        public string FileFilter { get; set; }
        public bool Compatible { get; set; }
    }
}
