/*
 * Drives and reads Mainboard2 hardware: three LEDs with cached power levels, the gripper and
 * stripper actuators, cover and overload status bits, and supply-voltage diagnostics. Each command
 * is a four-byte array sent through XFECommunication, with a fixed first byte, an LED channel in
 * byte 1 and the value in byte 3. Status readers call GetBoardStatus and then test bits of
 * LastBoardStatus bytes 0 to 2. The gripper and stripper setters interlock, each closing the other
 * before opening. GetSpecialProperty and SetSpecialProperty expose selected members by name.
 */
using System;
using System.Threading;
using Xfe.Instrument.Controller.Exceptions;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Instrument.Controller;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Diagnostics;
using Xfe.Instrument.Controller.Enums;
using ControllerBase;

namespace Controller.XFe_96
{
    public class ControllerMonitoringXFe_96 : ControllerMonitoringBase
    {
        #region Private Data        
        /// <summary>
        /// Power level 0–255 for each LED. The level is kept while that LED is off and is sent only
        /// while it is on.
        /// </summary>
        private byte _BlueLEDPower;
        private byte _AmberLEDPower;
        private byte _RedLEDPower;
        /// <summary>
        /// On/off state as last sent; the setters change these only after the send succeeds.
        /// </summary>
        private bool _BlueLED;
        private bool _AmberLED;
        private bool _RedLED;
        /// <summary>
        /// Manual-reset handle used only for timed waits. It is reset and then waited on for 500
        /// ms, and nothing in this class signals it, so each wait runs its full time.
        /// </summary>
        private EventWaitHandle _waitHandle;
        #endregion

        #region Constructor
        /// <summary>
        /// Needs a connected link, since ForceAllledOff throws otherwise. The order matters: the
        /// LEDs are forced off and their flags cleared, the powers are stored (112 each by
        /// default), and only then is BlueLED turned on. That setter sends the stored blue power
        /// and sends only on a change from off. The wait handle must exist before the stripper
        /// pulse, whose setters wait on it. The pulse closes the gripper, opens the stripper and
        /// closes it again, blocking for about 2.5 seconds of waits and sleep.
        /// </summary>
        public ControllerMonitoringXFe_96(IControllerCommunication InstrComm,
            IEventAggregator eventAggregator, byte blue = 112, byte amber = 112, byte red = 112)
            : base(InstrComm, eventAggregator)
        {
            ForceAllledOff();
            _BlueLEDPower = blue;
            _AmberLEDPower = amber;
            _RedLEDPower = red;
            BlueLED = true;
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            StripperStatus = true;
            Thread.Sleep(500);
            StripperStatus = false;
            MinimumFirmware = 0.72;
        }
        #endregion

        #region Blue, Amber and Red LEDs
        /// <summary>
        /// Clamps the input to 0–255, so 300 becomes 255 and -5 becomes 0. It then sends the value
        /// on channel 0 only if it differs from the stored level and the blue LED is on. While the
        /// LED is off, the level is just stored and goes out with the next BlueLED = true. If the
        /// send throws, the stored level stays unchanged. No connection check is made here.
        /// </summary>
        public virtual int BlueLEDPower
        {
            get
            {
                return _BlueLEDPower;
            }
            set
            {
                int Value = value;
                if (Value > 0xFF)
                {
                    Value = 0xFF;
                }
                if (Value < 0)
                {
                    Value = 0;
                }

                byte[] CMD_SET_LED = { 0x8A, 0, 0, 0 };

                // value
                CMD_SET_LED[3] = (byte)Value;

                try
                {
                    if (_BlueLEDPower != Value)
                        if (BlueLED)
                            XFECommunication.Send(BoardAddress.Mainboard2, CMD_SET_LED);
                }
                catch
                {
                    return;
                }
                _BlueLEDPower = (byte)Value;
            }
        }
        /// <summary>
        /// Same clamp, change-only and on-only rules as BlueLEDPower, on channel 1 with the amber
        /// flag.
        /// </summary>
        public virtual int AmberLEDPower
        {
            get
            {
                return _AmberLEDPower;
            }
            set
            {
                int Value = value;
                if (Value > 0xFF)
                {
                    Value = 0xFF;
                }
                if (Value < 0)
                {
                    Value = 0;
                }

                byte[] CMD_SET_LED = { 0x8A, 1, 0, 0 };

                // value
                CMD_SET_LED[3] = (byte)Value;
                try
                {
                    if (_AmberLEDPower != Value)
                        if (AmberLED)
                            XFECommunication.Send(BoardAddress.Mainboard2, CMD_SET_LED);
                }
                catch
                {
                    return;
                }
                _AmberLEDPower = (byte)Value;
            }
        }
        /// <summary>
        /// Same rules again, on channel 2 with the red flag.
        /// </summary>
        public virtual int RedLEDPower
        {
            get
            {
                return _RedLEDPower;
            }
            set
            {
                int Value = value;
                if (Value > 0xFF)
                {
                    Value = 0xFF;
                }
                if (Value < 0)
                {
                    Value = 0;
                }

                byte[] CMD_SET_LED = { 0x8A, 2, 0, 0 };

                // value
                CMD_SET_LED[3] = (byte)Value;
                try
                {
                    if (_RedLEDPower != Value)
                        if (RedLED)
                            XFECommunication.Send(BoardAddress.Mainboard2, CMD_SET_LED);
                }
                catch
                {
                    return;
                }
                _RedLEDPower = (byte)Value;
            }
        }
        /// <summary>
        /// Sends the stored blue power to turn the LED on, or 0 to turn it off, but only when the
        /// state changes, so setting true twice sends once. Throws when disconnected. A failed send
        /// leaves the flag unchanged, so a later set retries.
        /// </summary>
        public bool BlueLED
        {
            get { return _BlueLED; }
            set
            {
                if (!XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (BlueLED)", XFEInstrumentControllerExceptionType.LostCommunication);
                }
                byte CMD_SET_LED_Value = 0;
                if (value)
                    CMD_SET_LED_Value = _BlueLEDPower;

                byte[] CMD_SET_LED = { 0x8A, 0, 0, 0 };

                // value
                CMD_SET_LED[3] = CMD_SET_LED_Value;

                try
                {
                    if (_BlueLED != value)
                        XFECommunication.Send(BoardAddress.Mainboard2, CMD_SET_LED);

                }
                catch
                {
                    return;
                }
                _BlueLED = value;
            }
        }
        /// <summary>
        /// Mirrors BlueLED for channel 1, using the amber power.
        /// </summary>
        public bool AmberLED
        {
            get { return _AmberLED; }
            set
            {
                if (!XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (AmberLED)", XFEInstrumentControllerExceptionType.LostCommunication);
                }
                byte CMD_SET_LED_Value = 0;
                if (value)
                    CMD_SET_LED_Value = _AmberLEDPower;

                byte[] CMD_SET_LED = { 0x8A, 1, 0, 0 };
                // value
                CMD_SET_LED[3] = CMD_SET_LED_Value;

                try
                {
                    if (_AmberLED != value)
                        XFECommunication.Send(BoardAddress.Mainboard2, CMD_SET_LED);
                }
                catch
                {
                    return;
                }
                _AmberLED = value;
            }
        }
        /// <summary>
        /// Mirrors BlueLED for channel 2, using the red power.
        /// </summary>
        public bool RedLED
        {
            get { return _RedLED; }
            set
            {
                if (!XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (RedLED)", XFEInstrumentControllerExceptionType.LostCommunication);
                }
                byte CMD_SET_LED_Value = 0;
                if (value)
                    CMD_SET_LED_Value = _RedLEDPower;

                byte[] CMD_SET_LED = { 0x8A, 2, 0, 0 };
                // value
                CMD_SET_LED[3] = CMD_SET_LED_Value;

                try
                {
                    if (_RedLED != value)
                        XFECommunication.Send(BoardAddress.Mainboard2, CMD_SET_LED);
                }
                catch
                {
                    return;
                }
                _RedLED = value;
            }
        }
        /// <summary>
        /// Clears all three flags before the connection check, so they read false even when the
        /// method then throws. It sends level 0 to channels 0, 1 and 2 in turn, whatever the cached
        /// state. A failure on channel 0 or 1 stops the remaining sends, while a failure on channel
        /// 2 is ignored. Stored power levels are kept.
        /// </summary>
        public void ForceAllledOff()
        {
            _RedLED = false;
            _BlueLED = false;
            _AmberLED = false;

            if (!XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (ForceAllledOff)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            byte[] CMD_SET_LED = { 0x8A, 0, 0, 0 };
            try
            {
                XFECommunication.Send(BoardAddress.Mainboard2, CMD_SET_LED);
            }
            catch
            {
                return;
            }
            CMD_SET_LED[1] = 1;
            try
            {
                XFECommunication.Send(BoardAddress.Mainboard2, CMD_SET_LED);
            }
            catch
            {
                return;
            }
            CMD_SET_LED[1] = 2;
            try
            {
                XFECommunication.Send(BoardAddress.Mainboard2, CMD_SET_LED);
            }
            catch
            {
            }
        }
        #endregion

        #region Sensors
        /// <summary>
        /// Reads cover bits 6 and 7 of status byte 0; CoverStatus1 and CoverStatus2 each report one
        /// of these bits alone.
        /// </summary>
        public override bool CoverStatus
        {
            get
            {
                if (!XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get CoverStatus)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                GetBoardStatus();
                var Bit6 = BitStatus(6, LastBoardStatus(0));
                var Bit7 = BitStatus(7, LastBoardStatus(0));

                // cover is open if either is open
                return Bit6 || Bit7;
            }
        }

        public override bool CoverStatus1
        {
            get
            {
                if (!XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get CoverStatus1)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                GetBoardStatus();
                return BitStatus(6, LastBoardStatus(0));
            }
        }

        /// <summary>
        /// Each property issues its own GetBoardStatus, so reading CoverStatus1 and then
        /// CoverStatus2 uses two separate snapshots.
        /// </summary>
        public override bool CoverStatus2
        {
            get
            {
                if (!XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get CoverStatus1)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                GetBoardStatus();
                return BitStatus(7, LastBoardStatus(0));
            }
        }
        /// <summary>
        /// Sends gripper command 0x95 with value 0 and waits 500 ms. The return value reports
        /// failure, not state: true means the send threw, and the GripperStatus setter then gives
        /// up without sending its open or close command.
        /// </summary>
        private bool GripperStatusToIdle()
        {
            if (!XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (Set GripperStatus)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            byte[] CMD_SET_GRIPPER = { 0x95, 0, 0, 0 };
            try
            {
                XFECommunication.Send(BoardAddress.Mainboard2, CMD_SET_GRIPPER);
                _waitHandle.Reset();
                _waitHandle.WaitOne(500);
            }
            catch
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The getter reads bit 7 of status byte 1.
        /// </summary>
        public override bool GripperStatus
        {
            get
            {
                if (!XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get GripperStatus)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                GetBoardStatus();
                return BitStatus(7, LastBoardStatus(1));
            }

            // Every set first idles the gripper and then sends 0xAA to open or 0x55 to close, each
            // step followed by a 500 ms wait, so one set takes about a second. Opening first
            // closes the stripper. The stripper setter calls back into GripperStatus only when
            // opening, so the interlock does not recurse. Failures in the final send are
            // swallowed, and no state is cached.
            set
            {
                if (!XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Set GripperStatus)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                if (GripperStatusToIdle())
                    return;

                byte Value;

                if (value)  // open
                {
                    Value = 0xAA;
                    StripperStatus = false;
                }
                else
                {
                    Value = 0x55;  // close
                }

                byte[] CMD_SET_GRIPPER = { 0x95, 0, 0, 0 };

                // value
                CMD_SET_GRIPPER[3] = Value;

                try
                {
                    XFECommunication.Send(BoardAddress.Mainboard2, CMD_SET_GRIPPER);
                    _waitHandle.Reset();
                    _waitHandle.WaitOne(500); //Wait 500 ms for saftey :)
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// The getter reads bit 3 of status byte 0.
        /// </summary>
        public override bool StripperStatus
        {
            get
            {
                if (!XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get StripperStatus)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                GetBoardStatus();
                return BitStatus(3, LastBoardStatus(0));
            }

            // Setting true first closes the gripper, through its idle and close steps, and then
            // sends command 0x98 with 0xAA. Setting false sends 0x55 alone. Each path ends with a
            // 500 ms wait, and send failures are swallowed.
            set
            {
                if (!XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Set StripperStatus)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                byte Value;

                if (value)  // open
                {
                    Value = 0xAA;
                    GripperStatus = false;
                }
                else
                {
                    Value = 0x55;  // close
                }

                byte[] CMD_SET_STRIPPER = { 0x98, 0, 0, 0 };

                // value
                CMD_SET_STRIPPER[3] = Value;

                try
                {
                    XFECommunication.Send(BoardAddress.Mainboard2, CMD_SET_STRIPPER);
                    _waitHandle.Reset();
                    _waitHandle.WaitOne(500); //Wait 500 ms for safety :)
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Bit 5 of status byte 1, the same bit CheckOverloadVoltageStatus reports at index 0.
        /// </summary>
        public bool StripperOverload
        {
            get
            {
                if (!XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get StripperOverload)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                GetBoardStatus();
                return BitStatus(5, LastBoardStatus(1));
            }
        }
        /// <summary>
        /// Bit 7 of status byte 2, matching index 2 of CheckOverloadVoltageStatus.
        /// </summary>
        public override bool GripperOverload
        {
            get
            {
                if (!XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get GripperOverload)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                GetBoardStatus();
                return BitStatus(7, LastBoardStatus(2));
            }
        }
        /// <summary>
        /// True when bit 1 or bit 2 of StatusSensors is set. Unlike the status properties, these
        /// sensor reads make no connection check of their own.
        /// </summary>
        public override bool GripperSensors
        {
            get
            {
                bool RetValue = false;

                byte Sensors = StatusSensors;
                var Bit1 = BitStatus(1, Sensors);
                RetValue = BitStatus(2, Sensors);

                return Bit1 || RetValue;
            }
        }
        public bool GripperSensor1
        {
            get
            {
                byte Sensors = StatusSensors;
                return BitStatus(1, Sensors);
            }
        }
        public bool GripperSensor2
        {
            get
            {

                byte Sensors = StatusSensors;
                return BitStatus(2, Sensors);
            }
        }

        #endregion

        #region Special Property

        /// <summary>
        /// Matches the lower-cased name, so lookup ignores case, and a null name throws. The
        /// greenled and greenledpower keys return the blue values. An unknown name returns the
        /// boxed int 0 rather than false, so a caller that unboxes the result as bool gets an
        /// InvalidCastException. Status keys read the live properties and so query the board.
        /// </summary>
        public override object GetSpecialProperty(string PropertyName)
        {
            switch (PropertyName.ToLower())
            {
                case "grippersensor1":
                    return GripperSensor1;
                case "grippersensor2":
                    return GripperSensor2;
                case "stripperoverload":
                    return StripperOverload;
                case "gripperstatus":
                    return GripperStatus;
                case "sripperstatus":
                    return StripperStatus;
                case "gripperoverload":
                    return GripperOverload;
                case "grippersensors":
                    return GripperSensors;
                case "blueled":
                    return BlueLED;
                case "amberled":
                    return AmberLED;
                case "greenled":  // name changed to blue
                    return BlueLED;
                case "greenledpower":  // name changed to blue
                    return BlueLEDPower;
                case "blueledpower":
                    return BlueLEDPower;
                case "amberledpower":
                    return AmberLEDPower;
                case "redledpower":
                    return RedLEDPower;
                case "redled":
                    return RedLED;
            }
            return 0;
        }

        /// <summary>
        /// Covers only the writable members; unknown or read-only names are ignored without error.
        /// Value is unboxed directly, so it must be a boxed bool for the on/off and status keys and
        /// a boxed int for the power keys; a long or byte throws InvalidCastException. The greenled
        /// aliases are not accepted here.
        /// </summary>
        public override void SetSpecialProperty(string PropertyName, object Value)
        {
            switch (PropertyName.ToLower())
            {
                case "gripperstatus":
                    GripperStatus = (bool)Value;
                    break;
                case "sripperstatus":
                    StripperStatus = (bool)Value;
                    break;
                case "blueled":
                    BlueLED = (bool)Value;
                    break;
                case "amberled":
                    AmberLED = (bool)Value;
                    break;
                case "blueledpower":
                    BlueLEDPower = (int)Value;
                    break;
                case "amberledpower":
                    AmberLEDPower = (int)Value;
                    break;
                case "redledpower":
                    RedLEDPower = (int)Value;
                    break;
                case "redled":
                    RedLED = (bool)Value;
                    break;
            }
        }

        #endregion

        #region Runtime Diagnostics
        /// <summary>
        /// Takes one status snapshot and maps bits 0, 1, 3, 4, 5 and 6 of status byte 2 to indexes
        /// 0 to 5, the order GetUnderVoltageDescription labels. Bits 2 and 7 of that byte are the
        /// overload bits read elsewhere.
        /// </summary>
        public override bool[] CheckUnderVoltageStatus()
        {
            bool[] Result = new bool[6];
            GetBoardStatus();

            Result[0] = BitStatus(0, LastBoardStatus(2));
            Result[1] = BitStatus(1, LastBoardStatus(2));
            Result[2] = BitStatus(3, LastBoardStatus(2));
            Result[3] = BitStatus(4, LastBoardStatus(2));
            Result[4] = BitStatus(5, LastBoardStatus(2));
            Result[5] = BitStatus(6, LastBoardStatus(2));
            return Result;
        }

        /// <summary>
        /// Index 0 is bit 5 of status byte 1, index 1 is bit 2 of status byte 2, and index 2 is bit
        /// 7 of status byte 2; these match the Stripper, Tray Heater and Gripper labels.
        /// </summary>
        public override bool[] CheckOverloadVoltageStatus()
        {
            // One GetBoardStatus call, so all three flags come from the same snapshot.
            bool[] Result = new bool[3];
            GetBoardStatus();

            Result[0] = BitStatus(5, LastBoardStatus(1));
            Result[1] = BitStatus(2, LastBoardStatus(2));
            Result[2] = BitStatus(7, LastBoardStatus(2));

            return Result;
        }
        /// <summary>
        /// Labels indexes 0–5 from CheckUnderVoltageStatus; any other channel gets an empty string.
        /// </summary>
        public override string GetUnderVoltageDescription(int channel)
        {
            switch (channel)
            {
                case 0:
                    return "V24 Enviro heater";

                case 1:
                    return "V24 T-fused E-heater";

                case 2:
                    return "V12 backplane";

                case 3:
                    return "V LED";

                case 4:
                    return "V24 T-fused T-heater";

                case 5:
                    return "V24 drive";
            }
            return "";
        }

        /// <summary>
        /// Labels indexes 0–2 from CheckOverloadVoltageStatus; any other channel gets an empty
        /// string.
        /// </summary>
        public override string GetOverloadDescription(int channel)
        {
            switch (channel)
            {
                case 0:
                    return "Stripper";

                case 1:
                    return "Tray Heater";

                case 2:
                    return "Gripper";

            }
            return "";
        }
        /// <summary>
        /// Labels GetVoltage channels 0–15; channel 13 and any out-of-range channel return an empty
        /// string.
        /// </summary>
        public override string GetVoltageDescription(int channel)
        {
            switch (channel)
            {
                case 0:
                    return "Pressure Sensor";

                case 1:
                    return "Fused 24V Tray heater";

                case 2:
                    return "5V ADC Reference";

                case 3:
                    return "5V Digital supply";

                case 4:
                    return "5V Analog supply";

                case 5:
                    return "Fused 24V Environmental heater";

                case 6:
                    return "Fused 12V LED";

                case 7:
                    return "Fused 24V Tray heater";

                case 8:
                    return "Un-fused 12V Raw";

                case 9:
                    return "Fused 12V Raw";

                case 10:
                    return "Fused 12V to 5V Regulator";

                case 11:
                    return "Fused 24V Environmental heater";

                case 12:
                    return "Fused 24V Drive";

                case 13:
                    return "";

                case 14:
                    return "3.3V Digital supply";

                case 15:
                    return "0.238 Reference";

            }
            return "";
        }
        /// <summary>
        /// Throws when disconnected, reads the raw count for the channel and scales it by its
        /// group's factor. Channels 0 and 13 pass through unscaled; 1, 5, 7, 11 and 12 use 29.21; 2
        /// to 4 use 6.1; 6 and 8 to 10 use 14.68; 14 and 15 use 4.888. For example, a count of 800
        /// on channel 2 gives 4880, inside that channel's 4727.5 to 5276.5 limits. A channel
        /// outside 0–15 returns 0.
        /// </summary>
        public override double GetVoltage(int Channel)
        {
            double Result = 0;
            short VoltageCount;

            if (!XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (GetVoltage)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            VoltageCount = GetVoltageCount(Channel);

            switch (Channel)
            {
                // typical 2000
                // min = 1600
                case 0:  // 10K/3.3395 divider
                case 13:
                    Result = VoltageCount;
                    break;

                // typical 2409
                // min = 1987
                case 1: // 66K/8.3168 divider -->  29.21
                case 5:  // 66K/8.3168 divider
                case 7:  // 66K/8.3168 divider
                case 11:  // 66K/8.3168 divider
                case 12:  // 66K/8.3168 divider
                    Result = VoltageCount * 29.21;
                    break;

                // typical 1638 
                // max 1964
                case 2: // 20K/5 divider
                case 3:  // 20K/5 divider                          
                case 4:  // 20K/5 divider                          
                    Result = VoltageCount * 6.1;
                    break;

                // typical 2050 // 
                // max 2459
                case 6:  // 27K/3.387902 divider                         
                case 8:  // 27K/3.387902 divider 
                case 9:  // 27K/3.387902 divider
                case 10:  // 27K/3.387902 divider
                    Result = VoltageCount * 14.68;
                    break;

                // typical 1946
                // max 2334
                case 14:  // 62K/17.4136 divider
                case 15:  // 62K/17.4136 divider  
                    Result = VoltageCount * 4.888;
                    break;
            }
            return Result;
        }
        /// <summary>
        /// Lower limits in the same scaled units as GetVoltage, grouped the same way except that
        /// channels 14 and 15 differ. Channels 0 and 13, and any unlisted channel, get 0 and so
        /// have no lower limit. For example, channel 5 with a count of 800 reads 23368, above
        /// 22637.75.
        /// </summary>
        public override double GetVoltageMinimum(int Channel)
        {
            double Result = 0;
            switch (Channel)
            {
                case 1:
                case 5:
                case 7:
                case 11:
                case 12:
                    Result = 22637.75;
                    break;

                case 2:
                case 3:
                case 4:
                    Result = 4727.5;
                    break;

                case 6:
                case 8:
                case 9:
                case 10:
                    Result = 11377;
                    break;

                case 14:
                    Result = 3128.32;
                    break;
                case 15:
                    Result = 215.072;
                    break;
            }
            return Result;
        }

        /// <summary>
        /// Upper limits matching GetVoltageMinimum; unlisted channels keep 10000000000, which works
        /// as no upper limit. For example, channel 14 with a count of 700 reads 3421.6, between
        /// 3128.32 and 3470.48.
        /// </summary>
        public override double GetVoltageMaximum(int Channel)
        {
            double Result = 10000000000;
            switch (Channel)
            {
                case 1:
                case 5:
                case 7:
                case 11:
                case 12:
                    Result = 25266.65;
                    break;

                case 2:
                case 3:
                case 4:
                    Result = 5276.5;
                    break;

                case 6:
                case 8:
                case 9:
                case 10:
                    Result = 12698.2;
                    break;

                case 14:
                    Result = 3470.48;
                    break;
                case 15:
                    Result = 263.952;
                    break;
            }
            return Result;
        }

        #endregion
    }
}
