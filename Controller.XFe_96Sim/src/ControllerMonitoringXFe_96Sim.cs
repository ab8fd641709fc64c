/*
 * Simulates the monitoring board by keeping LED, gripper and stripper state in fields and
 * answering voltage queries from fixed tables. Callers reach that state either through the typed
 * properties or by name through GetSpecialProperty and SetSpecialProperty. Those map lower-cased
 * names onto the same properties, so both paths read and write the same fields. The motor
 * simulator casts its monitoring controller to this type, reads GripperStatus and GripperSensors
 * before a Z move, and toggles StripperStatus around gripper moves. For each voltage channel,
 * GetVoltage gives the reading, GetVoltageMinimum and GetVoltageMaximum give its band, and the
 * description methods give its label.
 */
using System;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using System.Threading;
namespace Controller.XFe_96Sim
{
    /// <summary>
    /// Monitoring simulator. It holds LED, gripper and stripper state in memory and reports fixed
    /// voltages, with no under-voltage or overload faults.
    /// </summary>
    public class ControllerMonitoringXFe_96Sim:ControllerBase.ControllerMonitoringSimulationBase
    {
        /// <summary>
        /// Stored as bytes, so every stored power is already within 0..255. The int-typed power
        /// properties clamp any value before writing it here.
        /// </summary>
        private byte _BlueLEDPower;
        private byte _AmberLEDPower;
        private byte _RedLEDPower;
        /// <summary>
        /// On/off switches kept apart from the power fields. Switching an LED off leaves its power
        /// value as it was, and switching it back on reports the same power.
        /// </summary>
        private bool _BlueLED;
        private bool _AmberLED;
        private bool _RedLED;
        /// <summary>
        /// Backs GripperStatus and, through it, all three gripper sensor properties. It starts
        /// false.
        /// </summary>
        private bool _gripperStatus;
        /// <summary>
        /// Backs StripperStatus. The motor simulator sets it when a Z move engages the stripper,
        /// and clears it after that move or when an R move starts.
        /// </summary>
        private bool _stripperStatus;
        private EventWaitHandle _waitHandle;

        /// <summary>
        /// All three LED powers default to 112 when the caller gives none.
        /// </summary>
        public ControllerMonitoringXFe_96Sim(MIRONO.Infrastructure.Instrument.Controller.IControllerCommunication InstrComm, IEventAggregator eventAggregator,
                                             byte blue = 112, byte amber = 112, byte red = 112)
            : base(InstrComm, eventAggregator)
        {
            // These go straight into the byte fields without clamping, which is not needed here
            // because the parameters are already bytes.
            _BlueLEDPower = blue;
            _AmberLEDPower = amber;
            _RedLEDPower = red;
            // The blue LED starts switched on. Amber and red start off.
            BlueLED = true;
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            _gripperStatus = false;
            _stripperStatus = false;
            // Firmware below 0.72 is held to the base's minimum check. The motor simulator also
            // compares against 0.72 to decide the motor type.
            MinimumFirmware = 0.72;

        }

        /// <summary>
        /// An int view of a byte field. A read after a write returns the clamped value, not the
        /// value that was written.
        /// </summary>
        public virtual int RedLEDPower
        {
            get
            {
                return _RedLEDPower;
            }

            set
            {
                // Clamps to the byte range before storing, so 300 is stored as 255 and -5 as 0.
                // Without the clamp the cast would wrap instead.
                if (value > 255)
                    value = 255;
                if (value < 0)
                    value = 0;
                _RedLEDPower = (byte)value;
            }
        }
        public virtual Int32 BlueLEDPower
        {
            get { return _BlueLEDPower; }
            // Same clamp as the red setter: 1000 is stored as 255 and -1 as 0.
            set
            {


                if (value > 255)
                    value = 255;
                if (value < 0)
                    value = 0;
                _BlueLEDPower = (byte)value;
            }
        }
        public virtual Int32 AmberLEDPower
        {
            get { return _AmberLEDPower; }
            set
            {

                // Both edges are covered, so -200 becomes 0 here instead of wrapping to a large
                // byte value.
                if (value > 255)
                    value = 255;
                if (value < 0)
                    value = 0;
                _AmberLEDPower = (byte)value;

            }
        }

        /// <summary>
        /// Plain stored flag. Setting it triggers nothing else in this class and does not touch
        /// BlueLEDPower.
        /// </summary>
        public bool BlueLED
        {
            get { return _BlueLED; }
            set
            {
                _BlueLED = value;

            }
        }
        public bool AmberLED
        {
            get { return _AmberLED; }
            set
            {
                _AmberLED = value;

            }
        }
        public bool RedLED
        {
            get { return _RedLED; }
            set
            {
                _RedLED = value;

            }
        }



        /// <summary>
        /// The value comes back boxed as object, so callers must unbox it to the property's own
        /// type: bool for the LED, gripper, stripper and overload entries, and int for the three
        /// powers. A null name throws at ToLower.
        /// </summary>
        public override object GetSpecialProperty(string PropertyName)
        {
            // Names are matched in lower case, so any casing works. "greenled" and "greenledpower"
            // are aliases for the blue LED.
            switch (PropertyName.ToLower())
            {
             
                case "grippersensor1":
                    return GripperSensor1;
                // Gives the same value as the "grippersensor1" key, because every gripper sensor
                // property returns the gripper status.
                case "grippersensor2":
                    return GripperSensor1;
                // Always false, since StripperOverload is fixed and has no setter.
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
                case "greenled":
                    return BlueLED;
                case "amberled":
                    return AmberLED;
                case "redled":
                    return RedLED;


                // Returns the int property rather than the byte field, so the result unboxes as
                // int and can be passed straight back to SetSpecialProperty.
                case "greenledpower":
                case "blueledpower":
                    return BlueLEDPower;

                case "amberledpower":
                    return AmberLEDPower;

                case "redledpower":
                    return RedLEDPower;
                // Unknown names return a boxed int 0, not null. Callers that cast to bool will
                // fail on that value.
                default:
                    return 0;

            }
        }

        /// <summary>
        /// Only the switches and powers listed here can be written. Overload flags, sensor readings
        /// and the green aliases have no case and fall through with no effect.
        /// </summary>
        public override void SetSpecialProperty(string PropertyName, object Value)
        {
            // Value must already be of the exact type cast in each branch: bool for switches, int
            // for powers. Any other type throws InvalidCastException. Unknown names are ignored
            // silently.
            switch (PropertyName.ToLower())
            {
         
                
                // Writing the gripper status also changes every gripper sensor reading, since all
                // of them return this flag.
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
                case "redled":
                    RedLED = (bool)Value;
                    break;
                // Goes through the clamping setter, so a boxed int 400 is stored as 255. A boxed
                // byte or long throws at the cast instead.
                case "blueledpower":
                    BlueLEDPower = (int)Value;
                    break;
                case "amberledpower":
                    AmberLEDPower = (int)Value;
                    break;
                case "redledpower":
                    RedLEDPower = (int)Value;
                    break;
               
                    
            }
            
                
            
            
        }



        /// <summary>
        /// Plain storage. The motor simulator reads it before a Z move and engages the stripper
        /// only while it reads false.
        /// </summary>
        public override bool GripperStatus
        {
            get
            {
                return _gripperStatus;
            }

            set
            {
                _gripperStatus = value;
            }

        }

        /// <summary>
        /// Always reports false.
        /// </summary>
        private bool GripperStatusToIdle()
        {
            return false;
        }

        /// <summary>
        /// Toggled by the motor simulator. It is set true when a Z move engages the stripper, and
        /// cleared after that move completes or when an R move starts with it set.
        /// </summary>
        public bool StripperStatus
        {
            get
            {
                return _stripperStatus;
            }

            set
            {
                _stripperStatus = value;
            }

        }
        /// <summary>
        /// Fixed at false with no setter, so no caller can raise a stripper overload.
        /// </summary>
        public bool StripperOverload
        {
            get
            {
                return false;
            }

        }

        /// <summary>
        /// Never reports an overload.
        /// </summary>
        public override bool GripperOverload
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// All gripper sensor properties just mirror the stored gripper status.
        /// </summary>
        public bool GripperSensors
        {
            get
            {
                return _gripperStatus;
            }
        }
        public bool GripperSensor1
        {
            get
            {
                return _gripperStatus;
            }
        }
        public bool GripperSensor2
        {
            get
            {
                return _gripperStatus;
            }
        }

        /// <summary>
        /// Six channels, all false, so no under-voltage condition is ever raised. The length must
        /// match the six descriptions below.
        /// </summary>
        public override bool[] CheckUnderVoltageStatus()
        {
            // A new array is built on each call, so a caller that changes it does not affect later
            // results.
            return (new bool[6]);
        }

        /// <summary>
        /// Three channels, all false, matching the three overload descriptions.
        /// </summary>
        public override bool[] CheckOverloadVoltageStatus()
        {
            return (new bool[3]);
        }

        /// <summary>
        /// Channels outside 0..5 get an empty description.
        /// </summary>
        public override string GetUnderVoltageDescription(int channel)
        {
            // Indexes match CheckUnderVoltageStatus, so a flag at index i is labelled by
            // description i.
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
            // Labels indexes 0..2 of CheckOverloadVoltageStatus. Any other channel gets an empty
            // string.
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
        /// Channels 0..15. Channel 13 and anything out of range return an empty string.
        /// </summary>
        public override string GetVoltageDescription(int channel)
        {
            // Descriptions repeat: channels 1 and 7 share one text, as do 5 and 11, so channels
            // must be told apart by number and not by label.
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
                // Channel 13 has no label, yet GetVoltage still returns a reading for it.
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
        /// Each nominal reading lies inside its own min/max band, e.g. channel 2: 4727.5 ≤ 5003.5 ≤
        /// 5276.5. Channels outside 0..15 read 0.
        /// </summary>
        public override double GetVoltage(int Channel)
        { 
            double value = 0;
            switch (Channel)
            {
                // Channel 0 has no band in the minimum and maximum methods, so its 54.0 always
                // falls inside 0 to 10000000000.0.
                case 0:
                    value = 54.0;
                    break;
                case 2:
                    value = 5003.5;
                    break;
                case 3:
                    value = 5003.5;
                    break;
                case 4:
                    value = 5003.5;
                    break;
                // Channel 6 reads 12037.6, inside its band of 11377.0 to 12698.2.
                case 6:
                    value = 12037.6;
                    break;
                case 1:
                    value = 23952.2;
                    break;
                case 5:
                    value = 23952.2;
                    break;
                case 7:
                    value = 23952.2;
                    break;
                case 8:
                    value = 12037.6;
                    break;
                case 9:
                    value = 12037.6;
                    break;
                case 10:
                    value = 12037.6;
                    break;
                case 11:
                    value = 23952.2;
                    break;
                case 12:
                    value = 23952.2;
                    break;
                // Channel 13 reads 625.66. Like channel 0, it has only the default band, so it is
                // never out of range.
                case 13:
                    value = 625.66;
                    break;
                case 14:
                    value = 3299.4;
                    break;
                case 15:
                    // Channel 15 reads 239.512 against a band of 215.072 to 263.952.
                    value = 239.512;
                    break;

                default:
                    break;
            }
            return value;
        }
        /// <summary>
        /// Channels 0 and 13 have no case here, so their minimum is 0.
        /// </summary>
        public override double GetVoltageMinimum(int Channel)
        {
            // Starts at 0. Channels outside 0..15 read 0 and also get a minimum of 0, so with the
            // large default maximum they pass the range check.
            double value = 0;

            switch (Channel)
            {
                // Bands are shared: channels 2..4 share one; 1, 5, 7, 11 and 12 share another; and
                // 6, 8, 9 and 10 a third. A changed nominal value must stay inside its group's
                // band.
                case 2:
                    value = 4727.5;
                    break;
                case 3:
                    value = 4727.5;
                    break;
                case 4:
                    value = 4727.5;
                    break;
                case 6:
                    value = 11377.0;
                    break;
                case 1:
                    value = 22637.75;
                    break;
                case 5:
                    value = 22637.75;
                    break;
                case 7:
                    value = 22637.75;
                    break;
                case 8:
                    value = 11377.0;
                    break;
                case 9:
                    value = 11377.0;
                    break;
                case 10:
                    value = 11377.0;
                    break;
                case 11:
                    value = 22637.75;
                    break;
                case 12:
                    value = 22637.75;
                    break;
                // Channel 14 reads 3299.4, between this 3128.32 and its maximum of 3470.48.
                case 14:
                    value = 3128.32;
                    break;
                case 15:
                    value = 215.072;
                    break;

                default:
                    break;
            }
            return value;

        }
        public override double GetVoltageMaximum(int Channel)
        {
            // The very large default means channels without a case, such as 0 and 13, never exceed
            // their maximum. Together with the 0 minimum, those channels are never out of range.
            double value = 10000000000.0;

            // Each case here pairs with a case in GetVoltageMinimum. A channel given a maximum but
            // no minimum would have a lower bound of 0.
            switch (Channel)
            {
                case 2:
                    value = 5276.5;
                    break;
                case 3:
                    value = 5276.5;
                    break;
                case 4:
                    value = 5276.5;
                    break;
                case 6:
                    value = 12698.2;
                    break;
                case 1:
                    value = 25266.65;
                    break;
                case 5:
                    value = 25266.65;
                    break;
                case 7:
                    value = 25266.65;
                    break;
                case 8:
                    value = 12698.2;
                    break;
                case 9:
                    value = 12698.2;
                    break;
                case 10:
                    value = 12698.2;
                    break;
                case 11:
                    value = 25266.65;
                    break;
                case 12:
                    value = 25266.65;
                    break;
                case 14:
                    value = 3470.48;
                    break;
                case 15:
                    value = 263.952;
                    break;

                default:
                    break;
            }
            return value;

        }
    }
}
