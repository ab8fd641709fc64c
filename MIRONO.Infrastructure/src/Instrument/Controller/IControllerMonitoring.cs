using System;
using MIRONO.Infrastructure.Events;

namespace MIRONO.Infrastructure.Instrument.Controller
{
    /// <summary>
    /// Hardware status from the front controller board, plus supply voltage checks.
    /// </summary>
    public interface IControllerMonitoring
    {
        IControllerCommunication XFECommunication { get; set; }

        /// <summary>
        /// Set while a controller process runs.
        /// </summary>
        bool Busy { get; set; }                                     // Set when the controller is busy with a process
        bool DoorStatus { get; set; }                               // Does MCU detects an open door
        double MinimumFirmware { get; set; }
        bool CoverStatus { get; }                                   // does it detect a cover/lid on the stage?
        bool CoverStatus1 { get; }
        bool CoverStatus2 { get; }
        bool StripperStatus { get; set; }                           // is the stripper up or down when the instrument has no stripper arm
        bool GripperStatus { get; set; }                            // is the gripper opened or closed
        bool GripperOverload { get; }                               // is it detecting some overload? like pushing on the plate motor with a plate or cartridge
        bool GripperSensors { get; }
        byte[] GetAuxilaryStatus();                                 // This byte array simplifies inputs from front MCU
        byte LastAuxilaryStatus(int index);
        /// <summary>
        /// Returns true when bit BitIndex of StatusByte is high, for example bit 2 of 0x04.
        /// </summary>
        bool BitStatus(int BitIndex, byte StatusByte);              // Helper to check any bit in a byte. The return value represents TRUE if the bit is high
        bool IsNACK(byte StatusByte);

        // EO Arguments
        short GetVoltageCount(int Channel);

        // Board Status
        byte[] GetBoardStatus();
        void doControllerActionActionChange(ControllerActionStatusType Type, string description, int data, string message);

        /// <summary>
        /// Returns one flag per monitored channel; a channel index maps to the Get description and
        /// GetVoltage methods.
        /// </summary>
        bool[] CheckUnderVoltageStatus();
        bool[] CheckOverloadVoltageStatus();

        string GetUnderVoltageDescription(int channel);
        string GetOverloadDescription(int channel);
        string GetVoltageDescription(int channel);

        double GetVoltage(int Channel);
        /// <summary>
        /// InRange is set from the GetVoltageMinimum and GetVoltageMaximum limits for the channel.
        /// </summary>
        double GetVoltage(int Channel, out bool InRange);
        double GetVoltageMinimum(int Channel);
        double GetVoltageMaximum(int Channel);

        object GetSpecialProperty(string PropertyName);
        void SetSpecialProperty(string PropertyName, object Value);
    }
}
