/*
 * Read-only version strings for the software, the instrument serial, the main and motor boards
 * with their boot blocks, and Pic24, plus a list for EO boards.
 */
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IXFeVersionInfo
    {
        string SoftwareVersion { get; }
        string InstrumentSerial { get; }
        string MainBoard { get; }
        string MotorBoard { get; }
        List<string> EOBoards { get; }

        string MainBoardBootBlock { get; }
        string MotorBoardBootBlock { get; }
        string Pic24Version { get; }
    }
}
