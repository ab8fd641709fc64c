/*
 * Declares a read-only event contract carrying one temperature value for an alarm.
 */
namespace ControllerBase
{
    public interface ITemperatureAlarmEvent
    {
        double Temperature { get; }
    }
}
