/*
 * Drives the controller board by sending four-byte command frames through XFECommunication, almost
 * always to the HC12 address, and keeps a virtual EEPROM copy as an XML file on the X drive.
 * Status reads from the base class GetBoardStatus, together with LastBoardStatus and BitStatus,
 * are decoded into gripper, undervoltage and overload flags. Voltage readings take one of two
 * paths chosen by the firmware revision, and the minimum and maximum methods give per-channel
 * limits on the same channel numbering. The gripper setter first sends an idle frame, then the
 * requested state, and stamps the time that the "grippersactuated" special property later checks.
 * Loading and saving the XML file are serialized through a static lock shared by every instance.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using ControllerBase;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;

using MIRONO.Client.Domain.VirtualEEPROM;
using System.Xml;
using System.Xml.Serialization;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;

namespace Controller.XFe_8
{
    /// <summary>
    /// Provides communication capabilities for the XFe_8 Controller module.
    /// </summary>
    [Export ( typeof ( IControllerMonitoring ) )]
    public class ControllerMonitoringXFe_8 : ControllerBase.ControllerMonitoringBase
    {
        /// <summary>
        /// Private manual-reset handle that nothing in this class ever sets, so each Reset followed
        /// by WaitOne(500) works as a fixed 500 ms pause after a gripper frame.
        /// </summary>
        EventWaitHandle _waitHandle;

        /// <summary>
        /// Stamped by the GripperStatus setter; "grippersactuated" reads true for 30 seconds after
        /// it. It starts at construction time, so the property also reads true for the first 30
        /// seconds after startup.
        /// </summary>
        DateTime _GripperTime;

        /// <summary>
        /// Backing field for VEEPROMData; it starts as an empty VirtualEEPROMData and is replaced
        /// as a whole when LoadVirtualEEPROMFromXDrive succeeds.
        /// </summary>
        VirtualEEPROMData Data;

        public ControllerMonitoringXFe_8(IControllerCommunication InstrComm, IEventAggregator eventAggregator)
            : base(InstrComm, eventAggregator)
        {
            // One shared three-byte array is reused by every GetBoardStatus2 call and handed back
            // to callers, so a later call overwrites the array an earlier caller still holds.
            _currentStatus2 = new Byte[ 3 ];
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            MinimumFirmware = 0.4;

            _GripperTime = DateTime.Now;
            Data = new VirtualEEPROMData();
        }

        #region Virtual EEPROM methods

        public bool VirtualEEPROMAvailable
        {
            get
            {
                // Availability means only that the X: drive root exists; it does not check that
                // the XML file exists or can be written.
                return Directory.Exists("X:\\");
            }
        }

        /// <summary>
        /// Lock guarding access to the virtual EEPROM file on the X-drive.
        /// </summary>
        public static object SettingsLock = new object();

        /// <summary>
        /// Serializer for the virtual EEPROM data
        /// </summary>
        static readonly XmlSerializer XfeVirtualEEPROMDataSerializerObj = new XmlSerializer(typeof(VirtualEEPROMData));

        /// <summary>
        /// File path of XML file containing the virtual EEPROM
        /// </summary>

        string _virtualEEPRONFile = "X:\\VirtualEEPROMData.xml";

        /// <summary>
        /// Loads XML file with virtual EEPROM data into VEEPROMData
        /// </summary>
        /// <returns>TRUE if the data could not be loaded, FALSE if it was loaded.</returns>
        public bool LoadVirtualEEPROMFromXDrive()
        {
            // The lock is static, so loads and saves from any instance never interleave on the
            // same file.
            lock (SettingsLock)
            {
                bool retResult = false;
                
                TraceHelper.WriteInfo("LoadVirtualEEPROMFromXDrive; Instrument Configuration Data File: {0}", _virtualEEPRONFile);

                // When the drive is missing, the method reports failure and leaves the current
                // VEEPROMData untouched.
                if (!VirtualEEPROMAvailable)
                {
                    retResult = true;
                    return retResult;
                }
                
                if (File.Exists(_virtualEEPRONFile))
                {
                    // The whole file is read into a string first, so the file is closed before
                    // deserialization starts.
                    using (var reader = new StringReader(File.ReadAllText(_virtualEEPRONFile)))
                    {
                        try
                        {
                            // The reader refuses DTDs and has no resolver, so the XML cannot pull
                            // in external resources while it is parsed.
                            VEEPROMData = (VirtualEEPROMData)XfeVirtualEEPROMDataSerializerObj.Deserialize(new XmlTextReader(reader) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                            retResult = false;
                        }
                        catch(Exception)
                        {
                            // Any parse or type error leaves the earlier VEEPROMData in place and
                            // reports failure through the return value instead of throwing.
                            retResult = true;
                            TraceHelper.WriteError("Load; Error while attempting to read VirtualEEPROMData.xml. \r\n");
                        }
                    }
                }
                else
                {
                    // A missing file also counts as a failure, though the drive itself is present.
                    retResult = true;
                }
                return retResult;
            }
        }
        /// <summary>
        /// Saves flow module configuration data to Xdrive xml file
        /// </summary>
        public void SaveVirtualEEPROMToXDrive()
        {
            lock (SettingsLock)
            {
                try
                {
                    // When the drive is missing, nothing is written and the caller gets no sign of
                    // it.
                    if (!VirtualEEPROMAvailable)
                    {
                        return;
                    }
                    using (var writer = new StringWriter())
                    {
                        // Serializing into memory first means the file is written only after
                        // serialization has succeeded; errors from either step go to
                        // ExceptionHelper rather than to the caller.
                        XfeVirtualEEPROMDataSerializerObj.Serialize(writer, VEEPROMData);
                        File.WriteAllText(_virtualEEPRONFile, writer.ToString());
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
            }
        }

        #endregion Virtual EEPROM methods

        public VirtualEEPROMData VEEPROMData
        {
            get
            {
                return Data;
            }
            set
            {
                Data = value;
            }
        }

        byte[] _currentStatus2;

        /// <summary>
        /// Sends command 0x8b to the HC12 and copies reply bytes 1 to 3 into the shared status
        /// array; reply byte 0 is not kept.
        /// </summary>
        public byte[] GetBoardStatus2()
        {
            if (!XFECommunication.Connected)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (GetBoardStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
            }

            // Zeroing first means a failed exchange returns all zeros rather than the previous
            // status.
            _currentStatus2[ 0 ] = 0;
            _currentStatus2[ 1 ] = 0;
            _currentStatus2[ 2 ] = 0;

            byte[] ControllerBuffer = new Byte[ 4 ] { 0x8b, 0x00, 0x00, 0x00 };

            byte[] ReturnBuffer = new byte[ 4 ] { 0x00, 0x00, 0x00, 0x00 };
            try
            {
                // The result of SendAndGet is discarded, so whatever is in ReturnBuffer is copied
                // even when the reply was flagged as bad.
                bool AcceptAnything = true;
                XFECommunication.SendAndGet ( BoardAddress.HC12, ControllerBuffer, ReturnBuffer, AcceptAnything );

                _currentStatus2 [ 0 ] = ReturnBuffer [ 1 ];
                _currentStatus2 [ 1 ] = ReturnBuffer [ 2 ];
                _currentStatus2 [ 2 ] = ReturnBuffer [ 3 ];

            }
            catch
            {
                // Only SendAndGet can throw here, so an exception returns the zeroed array.
                return _currentStatus2;
            }
            return _currentStatus2;
        }

        public bool HeartbeatLED
        {
            get
            {
                if (!XFECommunication.Connected)
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (HeartbeatLED get)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
                }

                // Query 0xf2: reply byte 1 equal to 1 means on. Any other value, or an exception
                // during the exchange, reads as off.
                byte[] ControllerBuffer = new byte[4] { 0xf2, 0x00, 0x00, 0x00 };
                byte[] ReturnBuffer = new byte[4] { 0, 0, 0, 0 };
                try
                {
                    bool AcceptAnything = true;
                    XFECommunication.SendAndGet(BoardAddress.HC12, ControllerBuffer, ReturnBuffer, AcceptAnything);
                }
                catch
                {
                    return false;
                }
                if (ReturnBuffer[1] == 1)
                    return true;
                else
                    return false;
            }
            set
            {
                if (!XFECommunication.Connected)
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (HeartbeatLED set)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
                }

                // Command 0xf1 carries 1 in byte 1 to turn on and 0 to turn off. Send errors are
                // swallowed, so the setter gives the caller no feedback.
                byte[] ControllerBuffer = new byte[4] { 0xf1, 0x00, 0x00, 0x00 };
                if (value)
                    ControllerBuffer[1] = 1;
                try
                {
                    XFECommunication.Send(BoardAddress.HC12, ControllerBuffer);
                }
                catch
                {
                }
            }
        }

        public double MainBootBlockRevision
        {
            get
            {
                double Revision = 0.0;
                if (!XFECommunication.Connected)
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (MotorBoardRevision)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
                }

                // Query 0xfa; a reply flagged as bad, or an exception, yields 0.0.
                byte[] ControllerBuffer = new byte[4] { 0xfa, 0x00, 0x00, 0x00 };
                byte[] ReturnBuffer = new byte[4] { 0, 0, 0, 0 };
                try
                {
                    bool AcceptAnything = false;
                    bool BadResponse = XFECommunication.SendAndGet(BoardAddress.HC12, ControllerBuffer, ReturnBuffer, AcceptAnything);

                    if (BadResponse)
                        return Revision;
                }
                catch
                {
                    return Revision;
                }
                // The revision is byte 2 plus byte 3 scaled down by its digit count. For example,
                // bytes 0 and 5 give 0.5, bytes 0 and 42 give 0.42, and bytes 1 and 105 give
                // 1.105. A byte never exceeds 255, so the three branches cover every reply.
                Double Number1 = (double)ReturnBuffer[2];
                Double Number2 = (float)ReturnBuffer[3];

                if (Number2 < 10)
                    Revision = Number1 + (Number2 / 10);
                else if (Number2 >= 10 && Number2 < 100)
                    Revision = Number1 + (Number2 / 100);
                else if (Number2 >= 100 && Number2 < 1000)
                    Revision = Number1 + (Number2 / 1000);

                return Revision;
            }
        }

        /// <summary>
        /// Names are matched without regard to case. An unknown name returns a boxed int 0, not
        /// false or null.
        /// </summary>
        public override object GetSpecialProperty(string PropertyName)
        {
            switch (PropertyName.ToLower())
            {
                case "heartbeatled":
                    return HeartbeatLED;
                case "mainbootblockrevision":
                    return MainBootBlockRevision;
                case "grippersactuated":
                    {
                        // For example, a gripper command sent 10 seconds ago gives true, and one
                        // sent 31 seconds ago gives false.
                        TimeSpan Diff = DateTime.Now - _GripperTime;
                        if (Diff.TotalSeconds > 30)
                            return false;
                    }
                    return true;

                case "virtualeepromavailable":
                    return VirtualEEPROMAvailable;
            }
            return 0;
        }

        public override void SetSpecialProperty(string PropertyName, object Value)
        {
            switch (PropertyName.ToLower())
            {
                case "heartbeatled":
                    HeartbeatLED = (bool)Value;
                    break;
            }
        }

        public override bool GripperStatus
        {
            get
            {
                if (!XFECommunication.Connected)
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get GripperStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
                }
                // Returns the current gripper status from bit 7 of
                // the 2nd board status data byte.
                GetBoardStatus();
                // Bit 7 of status byte 1 as read by the base class GetBoardStatus just above; a
                // set bit reads as true.
                return BitStatus(7, LastBoardStatus(1));
            }
            set
            {
                if (!XFECommunication.Connected)
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set GripperStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
                }

                // An idle frame goes out first, followed by a 500 ms pause. If that send throws,
                // the setter returns without sending the requested state and without stamping
                // _GripperTime.
                if (GripperStatusToIdle() == true)
                {
                    return;
                }

                byte GripperReturnStatus;
                if (value == true)
                    GripperReturnStatus = 1;
                else
                    GripperReturnStatus = 0;

                // Byte 3 is 1 for true and 0 for false. Setting false therefore sends the same
                // frame as the idle step, so the board receives it twice, 500 ms apart.
                byte[] Buffer = new byte[4] { 0x95, 0x00, 0x00, 0x00 };
                Buffer[3] = GripperReturnStatus;

                try
                {
                    // The timestamp is taken before Send, so it is updated even when Send throws
                    // and the error is swallowed.
                    _GripperTime = DateTime.Now;
                    XFECommunication.Send(BoardAddress.HC12, Buffer);
                    _waitHandle.Reset();
                    _waitHandle.WaitOne(500);
                }
                catch
                {
                }
                return;
            }
        }

        public override bool GripperOverload
        {
            get
            {
                if (!XFECommunication.Connected)
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get GripperOverload)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
                }
                // Returns the gripper overload from bit 7 of
                // the 3rd board status data byte.

                GetBoardStatus();

                // Bit 7 of status byte 2, the same byte whose lower bits feed the undervoltage and
                // overload checks.
                return BitStatus(7, LastBoardStatus(2));
            }
        }

        /// <summary>
        /// Returns true only when the send throws. False means the idle frame went out and the 500
        /// ms pause elapsed.
        /// </summary>
        private bool GripperStatusToIdle()
        {
            if (!XFECommunication.Connected)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set GripperStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
            }
            byte[] Buffer = new byte[4] { 0x95, 0x00, 0x00, 0x00 };
            try
            {
                XFECommunication.Send(BoardAddress.HC12, Buffer);
                _waitHandle.Reset();
                _waitHandle.WaitOne(500);
            }
            catch
            {
                return true;
            }
            return false;
        }

        public override bool[] CheckUnderVoltageStatus()
        {
            bool[] Results = new bool[3];

            GetBoardStatus();

            // Bits 3, 5 and 6 of status byte 2 fill result slots 0 to 2, in the same order as the
            // GetUnderVoltageDescription channels.
            Results[ 0 ] = BitStatus(3, LastBoardStatus(2));
            Results[ 1 ] = BitStatus(5, LastBoardStatus(2));
            Results[ 2 ] = BitStatus(6, LastBoardStatus(2));

            return Results;
        }

        public override string GetUnderVoltageDescription(int channel)
        {
            // The channel number is the index into the CheckUnderVoltageStatus result; any other
            // number returns an empty string.
            switch (channel)
            {
                case 0:
                    return "V12 Fused";
                case 1:
                    return "V24 T-fused T-heater";
                case 2:
                    return "V24 drive";
                default:
                    return "";
            }
        }

        public override bool[] CheckOverloadVoltageStatus()
        {
            bool[] Results = new bool[ 3 ];

            GetBoardStatus();

            // Bits 0 to 2 of status byte 2 fill result slots 0 to 2, in the same order as the
            // GetOverloadDescription channels.
            Results [ 0 ] = BitStatus ( 0, LastBoardStatus ( 2 ) );
            Results [ 1 ] = BitStatus ( 1, LastBoardStatus ( 2 ) );
            Results [ 2 ] = BitStatus ( 2, LastBoardStatus ( 2 ) );

            return Results;
        }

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
                default:
                    return "";
            }
        }
        public override string GetVoltageDescription(int channel)
        {
            // Channels 0 to 15 use the same numbering as GetVoltage, GetVoltageMinimum and
            // GetVoltageMaximum; any other channel gets an empty string.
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
                default:
                    return "";
            }
        }

        public override double GetVoltage(int Channel)
        {
            double VoltageVal = 0.0;

            if (!XFECommunication.Connected)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (GetVoltage)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
            }


            // Some of the voltage targets are structured differently now -
            if (XFECommunication.FirmwareRevision >= 0.42)
            {
                // The remote address counts down as the channel rises: channel 2 maps to 40,
                // channel 12 to 30 and channel 15 to 27.
                byte PC24Address = ( byte )( ( 40 - Channel ) + 2 );

                // If the channel is below 2 then send it the old way.
                if ( Channel >= 2 )
                {
                    // The fetched float is multiplied by 1000, so 24.1 becomes 24100, the same
                    // magnitude as the limits for channels 2 and 12 (22637.75 to 25266.65).
                    return XFECommunication.SecondFetchOutboundIEEE754Float(PC24Address) * 1000.0f;
                }
                else // 0 or 1 never converted.
                {
                    // Channels 0 and 1 return the raw count on both firmware paths.
                    return GetVoltageCount(Channel);
                }
            }

            // Otherwise (firmware revision 0.41 & before) get the value normally, using
            // the constants below to convert it.

            short Count = GetVoltageCount(Channel);
            // Older firmware returns the count times a per-channel factor. For example, a count of
            // 860 on channel 2 gives 860 × 29.21 = 25120.6, which falls inside that channel's
            // limits. Channels outside 0 to 15 return 0.0.
            switch (Channel)
            {
                case 0: // Pressure sensor
                case 1: // Test point T232
                    VoltageVal = Count;
                    break;
                case 2: // Fused tray heater 
                case 12:// Fused 24V drive voltage
                    VoltageVal = Count * 29.21;
                    break;
                case 3: //5V digital
                case 4: //5V analog
                case 5: //5V ADC ref
                    VoltageVal = Count * 6.10;
                    break;
                case 8: //Unfused 12V
                case 9: //Fused 12V
                    VoltageVal = Count * 14.68;
                    break;

                case 6: //Test point T248
                case 7: //Test point T288
                case 10: //Test point T252
                case 11: //Test point T280
                case 13: //Test point T168
                case 14: //Digital 3.3
                case 15: //0.238 ref
                    VoltageVal = Count * 4.888;
                    break;
            }
            return VoltageVal;
        }

        public override double GetVoltageMinimum(int Channel)
        {
            double Val = 0;

            // Channels without a case (0, 1, 6, 7, 10, 11, 13 and any out-of-range number) return
            // 0, so they have no lower bound.
            switch ( Channel )
            {
                case 2: //Fused tray heater 
                case 12: //Fused 24V drive voltage
                    Val = 22637.75;
                    break;
                case 3: //5V digital
                case 4: //5V analog
                case 5: //5V ADC ref
                    Val = 4727.50;
                    break;
                case 8: //Unfused 12V
                case 9: //Fused 12V
                    Val = 11377;
                    break;
                case 14: //Digital 3.3
                    Val = 3128.32;
                    break;
                case 15: //0.238 ref
                    Val = 215.072;
                    break;
            }
            return Val;
        }

        public override double GetVoltageMaximum(int Channel)
        {
            // The 1e10 default leaves channels without a case effectively unbounded above.
            double Val = 10000000000;

            switch ( Channel )
            {
                case 2: //Fused tray heater 
                case 12: //Fused 24V drive voltage
                    Val = 25266.65;
                    break;
                case 3: //5V digital
                case 4: //5V analog
                case 5: //5V ADC ref
                    Val = 5276.5;
                    break;
                case 8: //Unfused 12V
                case 9: //Fused 12V
                    Val = 12698.2;
                    break;
                case 14: //Digital 3.3
                    Val = 3470.48;
                    break;
                case 15: //0.238 ref
                    Val = 263.952;
                    break;
            }
            return Val;
        }

        public void GoOffline(int duration)
        {
            if (!XFECommunication.Connected)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (MotorBoardRevision)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.CommunicationFailure);
            }

            // Negative values become 1 and values above 255 become 255, so the duration fits the
            // single byte. For example, -5 gives 1, 300 gives 255, and 0 stays 0.
            if ( duration < 0 )
            {
                duration = 1;
            }
            if ( duration > 255 )
            {
                duration = 255;
            }

            // Command 0xA5 carries the clamped duration in byte 1. A send failure is rethrown as
            // XFEApplicationException, unlike the gripper and heartbeat setters, which swallow
            // errors.
            byte[] ControllerBuffer = new byte[ 4 ] { 0xA5, ( byte )duration, 0x00, 0x00 };
            try
            {
                XFECommunication.Send ( BoardAddress.HC12, ControllerBuffer );
            }
            catch
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException ( "Communication Error (GoOffline)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ApplicationError );
            }
        }
    }
}
