/*
 * Simulates the temperature controller: heater switches are in-memory flags, set points come from
 * configuration, and current temperatures are randomised around the tray target. The environmental
 * set point is never stored; it is read as the configured environmental offset plus the base tray
 * set point, so changing either one moves it. InitTemperatures loads the tray set point and the
 * heater switch from configuration. GetSpecialProperty and SetSpecialProperty expose the
 * environmental, plenum, strip and ambient values by case-insensitive name. Over-temperature flags
 * never trip.
 */
using System;
using System.ComponentModel.Composition;
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Exceptions;
using Xfe.Instrument.Controller.Enums;

namespace Controller.XFe_24Sim
{
    public class ControllerTemperatureXFe_24Sim : ControllerTemperatureSimulationBase
    {
        private bool _EnvHeaterStatus;
        private bool _StripHeaterStatus;
        private readonly IConfigurationService _configurationService;

        /// <summary>
        /// Cast with as, so if the service holds a different configuration type this is null and
        /// every offset access throws NullReferenceException.
        /// </summary>
        private XfeConfigurationData InstrumentConfigurationData
        {
            get { return _configurationService.InstrumentConfigurationData as XfeConfigurationData; }
        }
        public ControllerTemperatureXFe_24Sim(IControllerMonitoring InstrMon, IConfigurationService configurationService, IEventAggregator eventAggregator) : base(InstrMon, configurationService, eventAggregator)
        {
            _configurationService = configurationService;
            _EnvHeaterStatus = false;
            _StripHeaterStatus = false;
        }
        /// <summary>
        /// Sets the tray set point before logging, so the logged environmental value already
        /// includes it. Both heaters follow the HeaterOn setting together, and the method always
        /// returns false.
        /// </summary>
        public override bool InitTemperatures()
        {
            double trayTemp = _configurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature);
            TrayHeaterSetTemperature = trayTemp;
            TraceHelper.WriteInfo("InitTemperatures; {0} {1} {2}", _configurationService.Get<bool>(ConfigurationSetting.HeaterOn).ToString(), EnvHeaterSetTemperature.ToString(),  TrayHeaterSetTemperature.ToString());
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
        /// <summary>
        /// Names are lowercased, so a null name throws, and unmatched names return a boxed int 0.
        /// </summary>
        public override object GetSpecialProperty(string PropertyName)
        {
            switch (PropertyName.ToLower())
            {
                case "trayovertemp":
                    {
                        return TrayOverTemp;
                    }
                case "envovertemp":
                    {
                        return EnvOverTemp;
                    }
                case "plenumovertemp":
                    {
                        return PlenumOverTemp;
                    }
                case "envheaterstatus":
                    {
                        return EnvHeaterStatus;
                    }
                case "envheateroffset":
                    {
                        return EnvHeaterOffset;
                    }
                case "currentplenumtemperature":
                    {
                        return CurrentPlenumTemperature;
                    }
                case "currentstriptemperature":
                    {
                        return CurrentStripTemperature;
                    }
                case "envheatersettemperature":
                    {
                        return EnvHeaterSetTemperature;
                    }
                case "currentambienttemperature":
                    {
                        return CurrentAmbientTemperature;
                    }
                default:
                    {
                        return 0;
                    }
            }
        }
        /// <summary>
        /// Value is unboxed, so it must be exactly a bool or a double for its key, and other names
        /// are ignored. Setting the environmental set point has no effect, because its setter
        /// discards the value.
        /// </summary>
        public override void SetSpecialProperty(string PropertyName, object Value)
        {
            switch (PropertyName.ToLower())
            {
                case "envheaterstatus":
                    {
                        EnvHeaterStatus = (bool)Value;
                        break;
                    }
                case "envheateroffset":
                    {
                        EnvHeaterOffset = (double)Value;
                        break;
                    }
                case "envheatersettemperature":
                    {
                        EnvHeaterSetTemperature = (double)Value;
                        break;
                    }
            }
        }

        /// <summary>
        /// Setting stores the offset and saves the configuration right away; the environmental set
        /// point follows automatically through its getter.
        /// </summary>
        public double EnvHeaterOffset
        {
            get { return InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset; }
            set
            {
                InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset = value;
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
                // Does nothing when the value is unchanged.
                if (_StripHeaterStatus == value) return;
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
        /// These flags are fixed, so over-temperature never trips and the environmental sensor
        /// always reports working.
        /// </summary>
        public bool EnvOverTemp { get { return false; } }
        public bool PlenumOverTemp { get { return false; } }
        public override bool TrayOverTemp { get { return false; } }
        public bool EnvTempWorkingStatus { get { return true; } }

        /// <summary>
        /// Only base.TrayHeaterSetTemperature actually holds the value; the assignment to
        /// EnvHeaterSetTemperature is discarded by its empty setter.
        /// </summary>
        public override double TrayHeaterSetTemperature
        {  get => base.TrayHeaterSetTemperature;
           set
            {
                EnvHeaterSetTemperature = InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset + value;
                base.TrayHeaterSetTemperature = value;
            }
        }

        /// <summary>
        /// Derived on each read: with an offset of 2.0 and a tray set point of 37.0, it returns
        /// 39.0. The empty setter means assignments never change it.
        /// </summary>
        public virtual double EnvHeaterSetTemperature
        {
            get => InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset + base.TrayHeaterSetTemperature;
            set { }
        }
        /// <summary>
        /// rnd.Next(0, 100) yields 0 to 99, so the reading is the tray target plus 0.00 to 0.99
        /// while TrayHeaterStatus is on, for example 37.00 to 37.99 for a 37 target. When the tray
        /// heater is off, the reading is 21.00 to 21.99. A new Random is created on every read.
        /// </summary>
        public double CurrentPlenumTemperature
        {
            get
            {
                double temperature = EnvHeaterSetTemperature;
                Random rnd = new Random();
                if (TrayHeaterStatus)
                {
                    temperature = CurrentTrayTargetTemperature + ((double)rnd.Next(0, 100) / 100.0);
                }
                else
                {
                    temperature = 21.0 + ((double)rnd.Next(0, 100) / 100.0);
                }
                return temperature;
            }
        }
        /// <summary>
        /// Same rule as CurrentPlenumTemperature; the strip heater flag plays no part, only
        /// TrayHeaterStatus does.
        /// </summary>
        public double CurrentStripTemperature
        {
            get
            {
                
                double temperature = EnvHeaterSetTemperature;
                Random rnd = new Random();
                if (TrayHeaterStatus)
                {
                    temperature = CurrentTrayTargetTemperature + ((double)rnd.Next(0, 100) / 100.0);

                }
                else
                {
                    temperature = 21.0 + ((double)rnd.Next(0, 100) / 100.0);
                }
                return temperature;
            }
        }
        /// <summary>
        /// Same randomised rule as the plenum and strip readings, again keyed only on
        /// TrayHeaterStatus.
        /// </summary>
        public double CurrentAmbientTemperature
        {
            get
            {
                double temperature = TrayHeaterSetTemperature;
                Random rnd = new Random();
                if (TrayHeaterStatus)
                {
                    temperature = CurrentTrayTargetTemperature + ((double)rnd.Next(0, 100) / 100.0);

                }
                else
                {
                    temperature = 21.0 + ((double)rnd.Next(0, 100) / 100.0);
                }
                return temperature;
            }
        }
    }
}
