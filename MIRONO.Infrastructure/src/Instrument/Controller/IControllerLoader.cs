/*
 * Declares loading of firmware files onto a board address, with a preparation step and a
 * LoadingFirmware flag.
 */
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Instrument.Controller
{
    public interface IControllerLoader
    {
        bool LoadingFirmware { get; set; }
        bool PrepareLoadFirmwareOnBoard(BoardAddress Board, string FileName);
        bool LoadFirmware(BoardAddress Address, string FileName, bool ForcePowerCycle = false);
    }
}
