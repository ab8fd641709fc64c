/*
 * Simulates power-board monitoring for a 96P variant by specializing the 96 simulator's monitoring
 * class. The fault checks refresh the board status once and then pick single bits out of status
 * bytes 1 and 2 into boolean arrays. The indices of those arrays line up with the matching
 * description methods. Voltage readings convert a raw per-channel count with a factor chosen by
 * channel group, and the minimum and maximum methods give limits in the same scaled units so the
 * user interface can flag out-of-range channels. LED power setters mirror each value into
 * in-memory EEPROM fields, and special properties add two PIC24 entries before handing other names
 * to the base class.
 */
using System;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;

using MIRONO.Client.Domain;
using CommonServiceLocator;
using MIRONO.Infrastructure;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;

namespace ControllerXFe_96PSim
{
    public class ControllerMonitoringXFe_96PSim : Controller.XFe_96Sim.ControllerMonitoringXFe_96Sim
    {
        public ControllerMonitoringXFe_96PSim(MIRONO.Infrastructure.Instrument.Controller.IControllerCommunication InstrComm,
                                          IEventAggregator eventAggregator)
            : base(InstrComm, eventAggregator, 90, 90, 90)
        {
        }

        /// <summary>
        /// Checks whether or not there is an under voltage problem on the power board.
        /// </summary>
        /// <returns>An array of UnderVoltage_Channels values. A value of zero means no error, a value of one means there is an error</returns>
        public override bool[] CheckUnderVoltageStatus()
        {
            // Six entries, one per under-voltage channel; index i is described by
            // GetUnderVoltageDescription(i), so reordering the bits here must be mirrored in that
            // method.
            bool[] UnderVoltage_Channels = new bool[6];
            // Called once, ahead of every LastBoardStatus read below, so all bits are taken after
            // the refresh.
            GetBoardStatus();
            // Status byte 2 supplies bits 0, 1, 3, 4, 5 and 6 here; bit 2 is read as overload
            // channel 1 and bit 7 as overload channel 2, so between the two checks all eight bits
            // of byte 2 are used.
            UnderVoltage_Channels[0] = BitStatus(0, LastBoardStatus(2));
            UnderVoltage_Channels[1] = BitStatus(1, LastBoardStatus(2));
            UnderVoltage_Channels[2] = BitStatus(3, LastBoardStatus(2));
            UnderVoltage_Channels[3] = BitStatus(4, LastBoardStatus(2));
            UnderVoltage_Channels[4] = BitStatus(5, LastBoardStatus(2));
            UnderVoltage_Channels[5] = BitStatus(6, LastBoardStatus(2));
            return UnderVoltage_Channels;
        }

        /// <summary>
        /// Checks whether or not there is overloaded voltage problem on the power board.
        /// </summary>
        /// <returns>An array of OverloadVoltage_Channels values. A value of zero means no error, a value of one means there is an error</returns>
        public override bool[] CheckOverloadVoltageStatus()
        {
            // Three entries, indexed to match GetOverloadDescription: 0 Stripper, 1 Tray Heater, 2
            // Gripper.
            bool[] OverloadVoltage_Channels = new bool[3];

            GetBoardStatus();

            // Unlike the other two overload flags, channel 0 comes from bit 4 of status byte 1
            // rather than from byte 2.
            OverloadVoltage_Channels[0] = BitStatus(4, LastBoardStatus(1));
            OverloadVoltage_Channels[1] = BitStatus(2, LastBoardStatus(2));
            OverloadVoltage_Channels[2] = BitStatus(7, LastBoardStatus(2));
            return OverloadVoltage_Channels;
        }


        /// <summary>
        /// Returns the description for the given channel for under voltage. This allows the user interface to call this method to know the description
        /// for that channel.
        /// </summary>
        /// <param name="Channel">The channel (power supply) for which we want to know the description.</param>
        /// <returns>The description for the channel.</returns>
        public override string GetUnderVoltageDescription(int channel)
        {
            // Indices 0 to 5 match the array from CheckUnderVoltageStatus; any other channel
            // yields an empty string rather than an exception.
            switch (channel)
            {
                case 0: return "V24 Manifold heater";
                case 1: return "V24 T-fused E-heater";
                case 2: return "V12 backplane";
                case 3: return "V LED";
                case 4: return "V24 T-fused T-heater";
                case 5: return "V24 drive";
                default: return "";
            }
        }

        public override string GetOverloadDescription(int channel)
        {
            // Indices 0 to 2 match the array from CheckOverloadVoltageStatus; out-of-range
            // channels give an empty string.
            switch (channel)
            {
                case 0: return "Stripper";
                case 1: return "Tray Heater";
                case 2: return "Gripper";
                default: return "";
            }
        }

        public override string GetVoltageDescription(int channel)
        {
            // Covers channels 0 to 15, the same range that GetVoltage, GetVoltageMinimum and
            // GetVoltageMaximum handle; any other channel returns an empty string.
            switch (channel)
            {
                case 0: return "Pressure Sensor";
                case 1: return "Fused 24V Tray heater";
                case 2: return "5V ADC Reference";
                case 3: return "5V Digital supply";
                case 4: return "5V Analog supply";
                case 5: return "24V Manifold Heater";
                case 6: return "Fused 12V LED";
                case 7: return "Fused 24V Tray heater";
                case 8: return "Un-fused 12V Raw";
                case 9: return "Fused 12V Raw";
                case 10: return "Fused 12V to 5V Regulator";
                case 11: return "24V Manif. heater (Fuse Byp.)";
                case 12: return "Fused 24V Drive";
                case 13: return "";
                case 14: return "3.3V Digital supply";
                case 15: return "0.238 Reference";
                default: return "";
            }
        }

        public override double GetVoltage(int Channel)
        {
            // Stays 0 for any channel not listed in the switch, although GetVoltageCount is still
            // called for it.
            double dVoltage = 0;

            // The connection is checked before the count is requested, so a lost link surfaces as
            // a HardwareFailure exception instead of as a reading.
            if (!XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (GetVoltage)", XFEInstrumentControllerExceptionType.HardwareFailure);
            }

            short count = GetVoltageCount(Channel);

            // Multiply the count by a factor
            switch (Channel)
            {
                // Channels 0 and 13 pass the raw count through unscaled; the limit methods have no
                // case for them, so their limits stay at the defaults of 0 and 1e+10.
                case 0:
                case 13:
                    dVoltage = count;
                    break;
                case 1:
                case 5:
                case 7:
                case 11:
                case 12:
                    // Example: a count of 800 on channel 5 gives 800 times 29.21 = 23368, which
                    // lies inside that channel's limits of 22637.75 to 25266.65.
                    dVoltage = count * 29.21;
                    break;
                case 2:
                case 3:
                case 4:
                    dVoltage = count * 6.1;
                    break;
                case 6:
                case 8:
                case 9:
                case 10:
                    dVoltage = count * 14.68;
                    break;
                case 14:
                case 15:
                    dVoltage = count * 4.888;
                    break;
            }
            return dVoltage;
        }
        /// <summary>
        /// This method returns the minimum value allowed for the specified channel. This method allows the user interface to detect out of range conditions.
        /// </summary>
        /// <param name="Channel">The channel for which we want to know this voltage limit.</param>
        /// <returns></returns>
        public override double GetVoltageMinimum(int Channel)
        {
            // The default of 0 applies to channels 0 and 13 and to any unlisted channel, so only a
            // negative reading falls below it.
            double voltage = 0;
            switch (Channel)
            {
                case 1:
                case 5:
                case 7:
                case 11:
                case 12:
                    // Each limit is the group's GetVoltage factor times a count: 22637.75 = 775
                    // times 29.21 and the maximum 25266.65 = 865 times 29.21. The 6.1 and 14.68
                    // groups use the same counts of 775 and 865.
                    voltage = 22637.75;
                    break;
                case 2:
                case 3:
                case 4:
                    voltage = 4727.5;
                    break;
                case 6:
                case 8:
                case 9:
                case 10:
                    voltage = 11377;
                    break;
                case 14:
                    // Channel 14 uses counts 640 and 710 (3128.32 = 640 times 4.888, 3470.48 = 710
                    // times 4.888), and channel 15 uses 44 and 54 with the same factor, so the two
                    // channels share a factor but not their limits.
                    voltage = 3128.32;
                    break;
                case 15:
                    voltage = 215.072;
                    break;
            }
            return voltage;
        }
        /// <summary>
        /// This method returns the maximum value allowed for the specified channel. This method allows the user interface to detect out of range conditions.
        /// </summary>
        /// <param name="Channel">The channel for which we want to know this voltage limit.</param>
        /// <returns></returns>
        public override double GetVoltageMaximum(int Channel)
        {
            // Starts very large so that channels without a case are effectively unbounded above;
            // changing a factor in GetVoltage means recalculating the matching entries in both
            // limit tables.
            double voltage = 1e+10;
            switch (Channel)
            {
                case 1:
                case 5:
                case 7:
                case 11:
                case 12:
                    voltage = 25266.65;
                    break;
                case 2:
                case 3:
                case 4:
                    voltage = 5276.5;
                    break;
                case 6:
                case 8:
                case 9:
                case 10:
                    voltage = 12698.2;
                    break;
                case 14:
                    voltage = 3470.48;
                    break;
                case 15:
                    voltage = 263.952;
                    break;
            }
            return voltage;
        }

        #region EEPROM
        /// <summary>
        /// Each LED setter stores the value through the base class first and then copies it into
        /// the in-memory EEPROM fields; the getter reads only the base value, so the EEPROM copy
        /// plays no part in reading power.
        /// </summary>
        public override int BlueLEDPower
        {
            get
            {
                return base.BlueLEDPower;
            }
            set
            {
                base.BlueLEDPower = value;
                // WriteLEDPowerToEEPROM routes Blue into the green field, so setting blue power
                // changes what GreenLEDPower_EEPROM returns.
                WriteLEDPowerToEEPROM(LEDColor.Blue, value);
            }
        }
        public override int AmberLEDPower
        {
            get
            {
                return base.AmberLEDPower;
            }
            set
            {
                base.AmberLEDPower = value;
                WriteLEDPowerToEEPROM(LEDColor.Amber, value);
            }
        }

        public override int RedLEDPower
        {
            get
            {
                return base.RedLEDPower;
            }
            set
            {
                base.RedLEDPower = value;
                WriteLEDPowerToEEPROM(LEDColor.Red, value);
            }
        }

        /// <summary>
        /// Blue and Green share one stored value, so reading either color returns whatever was last
        /// written for either one; colors without a case read as 0.
        /// </summary>
        public int ReadLEDPowerFromEEPROM(LEDColor color)
        {
            switch (color)
            {
                case LEDColor.Blue:
                case LEDColor.Green:
                    return GreenLEDPower_EEPROM;
                case LEDColor.Red:
                    return RedLEDPower_EEPROM;
                case LEDColor.Amber:
                    return AmberLEDPower_EEPROM;
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Colors outside the switch are ignored and leave every field unchanged.
        /// </summary>
        public void WriteLEDPowerToEEPROM(LEDColor color, int Value)
        {
            switch (color)
            {
                case LEDColor.Blue:
                case LEDColor.Green:
                    GreenLEDPower_EEPROM = Value;
                    break;
                case LEDColor.Red:
                    RedLEDPower_EEPROM = Value;
                    break;
                case LEDColor.Amber:
                    AmberLEDPower_EEPROM = Value;
                    break;
            }
        }

        /// <summary>
        /// In-memory values standing in for EEPROM storage; they start at 0 and this class does not
        /// persist them anywhere.
        /// </summary>
        private int _greenLEDEEPROM;
        private int _redLEDEEPROM;
        private int _amberLEDEEPROM;

        public int GreenLEDPower_EEPROM
        {
            get
            {
                return _greenLEDEEPROM;
            }
            set
            {
                _greenLEDEEPROM = value;
            }
        }
        public int RedLEDPower_EEPROM
        {
            get
            {
                return _redLEDEEPROM;
            }
            set
            {
                _redLEDEEPROM = value;
            }
        }

        public int AmberLEDPower_EEPROM
        {
            get
            {
                return _amberLEDEEPROM;
            }
            set
            {
                _amberLEDEEPROM = value;
            }
        }
        #endregion
        #region PIC24
        /// <summary>
        /// Constant 1.0, returned through GetSpecialProperty under the name pic24revision.
        /// </summary>
        public double Pic24Revision
        {
            get
            {
                return 1.0;
            }
        }
        public override object GetSpecialProperty(string PropertyName)
        {
            // Names are lowered before matching, so any capitalization of the two PIC24 names
            // works. A null name throws from ToLower, and every other name falls through to the
            // base class.
            switch (PropertyName.ToLower())
            {
                case "pic24revision":
                    return Pic24Revision;
                case "pic24partnumber":
                    return GetPIC24PartNumber();
                default: return base.GetSpecialProperty(PropertyName);
            }
        }
        public override void SetSpecialProperty(string PropertyName, object value)
        {
            // The switch holds only a default, so every name, including the two PIC24 names that
            // GetSpecialProperty answers, goes to the base setter; any case added here must use a
            // lowercase label, because the name is lowered first.
            switch (PropertyName.ToLower())
            {
                default:
                    base.SetSpecialProperty(PropertyName, value);
                    break;
            }
        }
        public string GetPIC24PartNumber()
        {
            // Constant part-number string returned for the pic24partnumber special property.
            return "S7850-80102";
        }
        #endregion
    }
}
