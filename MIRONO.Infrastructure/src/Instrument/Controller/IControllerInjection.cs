/*
 * Declares control of the injection hardware: a compressor and four valves, a target injection
 * pressure alongside the measured Pressure, an open time and a timeout. It also covers injection
 * over a list of ports relative to the experiment start time, and saving and reading these
 * settings in EEPROM.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Infrastructure.Instrument.Controller
{
    // Implementor also holds configuration for this instrument.
    public interface IControllerInjection
    {
        bool CompressorStatus { get; set; }
        bool Valve0Status { get; set; }
        bool Valve1Status { get; set; }
        bool Valve2Status { get; set; }
        bool Valve3Status { get; set; }
        IControllerMonitoring ControllerMonitoring { get; }
        double InjectionPressure { get; set; }
        double Pressure { get; }
        int InjectionDuration { get; set; } // Opening time
        int InjectionTimeout { get; set; }
        bool GetValveStatus(int Index);
        /// <summary>
        /// The same valves as the four ValveNStatus properties, addressed here by a numeric index.
        /// </summary>
        void SetValveStatus(int Index, bool Status);
        bool WaitForInjectionPressure();
        int MapPort(int Port);
        bool Inject(List<int> Ports, DateTime ExperimentStartTime);
        object GetSpecialProperty(string PropertyName);
        void SetSpecialProperty(string PropertyName, object Value);
        /// <summary>
        /// Takes pressure, open time and timeout, the same three quantities held by
        /// InjectionPressure, InjectionDuration and InjectionTimeout.
        /// </summary>
        bool InitDefaultsForInstrument(double pressure, int openTime, int timeout);
        bool IsEEPROMEmpty();
        void SaveAllSettingsToEEPROM();
        void ReadAllSettingsFromEEPROM();
        object ReadSettingFromEEPROM(string Name);
        void SaveSettingToEEPROM(string Name, object Value);
    }
}
