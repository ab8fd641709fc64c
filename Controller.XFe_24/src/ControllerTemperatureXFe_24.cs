/*
 * Adds to the base temperature controller an environmental heater, a strip heater,
 * over-temperature flags and live plenum, strip and ambient readings for one instrument model.
 * Heater switches are sent as four-byte commands to the temperature control board, with the last
 * commanded state cached so a repeated set sends nothing. Readings and the environmental set point
 * use numbered float slots on the communication link. The environmental set point is kept equal to
 * the tray set point plus a configured offset, so changing either one rewrites it. Most accesses
 * first check that the link is connected and throw a controller exception if it is not.
 */
using System;
using System.ComponentModel.Composition;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;
using Microsoft.Practices.Prism.Events;
using ControllerBase;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

using MIRONO.Client.Domain.Instrument;

namespace Controller.XFe_24
{
    public class ControllerTemperatureXFe_24 : ControllerTemperatureBase
    {
        /// <summary>
        /// Both heater caches start false, so a first set to true sends a command, while a first
        /// set to false is skipped as already set and sends nothing.
        /// </summary>
        public ControllerTemperatureXFe_24( IControllerMonitoring InstrMon, IConfigurationService configurationService, IEventAggregator eventAggregator )
            : base(InstrMon, configurationService, eventAggregator)
        {
            _configurationService = configurationService;
            _EnvHeaterStatus = false;
            _StripHeaterStatus = false;
        }
        
        /// <summary>
        /// Setting TrayHeaterSetTemperature here goes through the override below, so it also
        /// rewrites the environmental set point. Both heaters follow the single HeaterOn setting.
        /// The method returns false on every path, and exceptions from the setters propagate to the
        /// caller.
        /// </summary>
        public override bool InitTemperatures()
        {
            double trayheater = _configurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature);

            TrayHeaterSetTemperature = trayheater;
            // The log arguments read EnvHeaterSetTemperature, which fetches from the device, so
            // this logging line also throws when the link is down.
            TraceHelper.WriteInfo("InitTemperatures; {0} {1} {2}", _configurationService.Get<bool>(ConfigurationSetting.HeaterOn).ToString(), EnvHeaterSetTemperature.ToString(), TrayHeaterSetTemperature.ToString());
            if ( _configurationService.Get<bool>(ConfigurationSetting.HeaterOn))
            {
                TrayHeaterStatus = true;
                EnvHeaterStatus = true;
            }
            else
            {
                TrayHeaterStatus = false;
                EnvHeaterStatus = false;
            }
            return false;
        }

        /// <summary>
        /// Names are matched after ToLower, so "TrayOverTemp" and "trayovertemp" select the same
        /// case. An unknown name returns the integer 0 boxed as object, whatever type the caller
        /// expected. Most cases query the device, and a null name throws on ToLower.
        /// </summary>
        public override object GetSpecialProperty(string PropertyName)
        {
            switch (PropertyName.ToLower())
            {
                case "trayovertemp":
                    return TrayOverTemp;
                case "envovertemp":
                    return EnvOverTemp;
                case "plenumovertemp":
                    return PlenumOverTemp;
                case "envheaterstatus":
                    return EnvHeaterStatus;
                case "envheateroffset":
                    return EnvHeaterOffset;

                case "currentplenumtemperature":
                    return CurrentPlenumTemperature;
                case "currentstriptemperature":
                    return CurrentStripTemperature;
                case "envheatersettemperature":
                    return EnvHeaterSetTemperature;
                case "currentambienttemperature":
                    return CurrentAmbientTemperature;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Only these three names are writable, and any other name is ignored without an error.
        /// Value must box exactly bool or double: for example, a boxed int 3 for "envheateroffset"
        /// throws InvalidCastException when it is unboxed.
        /// </summary>
        public override void SetSpecialProperty(string PropertyName, object Value)
        {
            switch (PropertyName.ToLower())
            {
                case "envheaterstatus":
                    EnvHeaterStatus = (bool)Value;
                    break;
                case "envheateroffset":
                    EnvHeaterOffset = (double)Value;
                    break;
                case "envheatersettemperature":
                    EnvHeaterSetTemperature = (double)Value;
                    break;
            }
        }

       
        /// <summary>
        /// Holds the state last commanded by this object, not a value read back from the board.
        /// </summary>
        private bool _EnvHeaterStatus = false;
        /// <summary>
        /// The offset is kept in the instrument configuration data, not on the device. The setter
        /// stores it, recomputes the device set point and then saves the configuration. For
        /// example, an offset of 2.5 with a tray set point of 37 sends 39.5. If the device write
        /// throws, the new offset remains in memory but is not saved.
        /// </summary>
        public double EnvHeaterOffset
        {
            get
            {
               
                return InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset;
            }
            set
            {
               
                InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset = value;
                EnvHeaterSetTemperature = InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset + TrayHeaterSetTemperature;
                _configurationService.SaveInstrumentConfigurationData();
             }
        }

        /// <summary>
        /// Holds the last successfully commanded strip heater state.
        /// </summary>
        private bool _StripHeaterStatus = false;
        public bool StripHeaterStatus
        {
            get
            {
                return _StripHeaterStatus;
            }
            set
            {

                // The connection check comes before the already-set shortcut, so even a set that
                // changes nothing throws while the link is disconnected.
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Set StripHeaterStatus)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }
                if (_StripHeaterStatus == value) return; // already set

                // The first byte is fixed for this command, the second byte carries 1 for on or 0
                // for off, and the remaining bytes stay zero.
                byte[] BytesToWrite = { 0xC6, 0x00, 0x00, 0x00 };
                if (value)
                    BytesToWrite[1] = 0x01;
                else BytesToWrite[1] = 0x00;

                try
                {
                    // Set Status
                    ControllerMonitoring.XFECommunication.Send(BoardAddress.TempControl, BytesToWrite);
                }
                catch
                {
                    // Any send failure is replaced by this application exception, which drops the
                    // original exception. The cache stays unchanged, so the next set with the same
                    // value tries the send again.
                    throw new XFEApplicationException("Communication Error (Set StripHeaterStatus)",
                        XFEApplicationExceptionType.XFECommunicationError);
                }

                _StripHeaterStatus = value;
            }
        }
        /// <summary>
        /// Works like StripHeaterStatus but uses a different first command byte.
        /// EnvHeaterSetTemperature also uses it to pause the heater while the set point changes.
        /// </summary>
        public bool EnvHeaterStatus
        {
            get
            {
                return _EnvHeaterStatus;
            }
            set
            {
                
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Set EnvHeaterStatus)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }
                if (_EnvHeaterStatus == value) return; // already set
               
                byte[] BytesToWrite = { 0xB6, 0x00, 0x00, 0x00 };
                if (value)
                    BytesToWrite[1] = 0x01;
                else BytesToWrite[1] = 0x00;

                try
                {
                    // Set Status
                    ControllerMonitoring.XFECommunication.Send(BoardAddress.TempControl, BytesToWrite);
                }
                catch
                {
                    throw new XFEApplicationException("Communication Error (Set EnvHeaterStatus)",
                        XFEApplicationExceptionType.XFECommunicationError);
                }

                _EnvHeaterStatus = value;

            }
        }

        /// <summary>
        /// Each read fetches a fresh board status and tests one bit of byte index 1. Bit 1 is this
        /// flag, bit 2 is the plenum flag and bit 3 is the tray flag.
        /// </summary>
        public bool EnvOverTemp
        {
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get EnvOverTemp)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }
                byte[] BoardS = new byte[3];
                BoardS = ControllerMonitoring.GetBoardStatus();
                return ControllerMonitoring.BitStatus(1, BoardS[1]);
            }
        }
        public bool PlenumOverTemp
        {
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get PlenumOverTemp)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }
                byte[] BoardS = new byte[3];
                BoardS = ControllerMonitoring.GetBoardStatus();
                return ControllerMonitoring.BitStatus(2, BoardS[1]);
            }
        }
        public override bool TrayOverTemp
        {
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get TrayOverTemp)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }
                byte[] BoardS = new byte[3];
                BoardS = ControllerMonitoring.GetBoardStatus();
                return ControllerMonitoring.BitStatus(3, BoardS[1]);
            }
        }
        /// <summary>
        /// This is the negation of the same bit that EnvOverTemp reads. Because each property
        /// fetches its own status, two separate reads can disagree if the board changes between
        /// them.
        /// </summary>
        public bool EnvTempWorkingStatus
        {
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get EnvTempWorkingStatus)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }
                byte[] BoardS = new byte[3];
                BoardS = ControllerMonitoring.GetBoardStatus();
                return !ControllerMonitoring.BitStatus(1, BoardS[1]);
            }
        }
        
   

        /// <summary>
        /// The environmental set point is written before the base tray value, so if that write
        /// throws, the tray value is left unchanged. For example, an offset of 3 with a value of 35
        /// sets the environmental set point to 38 and the tray set point to 35.
        /// </summary>
        public override double TrayHeaterSetTemperature
        {
            get
            {
                return base.TrayHeaterSetTemperature;
            }
            set
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Set TrayHeaterSetTemperature)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }

                EnvHeaterSetTemperature = InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset + value;
                TraceHelper.WriteInfo("TrayHeaterSetTemperature; {0}", value);
                base.TrayHeaterSetTemperature = value;
           }
        }

       
        private readonly IConfigurationService _configurationService;

        /// <summary>
        /// The "as" cast yields null when the configuration is another type, and the offset
        /// accesses then throw NullReferenceException.
        /// </summary>
        private XfeConfigurationData InstrumentConfigurationData
        {
            get {return _configurationService.InstrumentConfigurationData as XfeConfigurationData;}
        }

        /// <summary>
        /// The getter reads float slot 25 from the outbound side, and the setter writes the same
        /// slot number on the inbound side.
        /// </summary>
        public virtual double EnvHeaterSetTemperature 
        {
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get EnvHeaterSetTemperature)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }
                return (ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(25));

            }
            set
            {
                // Must disable to change set Value
                bool temp = EnvHeaterStatus;
                // Switching the heater off runs before this method's own connection check, but the
                // EnvHeaterStatus setter checks the link itself. If the store below throws, the
                // restore at the end is not reached and the heater stays off.
                EnvHeaterStatus = false;

                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Set EnvHeaterSetTemperature)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }

                TraceHelper.WriteInfo("EnvHeaterSetTemperature; Calling Env Set Temperature Command with {0}", value);
                // Narrowing to float keeps only single precision, so the value read back can
                // differ slightly from the value set.
                ControllerMonitoring.XFECommunication.StoreInboundIEEE754Float(25, (float)value);
                if (temp) EnvHeaterStatus = true; 
            }

        }
        /// <summary>
        /// Every read goes over the link to slot 59, and nothing is cached.
        /// </summary>
        public double CurrentPlenumTemperature
        {
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get CurrentPlenumTemperature)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }
                return (ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(59));
            }
        }
        /// <summary>
        /// Reads slot 58 on each access.
        /// </summary>
        public double CurrentStripTemperature
        {
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get CurrentStripTemperature)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }
                return (ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(58));
            }
        }
        /// <summary>
        /// Reads slot 66 on each access.
        /// </summary>
        public double CurrentAmbientTemperature
        {
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get CurrentAmbientTemperature)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }
                return (ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(66));
            }
        }


        

    }
}
