/*
 * Declares a read-only event contract carrying one temperature value for a reading.
 */
namespace ControllerBase
{
    public interface ITemperatureReadEvent
    {
        double Temperature { get; }
    }
}
