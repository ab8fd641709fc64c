/*
 * Contract that exposes nothing but a read-only string ID.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IExportOrderMap
    {
        string ID { get; }
    }
}
