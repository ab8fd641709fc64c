using System.Linq;

namespace MIRONO.Infrastructure.Events.Cyclone
{
    /// <summary>
    /// Tray status taken from the Plate Read Service.
    /// </summary>
    public enum TrayStatus
    {
        /// <summary>
        /// Tray state reported by the plate read service; separate from the automation TrayStatus
        /// type of the same name.
        /// </summary>
        None,       // Not Started
        Moving,     // Moving Tray
        Open,       // Open
        Closed,     // Tray closed
        Home,       // Performing Home
        Error,      // Not used yet (or not sure what it is)
        Position    // Moving to Position
    }
}
