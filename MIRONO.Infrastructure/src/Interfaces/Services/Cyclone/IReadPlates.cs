/*
 * Controls a plate reader. It connects and disconnects, sets and reads the temperature set point,
 * and switches the heater on or off. It also opens and closes the tray, runs an IPlateReaderFile
 * over chosen wells, aborts a read, and reports its status.
 */
using MIRONO.Infrastructure.Events.Cyclone;

namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    public interface IReadPlates
    {
        void Connect();

        void Disconnect();

        void SetTemp(double newTemp);

        double GetTempSetPoint();

        /// <summary>
        /// Turning the heater on takes a set point argument, while TurnHeaterOff takes none.
        /// </summary>
        void TurnHeaterOn(double lastsetpoint);

        void TurnHeaterOff();

        void OpenTray();

        void CloseTray();
        void CloseTrayPlateType(string platetype);

        void Run(IPlateReaderFile bioTekFile, string[] desiredWells);

        void AbortRead();

        PlateReaderStatusEventType GetStatus();
    }
}
