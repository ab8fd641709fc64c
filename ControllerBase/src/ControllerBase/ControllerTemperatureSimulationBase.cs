/*
 * Simulates IControllerTemperature without hardware: heater flag, target and readings live only in
 * memory, while the target is still written to configuration and saved to disk. Readings are
 * generated as 21.00 to 21.99 degrees with the heater off, or the current target plus 0 to 0.99
 * degrees with it on. CurrentSampleTrayTemperature keeps the same 30-second cache and
 * doTemperature publishing path as the hardware class, so TemperatureChangeEvent_BG subscribers
 * see the same kind of updates. EEPROM, special-property and float store/fetch members are stubs.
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
// This is a base class for simulation for a specific implementation of IControllerTemperature
namespace ControllerBase
{
    public abstract class ControllerTemperatureSimulationBase : IControllerTemperature
    {
        // Controller monitoring communication object
        private IControllerMonitoring _controllerMonitoring;

        // For simulation
        private bool _TrayHeaterStatus;
        /// <summary>
        /// _tempTime starts at DateTime.MinValue and _lastTrayTemperature at 0, so the first
        /// CurrentSampleTrayTemperature call always generates and publishes a reading.
        /// </summary>
        private DateTime _tempTime;

        private double _lastTrayTemperature;
        private EventWaitHandle _waitHandle;

        // Temperatures
        private double _currentTrayTargetTemperature;
        public delegate void TemperatureAlarmEventHandler(object sender, TemperatureAlarmEventArgs args);
        // Event definitions
        public event TemperatureAlarmEventHandler TemperatureAlarmEvent;

        IEventAggregator EventAggregator;

        private readonly IConfigurationService _configurationService;

        private XfeConfigurationData InstrumentConfigurationData
        {
            get { return _configurationService.InstrumentConfigurationData as XfeConfigurationData; }
        }

        // Constructor
        public ControllerTemperatureSimulationBase(IControllerMonitoring InstMonitoring, IConfigurationService configurationService, IEventAggregator eventAggregator)
        {
            EventAggregator = eventAggregator;
            _configurationService = configurationService;
            _controllerMonitoring = InstMonitoring;
            _TrayHeaterStatus = false;
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        /// <summary>
        /// There is no check for a non-positive target here; whatever is configured is stored and
        /// saved back.
        /// </summary>
        public virtual bool InitTemperatures()
        {
            // Get the configured value of the required temperature
            double trayTargetTemperature = _configurationService.Get<double>(ConfigurationSetting.TrayHeaterSetTemperature);
            TrayHeaterSetTemperature = trayTargetTemperature;

            TraceHelper.WriteInfo("InitTemperatures; {0} {1}", _configurationService.Get<bool>(ConfigurationSetting.IsHeaterOn).ToString(), TrayHeaterSetTemperature.ToString());
            // Check if the heater should be on
            if (_configurationService.Get<bool>(ConfigurationSetting.IsHeaterOn))
            {
                TrayHeaterStatus = true;
            }
            else
            {
                TrayHeaterStatus = false;
            }

            return false;
        }

        // Gets the current tray target temperature
        public double CurrentTrayTargetTemperature
        {
            get { return _currentTrayTargetTemperature; }
        }
        // Gets the environmental temperature
        public double CurrentEnvTemperature
        {
            get
            {
                double ReadTemperature = TrayHeaterSetTemperature;
                // Add a random offset of up to 0.99 degrees
                Random rnd = new Random();
                if (TrayHeaterStatus)
                {
                    // rnd.Next(0, 100) returns 0 to 99, so the offset is 0.00 to 0.99; with the
                    // heater on and a 37.0 target this yields 37.00 to 37.99.
                    ReadTemperature = CurrentTrayTargetTemperature + ((double)rnd.Next(0, 100)) / 100;
                }
                else
                {
                    ReadTemperature = 21.0 + ((double)rnd.Next(0, 100)) / 100;
                }


                return (ReadTemperature);
            }
        }
        // Reads the environmental temperature sensor
        public double DirectEnvTemperature
        {
            get
            {
                // Generated the same way as CurrentEnvTemperature, without any caching.
                double ReadTemperature = TrayHeaterSetTemperature;
                // Add a random offset of up to 0.99 degrees
                Random rnd = new Random();
                if (TrayHeaterStatus)
                {
                    ReadTemperature = CurrentTrayTargetTemperature + ((double)rnd.Next(0, 100)) / 100;
                }
                else
                {
                    ReadTemperature = 21.0 + ((double)rnd.Next(0, 100)) / 100;
                }

                return ReadTemperature;
            }
        }
        public double LastTrayTemperature
        {
            get { return _lastTrayTemperature; }
        }

        // Gets the controller monitoring communication object
        public IControllerMonitoring ControllerMonitoring
        {
            get { return (_controllerMonitoring); }
        }

        public virtual bool TrayHeaterStatus
        {
            get { return (_TrayHeaterStatus); }
            // Only the in-memory flag changes; no connection check, command or configuration
            // update happens.
            set { _TrayHeaterStatus = value; }
        }
        /// <summary>
        /// Both simulated status bits, over-temperature and working status, always read false.
        /// </summary>
        public virtual bool TrayOverTemp
        {
            // Check the status bits
            get { return (false); }
        }

        public bool TrayTempWorkingStatus
        {
            get { return (false); }
        }

        public virtual double TrayHeaterSetTemperature
        {
            // The simulation just returns the target temperature  
            get { return (_currentTrayTargetTemperature); }
            // Stores the value as given, including zero or negative values, then updates the
            // in-memory configuration, the setting string and the saved file; the heater flag is
            // not toggled.
            set
            {
                _currentTrayTargetTemperature = value;
                InstrumentConfigurationData.TemperatureSettings.trayTargetTemperature = value;

                // Keep the new setting
                _configurationService.Set(ConfigurationSetting.TrayHeaterSetTemperature, value.ToString(CultureInfo.InvariantCulture));

                // Save to disk
                _configurationService.SaveInstrumentConfigurationData();
            }
        }
        // Gets the current tray temperature
        public double CurrentSampleTrayTemperature
        {
            get
            {
                // Same 30-second cache as the hardware class, keyed on _tempTime, which only
                // doTemperature updates.
                double ReadTemperature = _lastTrayTemperature;
                TimeSpan span = DateTime.Now - _tempTime;
                if (span.TotalSeconds < 30 && Math.Abs(_lastTrayTemperature) > 1)
                {
                    return (_lastTrayTemperature);

                }

                //Read temperature
                // Add a random offset of up to 0.99 degrees
                Random rnd = new Random();
                if (TrayHeaterStatus)
                {
                    // This branch follows the target directly, so a new TrayHeaterSetTemperature
                    // shows up in the next generated reading once the cache expires.
                    ReadTemperature = CurrentTrayTargetTemperature + ((double)rnd.Next(0, 100)) / 100;
                }
                else
                {
                    ReadTemperature = 21.0 + ((double)rnd.Next(0, 100)) / 100;
                }

                // Check if temperature fell
                if (ReadTemperature < 1) TraceHelper.WriteWarning("{0}; TEMP IS 0", @"GetCurrentSampleTrayTemperature");
                if (ReadTemperature < 1 && _lastTrayTemperature != 0)
                {
                    ReadTemperature = _lastTrayTemperature;
                }

                // Notify observers
                if (_lastTrayTemperature != ReadTemperature && ReadTemperature > 1) doTemperature(ReadTemperature);

                return (_lastTrayTemperature);
            }
        }
        // Gets the current tray temperature
        public double DirectSampleTrayTemperature
        {
            get
            {
                //Read temperature
                // Add a random offset of up to 0.99 degrees
                Random rnd = new Random();
                // Ignores heater state and target: always 21.00 to 21.99.
                double ReadTemperature = 21.0 + ((double)rnd.Next(0, 100)) / 100;
                return ReadTemperature;
            }
        }

        /// <summary>
        /// The store discards its value and FetchOutboundIEEE754Float always returns 0.
        /// </summary>
        public void StoreInboundIEEE754Float(byte Type, float Value)
        {
        }
        public float FetchOutboundIEEE754Float(byte Type)
        {
            return (0);
        }
        // Special property functions
        public virtual object GetSpecialProperty(string PropertyName)
        {
            // Returns a boxed 0 for any property name; SetSpecialProperty ignores its input.
            return (0);
        }
        public virtual void SetSpecialProperty(string PropertyName, object Value)
        {
        }
        public void doTemperature(double Temperature)
        {
            DateTime now = DateTime.Now;
            bool bupdateTemp = false;
            // Uses a strict greater-than on 30 seconds: a value below 1 in magnitude is dropped
            // unless more than 30 seconds have passed, so 0.5 arriving exactly 30 s after the last
            // update is still dropped.
            if ((now - _tempTime).TotalSeconds > 30)
            {
                bupdateTemp = true;
            }
            if (!bupdateTemp && Math.Abs(Temperature) < 1)
                return;

            _tempTime = now;
            _lastTrayTemperature = Temperature;
            this.EventAggregator.GetEvent<TemperatureChangeEvent_BG>().Publish(_lastTrayTemperature);
        }

        /// <summary>
        /// Publishes the fatal attention request, then raises TemperatureAlarmEvent if anything is
        /// subscribed.
        /// </summary>
        public void doTemperatureAlarm(double Temperature)
        {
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
        /// The EEPROM is reported empty, reads return a boxed 0 and writes are ignored; these
        /// members are virtual for subclasses to replace.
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
}
