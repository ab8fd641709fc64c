using System;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// The software and firmware versions that the instrument reports: main board, motor board and
    /// their boot blocks, the PIC24, each EO board, and the instrument's serial number.
    /// </summary>
    [Serializable]
    public class XFeVersionInfo : IXFeVersionInfo
    {
        public XFeVersionInfo()
        {
            EOBoards = new List<string>();
        }

        public string SoftwareVersion { get; set; }

        public string MainBoard { get; set; }

        public string MainBoardBootBlock { get; set; }

        public string MotorBoard { get; set; }

        public string MotorBoardBootBlock { get; set; }

        public string Pic24Version { get; set; }

        public List<string> EOBoards { get; set; }

        public string InstrumentSerial { get; set; }
    }
}
