/*
 * Simulates the injection controller. It adds a fake zero-sensor test that drives the four valves,
 * a reversed port mapping, and persistence of three injection settings in a virtual EEPROM. That
 * EEPROM is the VEEPROMData object held by the monitoring simulator, so every EEPROM call first
 * asks the monitor whether it is available and then reads or writes the monitor's data directly.
 * Single-setting saves write the file straight away, while the bulk save clears _autosave so the
 * file is written only once.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using MIRONO.Client.Domain;
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Controller.XFe_8Sim
{
    /// <summary>
    /// This class simulates the injector in the XFE, it extends the ControllerInjectionSimulationBase class.
    /// </summary>
    public class ControllerInjectionXFe_8Sim : ControllerInjectionSimulationBase
    {
        /// <summary>
        /// When true, each SaveSettingToEEPROM call writes the whole virtual EEPROM file.
        /// SaveAllSettingsToEEPROM clears it while saving its three settings.
        /// </summary>
        bool _autosave = true;
        public ControllerInjectionXFe_8Sim(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }

        /// <summary>
        /// Returns the current number of steps in the zero sensor for the linear motor.
        /// </summary>
        public int ZeroSensorCount
        {
            // Always reports 0 steps, so the zero test below always returns 0.
            get { return 0; }
        }
        /// <summary>
        /// Simulates a normal injection sequence to see if it is able to find the zero sensors.
        /// </summary>
        /// <returns>Number of steps used to go from the non-zero injection sensor to the zero injection sensor. Ideally it should be zero steps</returns>
        public int InjectionZeroTest()
        {
            // Turns the compressor off, opens valves 0 to 3, holds them for one second and closes
            // them again. The calling thread is blocked for that second.
            CompressorStatus = false;
            SetValveStatus(0, true);
            SetValveStatus(1, true);
            SetValveStatus(2, true);
            SetValveStatus(3, true);
            Thread.Sleep(1000);
            SetValveStatus(0, false);
            SetValveStatus(1, false);
            SetValveStatus(2, false);
            SetValveStatus(3, false);
            return ZeroSensorCount;
        }
        public override int MapPort(int Port)
        {
            // Reverses port numbering. Ports 0, 1, 2 and 3 become 3, 2, 1 and 0, and inputs
            // outside 0 to 3 give values outside that range, for example 4 becomes -1.
            return 3 - Port;
        }
        public override object GetSpecialProperty(string PropertyName)
        {
            switch (PropertyName.ToLower())
            {
                case "injectionzerotest":
                    // Reading this property runs the full valve sequence, including its one-second
                    // block, and is not just a stored value.
                    return this.InjectionZeroTest();
                case "pressure2":
                    return Pressure;
                default:
                    // Unknown names return a boxed int 0.
                    return 0;
            }
        }
        /// <summary>
        /// No special property is writable; every name and value is ignored.
        /// </summary>
        public override void SetSpecialProperty(string PropertyName, object Value)
        {

        }
        #region EEPROM Items

        /// <summary>
        /// Reports empty when the X drive is unavailable or the stored InjectionDuration is 0. Any
        /// exception is swallowed and the result is false (not empty).
        /// </summary>
        public override bool IsEEPROMEmpty()
        {
            try
            {
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                {
                    return true;
                }
                // If the monitor is not a ControllerMonitoringXFe_8Sim, the "as" cast yields null
                // and the access throws. The catch below then returns false.
                if ((ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.InjectionData.InjectionDuration == 0)
                    return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public override void ReadAllSettingsFromEEPROM()
        {
            if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
            {
                return;
            }
            try
            {
                // Each cast must match the boxed type returned by ReadSettingFromEEPROM: int for
                // duration and timeout, double for pressure. A mismatch throws, and the error is
                // published.
                InjectionDuration = (int)ReadSettingFromEEPROM("InjectionDuration");
                InjectionTimeout = (int)ReadSettingFromEEPROM("InjectionTimeout");
                InjectionPressure = (double)ReadSettingFromEEPROM("InjectionPressure");
            }
            catch (Exception Ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_8Sim (ReadAllSettingsFromEEPROM) Exception {0} ", new object[] { Ex.Message });
            }
        }

        public override void SaveAllSettingsToEEPROM()
        {
            try
            {
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                {
                    return;
                }
                // Suppresses per-setting file writes so the three saves update memory only. A
                // single file write follows once all three are set.
                _autosave = false;
                this.SaveSettingToEEPROM("InjectionDuration", InjectionDuration);
                this.SaveSettingToEEPROM("InjectionTimeout", InjectionTimeout);
                this.SaveSettingToEEPROM("InjectionPressure", InjectionPressure);
                _autosave = true;
                (ControllerMonitoring as ControllerMonitoringXFe_8Sim).SaveVirtualEEPROMToXDrive();
            }
            catch (Exception Ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_8Sim (SaveAllSettingsToEEPROM) Exception {0} ", new object[] { Ex.Message });
            }
        }

        public override object ReadSettingFromEEPROM(string Name)
        {
            try
            {
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                {
                    return 0;
                }
                // Names are matched exactly and are case-sensitive, unlike the special-property
                // lookups. An unknown name, or an unavailable drive, returns a boxed int 0.
                switch (Name)
                {
                    case "InjectionDuration":
                        return (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.InjectionData.InjectionDuration;
                    case "InjectionTimeout":
                        return (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.InjectionData.InjectionTimeout;
                    case "InjectionPressure":
                        return (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.InjectionData.InjectionPressure;
                }
                return 0;
            }
            catch (Exception Ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_8Sim (ReadSettingFromEEPROM) Exception {0} ", new object[] { Ex.Message });
                return 0;
            }
        }

        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            try
            {
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                {
                    return;
                }
                switch (Name)
                {
                    case "InjectionDuration":
                        (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.InjectionData.InjectionDuration = (int)Value;
                        break;
                    case "InjectionTimeout":
                        (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.InjectionData.InjectionTimeout = (int)Value;
                        break;
                    case "InjectionPressure":
                        (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.InjectionData.InjectionPressure = (double)Value;
                        break;
                }
                // Writes the whole virtual EEPROM to disk after each single change, unless a bulk
                // save is in progress.
                if (_autosave) (ControllerMonitoring as ControllerMonitoringXFe_8Sim).SaveVirtualEEPROMToXDrive();
            }
            catch (Exception Ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_8Sim (SaveSettingToEEPROM) Exception {0} ", new object[] { Ex.Message });
            }
        }
        #endregion
    }
}
