/*
 * Drives the tray heater and reads temperatures from a real controller through the
 * IControllerMonitoring communication object. InitTemperatures runs first: it validates the
 * configured target, writes it to the controller, seeds the cached tray and environment readings
 * and applies the configured heater state. Reading getters check the connection, serve a cache for
 * up to 30 seconds, otherwise fetch a float, retry once on a value below 1 and fall back to the
 * last good value. Changed tray readings are published through doTemperature; doTemperatureAlarm
 * raises a fatal attention request and the local alarm event. EEPROM and special-property members
 * are virtual no-op hooks.
 */
using System;
using System.Threading;
using System.Globalization;

using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;

namespace ControllerBase
{
    public abstract class ControllerTemperatureBase : IControllerTemperature
    {
        // Controller monitoring communication object
        private IControllerMonitoring _controllerMonitoring;

        /// <summary>
        /// Mirrors the heater state last sent successfully to the controller; the setter compares
        /// against it to skip redundant sends.
        /// </summary>
        private bool _TrayHeaterStatus;
        /// <summary>
        /// _tempTime and _lastTrayTemperature form the tray reading cache used by
        /// CurrentSampleTrayTemperature and refreshed only by doTemperature; _envTempTime and
        /// _lastEnvTemperature form the separate environment cache.
        /// </summary>
        private DateTime _tempTime;
        private double _lastTrayTemperature;
        private DateTime _envTempTime;
        private double _lastEnvTemperature;
        private EventWaitHandle _waitHandle;

        // Temperatures
        private double _currentTrayTargetTemperature;
        public delegate void TemperatureAlarmEventHandler(object sender, TemperatureAlarmEventArgs args);
        // Event definitions
        public event TemperatureAlarmEventHandler TemperatureAlarmEvent;

        private readonly IConfigurationService _configurationService;

        IEventAggregator EventAggregator;
        /// <summary>
        /// The TrayHeaterSetTemperature setter relies on the configuration data being an
        /// XfeConfigurationData, since the as cast yields null for any other type.
        /// </summary>
        private XfeConfigurationData InstrumentConfigurationData
        {
            get { return _configurationService.InstrumentConfigurationData as XfeConfigurationData; }
        }

        // Constructor
        public ControllerTemperatureBase(IControllerMonitoring InstMonitoring,
            IConfigurationService configurationService, IEventAggregator eventAggregator)
        {
            EventAggregator = eventAggregator;
            _controllerMonitoring = InstMonitoring;
            _configurationService = configurationService;
            _TrayHeaterStatus = false;
            // Both cache timestamps start at construction time, so for the first 30 seconds the
            // tray and environment getters return the values seeded by InitTemperatures (when
            // above 1 in magnitude) without reading the controller.
            _tempTime = DateTime.Now;
            _envTempTime = DateTime.Now;
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        // Inits the temperature sub systems from the configuration
        public virtual bool InitTemperatures()
        {
            // Get the configured value of the required temperature
            double trayTargetTemperature = _configurationService.Get<double>(ConfigurationSetting.TrayHeaterSetTemperature);
            // The TrayHeaterSetTemperature setter silently ignores values of zero or below, so
            // this check is what turns a bad configured target into an exception instead of
            // leaving the controller's previous setpoint in place.
            if (trayTargetTemperature <= 0)
            {
                ControllerMonitoring.XFECommunication.PublishError("{0}; INVALID TEMPERATURE {1} {2}", @"ControllerTemperatureBase.InitTemperatures",
                    _configurationService.Get<bool>(ConfigurationSetting.IsHeaterOn).ToString(), TrayHeaterSetTemperature.ToString());
                throw new XFEInstrumentControllerException("BAD TARGET TEMPERATURE ", XFEInstrumentControllerExceptionType.MessageCannotBeSent);
            }

            // Writing the property sends the target to the controller and persists it; both caches
            // are then seeded with the target so values served from cache start at the setpoint
            // rather than 0.
            TrayHeaterSetTemperature = trayTargetTemperature;
            _lastTrayTemperature = trayTargetTemperature;
            _lastEnvTemperature = trayTargetTemperature;

            TraceHelper.WriteInfo("InitTemperatures; {0} {1}", _configurationService.Get<bool>(ConfigurationSetting.IsHeaterOn).ToString(), TrayHeaterSetTemperature.ToString());
            // Check if the heater should be on
            if (_configurationService.Get<bool>(ConfigurationSetting.IsHeaterOn))
            {
                // Goes through the TrayHeaterStatus setter, which sends a command only if the
                // requested state differs from the cached one.
                TrayHeaterStatus = true;
            }
            else
            {
                TrayHeaterStatus = false;
            }

            // Returns false on every path that does not throw.
            return false;
        }

        // Special property functions
        public virtual object GetSpecialProperty(string PropertyName)
        {
            // Returns a boxed 0 for any name, and SetSpecialProperty ignores its input; both are
            // virtual so a subclass can supply real properties.
            return (0);
        }
        public virtual void SetSpecialProperty(string PropertyName, object Value)
        {
        }

        // Gets the current tray target temperature
        public double CurrentTrayTargetTemperature
        {
            get { return _currentTrayTargetTemperature; }
        }
        // Gets the last read tray temperature
        public double LastTrayTemperature
        {
            get { return _lastTrayTemperature; }
        }
        // Gets the controller monitoring communication object
        public IControllerMonitoring ControllerMonitoring
        {
            get { return (_controllerMonitoring); }
        }

        /// <summary>
        /// The setter throws LostCommunication when disconnected even if the requested state equals
        /// the current one, because the connection check comes before the equality test.
        /// </summary>
        public virtual bool TrayHeaterStatus
        {
            get { return (_TrayHeaterStatus); }
            set
            {
                // Check if we still connected to the instrument
                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw (new XFEInstrumentControllerException("Lost communication (Set TrayHeaterStatus)", XFEInstrumentControllerExceptionType.LostCommunication));
                }

                if (_TrayHeaterStatus == value)
                {
                    return;
                }

                TraceHelper.WriteInfo("{0}; Set TEMPERATURE _____ Setting heater " + value.ToString(), @"TrayHeaterStatus");
                // A four-byte message whose second byte is 1 for on and 0 for off; the last two
                // bytes stay 0.
                byte[] Data = new byte[4];
                Data[0] = 161;
                if (value == true)
                {
                    Data[1] = (byte)1;
                }
                else
                {
                    Data[1] = (byte)0;
                }
                // Try to send
                try
                {
                    // Any failure from Send is rethrown as a CommunicationError, and the cached
                    // flag and IsHeaterOn setting are then left unchanged, so they only reflect a
                    // send that completed.
                    _controllerMonitoring.XFECommunication.Send(BoardAddress.TemperatureKeypadBoard, Data);
                }
                catch
                {
                    throw (new XFEApplicationException("Communication Error (Set TrayHeaterStatus)", XFEApplicationExceptionType.CommunicationError));
                }
                // Keep the new setting
                _TrayHeaterStatus = value;
                // The flag is stored as the text True or False.
                _configurationService.Set(ConfigurationSetting.IsHeaterOn, _TrayHeaterStatus.ToString(CultureInfo.InvariantCulture));
            }
        }
        public virtual bool TrayOverTemp
        {
            // Check the status bits
            get
            {
                // Check if we still connected to the instrument
                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw (new XFEInstrumentControllerException("Lost communication (Get TrayOverTemp)", XFEInstrumentControllerExceptionType.LostCommunication));
                }
                // Queries the board on every access with no caching and tests bit 3 of the second
                // status byte.
                byte[] Status = new byte[3];
                Status = _controllerMonitoring.GetBoardStatus();
                return (_controllerMonitoring.BitStatus(3, Status[1]));
            }
        }

        public bool TrayTempWorkingStatus
        {
            get
            {
                // Check if we still connected to the instrument
                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw (new XFEInstrumentControllerException("Lost communication (Get TrayTempWorkingStatus)", XFEInstrumentControllerExceptionType.LostCommunication));
                }
                // Returns the inverse of bit 4 of the second board status byte, so a clear bit
                // reads as true; the board is queried on every access.
                byte[] Status = new byte[3];
                Status = _controllerMonitoring.GetBoardStatus();
                return (!_controllerMonitoring.BitStatus(4, Status[1]));
            }
        }

        public virtual double TrayHeaterSetTemperature
        {
            get {
                // Check if we still connected to the instrument
                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw (new XFEInstrumentControllerException("Lost communication (Get TrayHeaterSetTemperature)", XFEInstrumentControllerExceptionType.LostCommunication));
                }
                // Reads index 35 through the communication object, the same index the setter
                // stores to, whereas CurrentTrayTargetTemperature returns the locally cached
                // field.
                return (ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(35));
            }
            set
            {
                TraceHelper.WriteInfo("{0}; Setting " + value.ToString(), @"TrayHeaterSetTemperature");
                // Check if we still connected to the instrument
                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw (new XFEInstrumentControllerException("Lost communication (Set TrayHeaterSetTemperature)", XFEInstrumentControllerExceptionType.LostCommunication));
                }

                // Check if valid value
                if (value <= 0)
                {
                    // Non-positive values return silently after the connection check, changing
                    // nothing on the controller or in configuration.
                    return;
                }               
                // The heater is switched off while the new target is written and turned back on
                // afterwards only if it was on before, so a heater that was off stays off; each
                // switch goes through the TrayHeaterStatus setter and can throw.
                bool originalHeaterState = TrayHeaterStatus;

                // Turn it off to be safe
                TrayHeaterStatus = false;

                _currentTrayTargetTemperature = value;

                // Set the instrument
                ControllerMonitoring.XFECommunication.StoreInboundIEEE754Float(
                    35, (float)value);

                // The new target is saved three ways: into the in-memory configuration object, as
                // an invariant-culture string setting, and then to disk through
                // SaveInstrumentConfigurationData.
                InstrumentConfigurationData.TemperatureSettings.trayTargetTemperature = value;
                _configurationService.Set(ConfigurationSetting.TrayHeaterSetTemperature, value.ToString(CultureInfo.InvariantCulture));

                // Save to disk
                _configurationService.SaveInstrumentConfigurationData();

                if (originalHeaterState)
                {
                    TrayHeaterStatus = true;
                }

                // Store in EEPROM
                SaveSettingToEEPROM("TrayTargetTemperature", value);
            }
        }
        // Gets the current tray temperature
        public double CurrentSampleTrayTemperature
        {
            get
            {
                // Check if we still connected to the instrument
                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw (new XFEInstrumentControllerException("Lost communication (Get CurrentSampleTrayTemperature)", XFEInstrumentControllerExceptionType.LostCommunication));
                }
                // Serve the cache if it is under 30 seconds old and exceeds 1 in magnitude;
                // otherwise read index 72, retry once after 50 ms if below 1, fall back to the
                // cached value if still below 1, and publish through doTemperature only when the
                // reading differs and exceeds 1.
                double ReadTemperature = _lastTrayTemperature;

                // if the temperature is updated at a high rate by the heater we can cache the value
                TimeSpan span = DateTime.Now - _tempTime;
                // For example, with 37.2 cached 12 s ago the call returns 37.2 without I/O; at 40
                // s a read of 37.5 goes through doTemperature, which stores 37.5, resets the
                // timestamp and publishes, and 37.5 is returned.
                if (span.TotalSeconds < 30 && Math.Abs(_lastTrayTemperature) > 1)
                {
                    return (_lastTrayTemperature);

                }

                // Read temperature
                ReadTemperature = ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(72);
                if (ReadTemperature < 1)
                {
                    TraceHelper.WriteWarning("{0}; TEMP IS 0 retrying", @"GetCurrentSampleTrayTemperature");
                    Thread.Sleep(50);
                    ReadTemperature = ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(72);
                    if (ReadTemperature < 1)
                    {
                        TraceHelper.WriteError("{0}; TEMP IS still 0 ", @"GetCurrentSampleTrayTemperature");
                    }
                }

                // Check if temperature fell
                if (ReadTemperature < 1 && _lastTrayTemperature != 0)
                {
                    // If both reads stay below 1 and a previous value exists, that value is
                    // reused, so a zero response never replaces a good cached reading.
                    ReadTemperature = _lastTrayTemperature;
                }

                // Notify observers
                if (_lastTrayTemperature != ReadTemperature && ReadTemperature > 1) doTemperature(ReadTemperature);

                // Returns the cached field, which doTemperature has just updated when a new value
                // was published; a reading equal to the cache does not reset _tempTime, so later
                // calls keep reading the controller until a different value arrives.
                return (_lastTrayTemperature);
            }
        }
        // Gets the current tray temperature
        public double DirectSampleTrayTemperature
        {
            get
            {
                // Check if we still connected to the instrument
                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw (new XFEInstrumentControllerException("Lost communication (Get DirectSampleTrayTemperature)", XFEInstrumentControllerExceptionType.LostCommunication));
                }

                // Read temperature
                double CurrentTemperature = 0;
                // Reads index 72 on every call with no cache, retry or publishing, so it can
                // return values below 1 that CurrentSampleTrayTemperature would replace.
                CurrentTemperature = ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(72);
                
                return (CurrentTemperature); 
            }
        }
        // Gets the current environmental temperature
        public double CurrentEnvTemperature
        {
            get
            {
                // Check if we still connected to the instrument
                if (ControllerMonitoring.XFECommunication.Connected == false)
                {
                    throw (new XFEInstrumentControllerException("Lost communication (Get CurrentEnvTemperature)", XFEInstrumentControllerExceptionType.LostCommunication));
                }

                // Same cache, retry and fallback rules as the tray reading, using index 65, but
                // nothing is published and the result is always stored in _lastEnvTemperature.
                double ReadTemperature = _lastEnvTemperature;

                // if the env temperature is updated at a slow rate by the heater we can cache the value
                // current max update rate of env temperature is  30 secs
                DateTime now = DateTime.Now;
                TimeSpan span = now - _envTempTime;
                if (span.TotalSeconds < 30 && Math.Abs(_lastEnvTemperature) > 1)
                {
                    return (_lastEnvTemperature);

                }

                // Read temperature
                ReadTemperature = ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(65);
                if (ReadTemperature < 1)
                {
                    TraceHelper.WriteWarning("{0}; ENV TEMP IS 0 retrying", @"GetCurrentEnvTemperature");
                    Thread.Sleep(50);
                    ReadTemperature = ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(65);
                    if (ReadTemperature < 1)
                    {
                        TraceHelper.WriteError("{0}; ENV TEMP IS still 0", @"GetCurrentEnvTemperature");
                    }
                }

                // Check if temperature fell
                if (ReadTemperature < 1 && _lastEnvTemperature != 0)
                {
                    ReadTemperature = _lastEnvTemperature;
                }

                // Update the time
                if(span.TotalSeconds > 30)
                    _envTempTime = now;
                _lastEnvTemperature = ReadTemperature;

                return (_lastEnvTemperature); 
            }
        }
        // Reads the environmental temperature sensor
        public double DirectEnvTemperature
        {
            // Reads index 65 directly on every access, without the cache, retry or fallback used
            // by CurrentEnvTemperature.
            get
            {
                // Check if we still connected to the instrument
                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw (new XFEInstrumentControllerException("Lost communication (Get DirectSampleTrayTemperature)", XFEInstrumentControllerExceptionType.LostCommunication));
                }

                // Read temperature
                return ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(65); 
            }
        }

        public void doTemperature(double Temperature)
        {
            DateTime now = DateTime.Now;
            TimeSpan span = now - _tempTime;
            // Drops a value below 1 in magnitude only while the last update is under 30 seconds
            // old; otherwise stores it, resets the cache timestamp and publishes it on
            // TemperatureChangeEvent_BG. Example: 0.4 arriving 10 s after the last update is
            // ignored, but at 35 s it is stored and published.
            if (span.TotalSeconds < 30 && Math.Abs(Temperature) < 1)
            {
                return;

            }
            _tempTime = now;
            _lastTrayTemperature = Temperature;
            this.EventAggregator.GetEvent<TemperatureChangeEvent_BG>().Publish(_lastTrayTemperature);
        }

        public void doTemperatureAlarm(double Temperature)
        {
            // The fatal attention request is always published first; the local
            // TemperatureAlarmEvent follows only when it has subscribers.
            ClientAttentionRequestedEventArgs Args = null;
            Args = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.FatalError, "Temperature is out of acceptable range.", false, false);
            EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(Args);
            // Send event so that the instrument can stop
            if (TemperatureAlarmEvent != null)
            {
                // Publish this event
                TemperatureAlarmEventArgs args = new TemperatureAlarmEventArgs(Temperature);
                TemperatureAlarmEvent(this, args);
            }
        }

        /// <summary>
        /// The EEPROM is reported empty, reads return a boxed 0 and writes do nothing; these
        /// members are virtual so a controller-specific subclass can supply real storage.
        /// </summary>
        public virtual bool IsEEPROMEmpty()
        {
            return (true);
        }
        public virtual void ReadAllSettingsFromEEPROM()
        {
        }
        public virtual void SaveAllSettingsToEEPROM()
        {
        }
        public virtual object ReadSettingFromEEPROM(string Name)
        {
            return (0);
        }
        public virtual void SaveSettingToEEPROM(string Name, object Value)
        {
        }
    }

    /// <summary>
    /// Carries a single temperature value fixed at construction.
    /// </summary>
    public class TemperatureReadEventArgs : EventArgs, ITemperatureReadEvent
    {
        // Temperature collected
        private double _Temperature;

        public TemperatureReadEventArgs(double Temperature)
        {
            _Temperature = Temperature;
        }

        public double Temperature
        {

            get { return _Temperature; }
        }
    }
    /// <summary>
    /// Carries the temperature passed to doTemperatureAlarm to TemperatureAlarmEvent handlers.
    /// </summary>
    public class TemperatureAlarmEventArgs : EventArgs, ITemperatureAlarmEvent
    {
        // Temperature collected
        private double _Temperature;

        public TemperatureAlarmEventArgs(double Temperature)
        {
            _Temperature = Temperature;
        }

        public double Temperature
        {

            get { return _Temperature; }
        }
    }
}
