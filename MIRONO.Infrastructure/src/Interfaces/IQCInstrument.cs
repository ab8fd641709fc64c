/*
 * QC instrument record: an integer id and a serial number.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IQCInstrument
    {
        int Id { get; set; }
        string SerialNumber { get; set; }
    }
}
