/*
 * Exposes the current temperature reading and its TemperatureStatus, both read-only.
 */
using MIRONO.Infrastructure.Events.Cyclone;

namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    public interface IMonitorTemperature
    {
       double CurrentTemperature { get;}
       TemperatureStatus TemperatureStatus { get;}
    }
}
