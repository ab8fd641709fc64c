/*
 * Simulates the monitoring controller by keeping LED, gripper and stripper states in memory and
 * answering health queries with fixed values. LED power is held as bytes and clamped when set, and
 * an LED switch changes only on a real transition. GetSpecialProperty and SetSpecialProperty
 * expose these states by case-insensitive name. Voltage channels return constant readings that sit
 * inside their own minimum and maximum bounds, while under-voltage and overload checks return
 * all-false flags. The motor simulator reads and writes StripperStatus and GripperStatus here
 * around its moves.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading;
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Instrument.Controller;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;

namespace Controller.XFe_24Sim
{
    public class ControllerMonitoringXFe_24Sim : ControllerMonitoringSimulationBase
    {
        /// <summary>
        /// Power level for each LED colour, stored as a byte so the int properties must clamp
        /// before casting.
        /// </summary>
        private byte _BlueLEDPower;
        private byte _AmberLEDPower;
        private byte _RedLEDPower;
        private bool _BlueLED;
        private bool _AmberLED;
        private bool _RedLED;
        /// <summary>
        /// Backs GripperStatus and also every gripper sensor property, so setting the gripper
        /// status moves all the sensors with it.
        /// </summary>
        private bool _gripperStatus;
        /// <summary>
        /// Set and cleared by the motor simulator around gripper-elevator and homing moves.
        /// </summary>
        private bool _stripperStatus;
        private EventWaitHandle _waitHandle;

        /// <summary>
        /// Order matters here. ForceAllledOff clears all LED flags first, so the later BlueLED =
        /// true passes the setter's no-change check and turns blue on. Each power defaults to 0x70
        /// unless a value is given.
        /// </summary>
        public ControllerMonitoringXFe_24Sim(IControllerCommunication InstrComm, IEventAggregator eventAggregator, byte blue = 0x70, byte amber = 0x70, byte red = 0x70) : base(InstrComm, eventAggregator)
        {
            ForceAllledOff();
            _BlueLEDPower = blue;
            _AmberLEDPower = amber;
            _RedLEDPower = red;
            BlueLED = true;
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            _gripperStatus = false;
            _stripperStatus = false;
            MinimumFirmware = 0.72;
        }

        //setting the different isntruments LED power
        public virtual int BlueLEDPower { get => _BlueLEDPower; set { if (value > 0xff) value = 0xff; if (value < 0) value = 0; _BlueLEDPower = (byte)value; } }
        /// <summary>
        /// Each power setter clamps to 0..255 before the byte cast, so 300 stores 255 and -5 stores
        /// 0 instead of wrapping.
        /// </summary>
        public virtual int AmberLEDPower { get => _AmberLEDPower; set { if (value > 0xff) value = 0xff; if (value < 0) value = 0; _AmberLEDPower = (byte)value; } }
        public virtual int RedLEDPower { get => _RedLEDPower; set { if (value > 0xff) value = 0xff; if (value < 0) value = 0; _RedLEDPower = (byte)value; } }

        //setting the different instruments LED status
        public bool BlueLED { get => _BlueLED; set { if (value == _BlueLED) return; if (value) { var b = BlueLEDPower; }; _BlueLED = value; } }
        /// <summary>
        /// Each LED setter returns early when the value is unchanged and otherwise stores the new
        /// flag.
        /// </summary>
        public bool AmberLED { get => _AmberLED; set { if (value == _AmberLED) return; if (value) { var b = AmberLEDPower; }; _AmberLED = value; } }
        public bool RedLED { get => _RedLED; set { if (value == _RedLED) return; if (value) { var b = RedLEDPower; }; _RedLED = value; } }

        /// <summary>
        /// Writes the backing fields directly, bypassing the setters' change checks.
        /// </summary>
        public void ForceAllledOff()
        {
            _RedLED = false;
            _BlueLED = false;
            _AmberLED = false;
        }

        //toggling the gripper statu
        public override bool GripperStatus { get { return _gripperStatus; } set { _gripperStatus = value; } }
        private bool GripperStatusToIdle()
        {
            return false;
        }

        //toggling the stripper status
        public bool StripperStatus { get { return _stripperStatus; } set { _stripperStatus = value; } }
        /// <summary>
        /// Stripper and gripper overload never trip in this simulation.
        /// </summary>
        public bool StripperOverload { get { return false; } }
        public override bool GripperOverload { get { return false; } }
        /// <summary>
        /// GripperSensors and both individual sensors mirror _gripperStatus rather than holding
        /// their own state.
        /// </summary>
        public override bool GripperSensors { get { return _gripperStatus; } }
        public bool GripperSensor1 { get { return _gripperStatus; } }
        public bool GripperSensor2 { get { return _gripperStatus; } }
        //needed this for XFe-24
        public override object GetSpecialProperty(string PropertyName)
        {
            // Names are lowercased before matching, so lookup ignores case and a null name throws.
            // StripperStatus answers only to the key "sripperstatus" as spelled here. Any
            // unmatched name returns a boxed int 0 rather than null.
            switch (PropertyName.ToLower())
            {
                case "grippersensor1":
                    {
                        return GripperSensor1;
                    }
                case "grippersensor2":
                    {
                        return GripperSensor1;
                    }
                case "stripperoverload":
                    {
                        return StripperOverload;
                    }
                case "gripperstatus":
                    {
                        return GripperStatus;
                    }
                case "sripperstatus":
                    {
                        return StripperStatus;
                    }
                case "gripperoverload":
                    {
                        return GripperOverload;
                    }
                case "grippersensors":
                    {
                        return GripperSensors;
                    }
                case "blueled":
                    {
                        return BlueLED;
                    }
                case "amberled":
                    {
                        return AmberLED;
                    }
                case "redled":
                    {
                        return RedLED;
                    }
                case "blueledpower":
                    {
                        return BlueLEDPower;
                    }
                case "amberledpower":
                    {
                        return AmberLEDPower;
                    }
                case "redledpower":
                    {
                        return RedLEDPower;
                    }
                default:
                    {
                        return 0;
                    }
            }
        }
        public override void SetSpecialProperty(string PropertyName, object Value)
        {
            // Only the writable states can be set here; unlisted names, including the overload and
            // sensor keys, are silently ignored. Value is unboxed, so it must hold exactly a bool
            // for the LED and status keys and exactly an int for the power keys. A boxed byte or
            // long throws InvalidCastException.
            switch (PropertyName.ToLower())
            {
                case "gripperstatus":
                    {
                        GripperStatus=(bool) Value;
                        break;
                    }
                case "sripperstatus":
                    {
                        StripperStatus = (bool)Value;
                        break;
                    }
                case "blueled":
                    {
                        BlueLED = (bool)Value;
                        break;
                    }
                case "amberled":
                    {
                        AmberLED = (bool)Value;
                        break;
                    }
                case "redled":
                    {
                        RedLED = (bool)Value;
                        break;
                    }
                case "blueledpower":
                    {
                        // Goes through the property, so out-of-range ints are clamped.
                        BlueLEDPower = (int)Value;
                        break;
                    }
                case "amberledpower":
                    {
                        AmberLEDPower = (int)Value;
                        break;
                    }
                case "redledpower":
                    {
                        RedLEDPower = (int)Value;
                        break;
                    }
            }
        }
        /// <summary>
        /// Returns six all-false flags, one for each under-voltage description channel 0 to 5.
        /// </summary>
        public override bool[] CheckUnderVoltageStatus()
        {
            return new bool[6];
        }
        /// <summary>
        /// Returns three all-false flags, matching overload description channels 0 to 2.
        /// </summary>
        public override bool[] CheckOverloadVoltageStatus()
        {
            return new bool[3];
        }
        /// <summary>
        /// Channels outside 0..5 get an empty string.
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
        /// Covers channels 0 to 15, the same range GetVoltage answers; any other channel gets an
        /// empty string.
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
        /// Readings are constant and grouped by channel, and each group's value lies inside the
        /// bounds that GetVoltageMinimum and GetVoltageMaximum give that group. Example: channel 1
        /// reads 23952.2 against 22637.75 to 25266.65, and channel 15 reads 239.512 against 215.072
        /// to 263.952. Unknown channels read 0.
        /// </summary>
        public override double GetVoltage(int Channel)
        {
            double RetVal = 0;
            switch (Channel)
            {
                case 0: RetVal = 54; break;
                case 13: RetVal = 625.66; break;
                case 1:
                case 5:
                case 7:
                case 11:
                case 12:
                    RetVal = 23952.2; break;
                case 2:
                case 3:
                case 4:
                    RetVal = 5003.5; break;
                case 6:
                case 8:
                case 9:
                case 10:
                    RetVal = 12037.6; break;
                case 14: RetVal = 3299.4; break;
                case 15: RetVal = 239.512; break;
            }

            return RetVal;
        }

        /// <summary>
        /// Channels 0, 13 and any unlisted channel get a minimum of 0, so their readings of 54 and
        /// 625.66 sit within bounds.
        /// </summary>
        public override double GetVoltageMinimum(int Channel)
        {
            double RetVal = 0;
            switch (Channel)
            {
                case 1:
                case 5:
                case 7:
                case 11:
                case 12:
                    RetVal = 22637.75; break;
                case 2:
                case 3:
                case 4:
                    RetVal = 4727.5; break;
                case 6:
                case 8:
                case 9:
                case 10:
                    RetVal = 11377; break;
                case 14: RetVal = 3128.32; break;
                case 15: RetVal = 215.072; break;
            }

            return RetVal;
        }
        /// <summary>
        /// Starts at 1e10, so channels without a listed maximum, including 0 and 13, have an
        /// effectively open upper bound.
        /// </summary>
        public override double GetVoltageMaximum(int Channel)
        {
            double RetVal = 1e10;
            switch (Channel)
            {
                case 1:
                case 5:
                case 7:
                case 11:
                case 12:
                    RetVal = 25266.65; break;
                case 2:
                case 3:
                case 4:
                    RetVal = 5276.5; break;
                case 6:
                case 8:
                case 9:
                case 10:
                    RetVal = 12698.2; break;
                case 14: RetVal = 3470.48; break;
                case 15: RetVal = 263.952; break;
            }

            return RetVal;
        }
    }
}
