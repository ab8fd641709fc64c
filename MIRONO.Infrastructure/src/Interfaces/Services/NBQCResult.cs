namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// One row of the plate QC summary: what was checked, its target, the measured result and
    /// whether it passed. Filled by NBDataQCTestResult (020) and shown by the results grids.
    /// </summary>
    public class NBQCResult
    {
        public string Description { get; set; }
        public string Target { get; set; }
        public string Result { get; set; }
        public bool Status { get; set; }
    }
}
