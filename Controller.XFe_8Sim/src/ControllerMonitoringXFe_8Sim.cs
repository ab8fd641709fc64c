/*
 * Simulates the monitoring controller. Most readings are fixed values: voltages with their limits
 * and descriptions, status bytes, gripper and heartbeat state. The class also holds the virtual
 * EEPROM data that the injection simulator reads and writes. That data is stored as XML on the X
 * drive, and load and save run under one static lock. The X drive's existence decides whether the
 * virtual EEPROM is available, and it is checked again on every access. String-keyed special
 * properties expose the heartbeat flag, the boot block revision and that availability flag to
 * other controllers.
 */
using System;
using System.Threading;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.VirtualEEPROM;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Controller.XFe_8Sim
{
    /// <summary>
    /// This class simulates the monitoring controller in the XFE, it extends the ControllerMonitoringSimulationBase class.
    /// </summary>
    public class ControllerMonitoringXFe_8Sim : ControllerMonitoringSimulationBase
    {
        #region Constants
        #endregion




        #region Specialized Behaviors

        #region EEPROM Emulation
        /// <summary>
        /// Checks whether the X drive root exists each time it is read, so availability can change
        /// while the program runs.
        /// </summary>
        public bool VirtualEEPROMAvailable
        {
            get
            {
                return Directory.Exists(@"X:\");
            }
        }

        private string _virtualEEPRONFile = @"X:\VirtualEEPROMData.xml";
        /// <summary>
        /// Static so the XmlSerializer for VirtualEEPROMData is built once and shared by every
        /// instance.
        /// </summary>
        private static readonly XmlSerializer XfeVirtualEEPROMDataSerializerObj = new XmlSerializer(typeof(VirtualEEPROMData));
        /// <summary>
        /// Static and public, so loads and saves from all instances are serialized against each
        /// other.
        /// </summary>
        public static object SettingsLock = new object();

        /// <summary>
        /// Returns true for "not loaded" and false for success. True comes back when the drive is
        /// missing, the file is missing or the XML fails to parse, and in those cases VEEPROMData
        /// keeps its previous object.
        /// </summary>
        public bool LoadVirtualEEPROMFromXDrive()
        {
            lock (SettingsLock)
            {
                TraceHelper.WriteInfo("LoadVirtualEEPROMFromXDrive; Instrument Configuration Data File: {0}", _virtualEEPRONFile);
                if (!VirtualEEPROMAvailable)
                {
                    return true;
                }
                if (File.Exists(_virtualEEPRONFile))
                {
                    // Reads the entire file into memory before parsing. DtdProcessing.Prohibit
                    // makes any DTD in the file throw, which ends in the catch below.
                    using (StringReader strReader = new StringReader(File.ReadAllText(_virtualEEPRONFile)))
                    {
                        try
                        {
                            this.VEEPROMData = (VirtualEEPROMData)XfeVirtualEEPROMDataSerializerObj.Deserialize(new XmlTextReader(strReader) { DtdProcessing = DtdProcessing.Prohibit });
                            return false;
                        }
                        catch (Exception)
                        {
                            TraceHelper.WriteError("Load; Error while attempting to read VirtualEEPROMData.xml. \r\n");
                            return true;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Saves the virtual EEPROM data to the X drive..no data returned
        /// </summary>
        public void SaveVirtualEEPROMToXDrive()
        {
            lock (SettingsLock)
            {
                try
                {
                    if (!VirtualEEPROMAvailable)
                    {
                        return;
                    }
                    using (StringWriter sw = new StringWriter())
                    {
                        XfeVirtualEEPROMDataSerializerObj.Serialize(sw, VEEPROMData);
                        File.WriteAllText(_virtualEEPRONFile, sw.ToString());
                    }
                }
                catch (Exception Ex)
                {
                    ExceptionHelper.HandleException(Ex);
                }
            }
        }

        /// <summary>
        /// The constructor creates this object before any load, so it is non-null unless a caller
        /// sets it to null.
        /// </summary>
        public VirtualEEPROMData VEEPROMData { get { return Data; } set { Data = value; } }
        VirtualEEPROMData Data;
        #endregion
        #region _currentStatus2
        private System.Threading.EventWaitHandle _waitHandle;
        private byte[] _currentStatus2 = new byte[3];
        /// <summary>
        /// Zeroes and returns the same array instance on every call, so all callers share one
        /// buffer.
        /// </summary>
        public byte[] GetBoardStatus2()
        {
            _currentStatus2[0] = 0;
            _currentStatus2[1] = 0;
            _currentStatus2[2] = 0;
            return _currentStatus2;
        }
        #endregion
        #region Heartbeat
        private bool _heartbeat = true;
        public bool HeartbeatLED
        {
            get { return _heartbeat; }
            set { _heartbeat = value; }
        }
        /// <summary>
        /// Fixed at 1.0 in the simulator.
        /// </summary>
        public double MainBootBlockRevision
        {
            get { return 1.0; }
        }
        #endregion
        #region Gripper Status
        private bool _gripperStatus = false;
        public override bool GripperStatus
        {
            get { return _gripperStatus; }
            set { _gripperStatus = value; }
        }
        public override bool GripperOverload
        {
            get { return false; }
        }

        private bool GripperStatusToIdle()
        {
            return false;
        }
        #endregion
        /// <summary>
        /// Matches the lower-cased name. "virtualeepromavailable" is the key the injection
        /// simulator reads before each EEPROM access, and unknown names return a boxed int 0.
        /// </summary>
        public override object GetSpecialProperty(string PropertyName)
        {
            switch (PropertyName.ToLower())
            {
                case "heartbeatled":
                    return HeartbeatLED;
                case "mainbootblockrevision":
                    return MainBootBlockRevision;
                case "virtualeepromavailable":
                    return VirtualEEPROMAvailable;
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Only the heartbeat flag is writable, and it requires a bool value.
        /// </summary>
        public override void SetSpecialProperty(string PropertyName, object Value)
        {
            switch (PropertyName.ToLower())
            {
                case "heartbeatled":
                    HeartbeatLED=(bool)Value;
                    break;
            }
        }
        #region Voltages
        public override bool[] CheckUnderVoltageStatus()
        {
            // Three flags, one for each under-voltage description channel 0 to 2.
            return new bool[3]; //all false.
        }
        /// <summary>
        /// Channels 0 to 2 line up with the entries from CheckUnderVoltageStatus, and any other
        /// channel gives an empty string.
        /// </summary>
        public override string GetUnderVoltageDescription(int channel)
        {
            switch (channel)
            {
                case 0:
                    return "V12 Fused";
                case 1:
                    return "V24 T-fused T-heater";
                case 2:
                    return "V24 drive";
            }
            return "";
        }
        public override bool[] CheckOverloadVoltageStatus()
        {
            return new bool[3]; //all false.
        }
        /// <summary>
        /// Channels 0 to 2 line up with the entries from CheckOverloadVoltageStatus, and any other
        /// channel gives an empty string.
        /// </summary>
        public override string GetOverloadDescription(int channel)
        {
            switch (channel)
            {
                case 0:
                    return "Aux. Valve";
                case 1:
                    return "Primary Valve";
                case 2:
                    return "Tray Heater";
            }
            return "";
        }
        /// <summary>
        /// Names for channels 0 to 15, which match the channels GetVoltage reports. Others give an
        /// empty string.
        /// </summary>
        public override string GetVoltageDescription(int channel)
        {
            switch (channel)
            {
                case 0:
                    return "Pressure Sensor";
                case 1:
                    return "Test point T232";
                case 2:
                    return "Fused tray heater voltage";
                case 3:
                    return "5V Digital supply";
                case 4:
                    return "5V Analog supply";
                case 5:
                    return "5V ADC reference";
                case 6:
                    return "Test point T248";
                case 7:
                    return "Test point T288";
                case 8:
                    return "Un-fused 12V Raw";
                case 9:
                    return "Fused 12V Raw";
                case 10:
                    return "Test point T252";
                case 11:
                    return "Test point T280";
                case 12:
                    return "Fused 24V Drive";
                case 13:
                    return "Test point T168";
                case 14:
                    return "3.3V Digital supply";
                case 15:
                    return "0.238 Reference";
            }
            return "";
        }
        /// <summary>
        /// Calls the base GetVoltageCount first and discards its result, then returns a fixed value
        /// for the channel. For example, channel 3 gives 5002, which lies inside its limits of
        /// 4727.50 to 5276.50. Channels outside 0 to 15 give 0.
        /// </summary>
        public override double GetVoltage(int Channel)
        {
            double rtn = 0;
            GetVoltageCount(Channel);
            switch (Channel)
            {
                case 0: rtn = 54.0; break;
                case 1: rtn = 1023.0; break;
                case 2: 
                case 12: rtn = 23952.20; break;
                case 3:
                case 4:
                case 5: rtn = 5002; break;
                case 8:
                case 9: rtn = 12037.6; break;
                case 6:
                case 7: rtn = 83.10; break;
                case 10:rtn = 625.66; break;
                case 11: rtn = 635.44; break;
                case 13: rtn = 625.66; break;
                case 14: rtn = 3130.0; break;
                case 15: rtn = 220; break;
            }
            return rtn;
        }
        /// <summary>
        /// Only channels 2, 3-5, 8-9, 12, 14 and 15 have a lower limit, and every other channel
        /// gets 0.
        /// </summary>
        public override double GetVoltageMinimum(int Channel)
        {
            double rtn = 0;
            switch (Channel)
            {
                case 2:
                case 12: rtn = 22637.75; break;
                case 3:
                case 4:
                case 5: rtn = 4727.50; break;
                case 8:
                case 9: rtn = 11377.0; break;
                case 14: rtn = 3128.32; break;
                case 15: rtn = 215.072; break;
            }
            return rtn;
        }
        public override double GetVoltageMaximum(int Channel)
        {
            // Channels without a specific limit get 1e10 as their maximum. Together with a minimum
            // of 0, this keeps readings like channel 0's 54.0 within range.
            double rtn = 10000000000;
            switch (Channel)
            {
                case 2:
                case 12: rtn = 25266.65; break;
                case 3:
                case 4:
                case 5: rtn = 5276.50; break;
                case 8:
                case 9: rtn = 12698.2; break;
                case 14: rtn = 3470.48; break;
                case 15: rtn = 263.952; break;
            }
            return rtn;
        }
        #endregion
        public void GoOffline(int duration)
        {
        }

        /// <summary>
        /// Creates an empty VirtualEEPROMData so that VEEPROMData is usable before any load from
        /// the X drive.
        /// </summary>
        public ControllerMonitoringXFe_8Sim(IControllerCommunication InstrComm, IEventAggregator eventAggregator):base(InstrComm, eventAggregator)
        {
            _waitHandle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
            // The minimum firmware is set after base construction and differs from the EO
            // simulator's 0.3.
            base.MinimumFirmware = 0.4;
            Data = new VirtualEEPROMData();
        }
        #endregion
    }
}
