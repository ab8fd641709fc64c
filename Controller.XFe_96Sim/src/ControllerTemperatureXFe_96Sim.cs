/*
 * Simulates the temperature controller for this model, deriving the environment, plenum, strip and
 * ambient readings from the tray settings instead of from sensors. The environment set point is
 * never stored: its getter adds the configured environmental offset to the tray set point, and its
 * setter only writes a trace line. Readings are generated on each access from the tray heater
 * status plus a random fraction. GetSpecialProperty and SetSpecialProperty expose selected
 * properties by lower-cased name, and changing the offset saves the instrument configuration.
 */
using System;
using Random = System.Random;

namespace Controller.XFe_96Sim
{
    using System;
    using System.IO.Ports;
    using MIRONO.Infrastructure.Instrument.Controller;
    using MIRONO.Client.Domain;
    using MIRONO.Client.Domain.Instrument;
    using Microsoft.Practices.Prism.Events;
    using MIRONO.Infrastructure.Diagnostics;
    using ControllerBase;
    using MIRONO.Infrastructure.Interfaces.Services;

    public class ControllerTemperatureXFe_96Sim:ControllerTemperatureSimulationBase
    {
        private bool _EnvHeaterStatus;
        private bool _StripHeaterStatus;
        private readonly IConfigurationService _configurationService;

        /// <summary>
        /// The as-cast gives null when the configuration is not XfeConfigurationData, and every
        /// offset access below then throws.
        /// </summary>
        private XfeConfigurationData InstrumentConfigurationData
        {
            get { return _configurationService.InstrumentConfigurationData as XfeConfigurationData; }
        }

        public ControllerTemperatureXFe_96Sim(IControllerMonitoring InstrMon, IConfigurationService configurationService, IEventAggregator eventAggregator)
            : base(InstrMon, configurationService, eventAggregator)
        {
            _configurationService = configurationService;
            _EnvHeaterStatus = false;
            _StripHeaterStatus = false;
        }

        public override bool InitTemperatures()
        {
            double TrayTemperature = _configurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature);
            // Setting the tray set point also runs the EnvHeaterSetTemperature setter, which only
            // logs.
            TrayHeaterSetTemperature = TrayTemperature;

            TraceHelper.WriteInfo("InitTemperatures; {0} {1} {2}",_configurationService.Get<bool>(ConfigurationSetting.HeaterOn).ToString(),EnvHeaterSetTemperature.ToString(),TrayHeaterSetTemperature.ToString());
            // Both heaters follow the single HeaterOn setting, and StripHeaterStatus is left
            // unchanged.
            if (_configurationService.Get<bool>(ConfigurationSetting.HeaterOn))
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

        public override object GetSpecialProperty(string PropertyName)
        {
            // The name is lower-cased before matching, so any capitalisation works; a null name
            // throws.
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
                    // Unknown names return a boxed integer 0, so a caller that unboxes the result
                    // as bool or double gets an InvalidCastException.
                    return 0;
            }
        }

        public override void SetSpecialProperty(string PropertyName, object Value)
        {
            // Value must box exactly the expected type, bool for the status and double for the
            // other two, because unboxing an int as double throws. Unknown names are ignored.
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
        public double EnvHeaterOffset
        {
            get
            {
                return InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset;
            }
            set
            {
                InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset = value;
                // The EnvHeaterSetTemperature setter only traces, so the new offset appears
                // through its getter; for example, offset 2.0 with a tray set point of 37.0 reads
                // back as 39.0.
                EnvHeaterSetTemperature = InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset + TrayHeaterSetTemperature;
                _configurationService.SaveInstrumentConfigurationData();
            }
        }
        public bool StripHeaterStatus
        {
            get
            {
                return _StripHeaterStatus;
            }
            set
            {
                if (_StripHeaterStatus != value)
                _StripHeaterStatus = value;
            }

        }

        public bool EnvHeaterStatus
        {
            get
            {
                return _EnvHeaterStatus;
            }
            set
            {
                _EnvHeaterStatus = value;
            }

        }

        /// <summary>
        /// The over-temperature flags always report false, and EnvTempWorkingStatus always reports
        /// true.
        /// </summary>
        public bool EnvOverTemp
        {
            get
            {
                return false;
            }
        }
        public bool PlenumOverTemp
        {
            get { return false; }
        }
        public override bool TrayOverTemp
        {
            get
            {
                return false;
            }
        }
        public bool EnvTempWorkingStatus
        {
            get
            {
                return (true);
            }
        }
        public override double TrayHeaterSetTemperature
        {
            get
            {
                return base.TrayHeaterSetTemperature;
            }
            set
            {
                // Passes the offset plus the new tray value to the environment setter, which
                // ignores it, and then stores the tray value in the base.
                EnvHeaterSetTemperature = InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset + value;
                base.TrayHeaterSetTemperature = value;
            }
        }
        public virtual double EnvHeaterSetTemperature
        {
            get
            {
                // Derived on every read from the current offset and the base tray set point.
                return InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset + base.TrayHeaterSetTemperature;
            }
            set
            {
                // The assigned value is discarded; only a trace message is written.
                TraceHelper.WriteInfo("EnvHeaterSetTemperature; Setting env temp");
            }

        }

        /// <summary>
        /// Not reachable through GetSpecialProperty, unlike the plenum, strip and ambient readings.
        /// </summary>
        public double CurrentEnvTemperature
        {
            get
            {
                double CurTemp = EnvHeaterSetTemperature;
                // A new Random is created on every read, so each access may return a different
                // value.
                Random rgd = new Random();
                if (TrayHeaterStatus)
                {
                    // Next(0, 100) gives 0 to 99, so the reading is the tray target plus 0.00 to
                    // 0.99; for example, a target of 37.0 gives 37.00 to 37.99. With the tray
                    // heater off, the reading is 21.00 to 21.99.
                    CurTemp = CurrentTrayTargetTemperature + (rgd.Next(0, 100) / 100.0);
                }
                else
                {
                    CurTemp = 21.0 + (rgd.Next(0, 100) / 100.0);
                }
                return CurTemp;
            }
        }
        public double CurrentPlenumTemperature
        {
            get
            {
                // Generated exactly as CurrentEnvTemperature, so the plenum reading has the same
                // ranges.
                double CurTemp = EnvHeaterSetTemperature;
                Random rgd = new Random();
                if (TrayHeaterStatus)
                {
                    CurTemp = CurrentTrayTargetTemperature + (rgd.Next(0, 100) / 100.0);
                }
                else
                {
                    CurTemp = 21.0 + (rgd.Next(0, 100) / 100.0);
                }
                return CurTemp;
            }
        }

        public double CurrentStripTemperature
        {
            get
            {
                double CurTemp = EnvHeaterSetTemperature;
                Random rgd = new Random();
                if (TrayHeaterStatus)
                {
                    CurTemp = CurrentTrayTargetTemperature + (rgd.Next(0, 100) / 100.0);
                }
                else
                {
                    CurTemp = 21.0 + (rgd.Next(0, 100) / 100.0);
                }
                return CurTemp;
            }
        }

        public double CurrentAmbientTemperature
        {
            get
            {
                // Starts from the base tray set point rather than the environment one, but both
                // branches overwrite it, so the ranges match the other readings.
                double CurTemp = base.TrayHeaterSetTemperature;
                Random rgd = new Random();
                if (TrayHeaterStatus)
                {
                    CurTemp = CurrentTrayTargetTemperature + (rgd.Next(0, 100) / 100.0);
                }
                else
                {
                    CurTemp = 21.0 + (rgd.Next(0, 100) / 100.0);
                }
                return CurTemp;
            }
        }
       
    }
}
