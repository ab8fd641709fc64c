/*
 * One point of a series for a measurement period: two values, their errors, a confidence and a
 * validity flag.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IDataPoint
    {
        int SeriesID { get; set; }
        int MeasurementPeriod { get; set; }
        double Data1 { get; set; }
        double Data2 { get; set; }
        double DataError1 { get; set; }
        double DataError2 { get; set; }
        double DataConfidence { get; set; }
        bool Valid { get; set; }
    }
}
