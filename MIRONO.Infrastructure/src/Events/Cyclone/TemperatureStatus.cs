using System.Linq;

namespace MIRONO.Infrastructure.Events.Cyclone
{
    /// <summary>
    /// Temperature status for the temperature control.
    /// </summary>
    public enum TemperatureStatus
    {
        /// <summary>
        /// Negative values mark states with no usable temperature, so a value above zero means a
        /// real reading exists.
        /// </summary>
        NotSupported = -3,
        Invalid = -2,
        NotInitialized = -1,// This is the initial value on both object.
        None = 0,           // Temperature control is off
        FromReader = 1,     // read from the plate reader
        PlateReadValue = 2  // We got a plate reading.
    }
}
