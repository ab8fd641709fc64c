/*
 * Per-well O2 and pH readings, linked back to their test results by id and by reference.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IQCWellResults 
    {
        int Id { get; set; }

        int WellIndex { get; set; }

        double O2 { get; set; }

        double PH { get; set; }

        int AssayTestResultsId { get; set; }

        IQCAssayTestResults AssayTestResults { get; set; }

    }
}
