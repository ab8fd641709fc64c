/*
 * Simulates the injection controller with no hardware: the compressor and valve states are held in
 * fields, and a simulated pressure jumps to the configured target when the compressor is switched
 * on with all valves closed and drops to 0 when a valve is opened. Injection settings are read
 * from the shared configuration data and saved back through the configuration service. Inject only
 * closes the valves and raises one injection event per port. WaitForInjectionPressure runs
 * CheckPressure on a thread-pool thread and throws if the simulated pressure stays below the
 * target for InjectionTimeout. The EEPROM and special-property members are empty virtual defaults.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;

using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
using MIRONO.Infrastructure;
using ElvaVio.Util;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Instrument;

namespace ControllerBase
{
    /// <summary>
    /// Declares no abstract members itself; derived classes can override the virtual members
    /// MapPort, Inject and the EEPROM and special-property methods.
    /// </summary>
    public abstract class ControllerInjectionSimulationBase : IControllerInjection
    {
        #region Data Members
        /// <summary>
        /// The getter only returns this value; the setter also uses it to decide whether the
        /// simulated pressure is raised.
        /// </summary>
        private bool _CompressorStatus;
        private bool _Valve0Status;
        private bool _Valve1Status;
        private bool _Valve2Status;
        private bool _Valve3Status;

        /// <summary>
        /// Set in the constructor and never used afterwards. The valve state lives in the four
        /// fields above it.
        /// </summary>
        private List<bool> _LastValveStatus;

        /// <summary>
        /// Used only as a 50 ms sleep inside CheckPressure; nothing in this class signals it, so
        /// each wait runs its full timeout.
        /// </summary>
        private EventWaitHandle _waitHandle;

        private IControllerMonitoring _controllerMonitoring;

        /// <summary>
        /// The event below uses ControllerInjectionBase's delegate type, not this one, so handlers
        /// written for the hardware class attach unchanged.
        /// </summary>
        public delegate void ControllerNewInjectionHandler(object sender, ControllerNewInjectionEventArgs args);

        /// <summary>
        /// The only source of Pressure. It is set to InjectionPressure by the compressor setter and
        /// reset to 0 whenever a valve is opened.
        /// </summary>
        private double _currentPressure;

        private readonly IConfigurationService _configurationService;

        /// <summary>
        /// If the configuration data is not an XfeConfigurationData, the cast gives null and every
        /// injection setting access below throws.
        /// </summary>
        private XfeConfigurationData InstrumentConfigurationData
        {
            get
            {
                return _configurationService.InstrumentConfigurationData as XfeConfigurationData;
            }
        }

        #endregion

        #region Constructor
        public ControllerInjectionSimulationBase(IControllerMonitoring InstMonitoring, IConfigurationService configurationService)
        {
            _configurationService = configurationService;

            _controllerMonitoring = InstMonitoring;

            _LastValveStatus = new List<bool>(4) { false, false, false, false };

            _CompressorStatus = false;
            _Valve0Status = false;
            _Valve1Status = false;
            _Valve2Status = false;
            _Valve3Status = false;

            // Starting at 0 means a pressure wait before the compressor is switched on times out.
            _currentPressure = 0.0;

            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Inject in this class never calls MapPort, so an override changes nothing there.
        /// </summary>
        public virtual int MapPort(int Port)
        {
            return Port;
        }

        /// <summary>
        /// Only settings still at zero are written, and each write saves the configuration once.
        /// Example: pressure 2.0 stored, duration and timeout 0, gives two saves and returns true.
        /// </summary>
        public bool InitDefaultsForInstrument(double targetPressure, int openTime, int timeout)
        {
            bool bSettingsChanged = false;

            if(InjectionPressure == 0.0)
            {
                InjectionPressure = targetPressure;
                bSettingsChanged = true;
            }
            
            if (InjectionDuration == 0)
            {
                InjectionDuration = openTime;
                bSettingsChanged = true;
            }

            if (InjectionTimeout == 0)
            {
                InjectionTimeout = timeout;
                bSettingsChanged = true;
            }
            
            return bSettingsChanged;
        }
        #endregion

        #region IControllerInjection Members

        public IControllerMonitoring ControllerMonitoring
        {
            get { return _controllerMonitoring; }
        }

        public double InjectionPressure
        {
            get
            {
                return this.InstrumentConfigurationData.InjectionSettings.targetPressure;
            }
            set
            {
                this.InstrumentConfigurationData.InjectionSettings.targetPressure = value;
                // Only the configuration is saved; the EEPROM is not written here.
                _configurationService.SaveInstrumentConfigurationData();
            }
        }
        public int InjectionDuration
        {
            get
            {
                return this.InstrumentConfigurationData.InjectionSettings.openTimeInMilliseconds;
            }
            set
            {
                this.InstrumentConfigurationData.InjectionSettings.openTimeInMilliseconds = value;
                _configurationService.SaveInstrumentConfigurationData();
            }
        }
        public int InjectionTimeout
        {
            get
            {
                return this.InstrumentConfigurationData.InjectionSettings.timeoutInMilliseconds;
            }
            set
            {
                this.InstrumentConfigurationData.InjectionSettings.timeoutInMilliseconds = value;
                _configurationService.SaveInstrumentConfigurationData();
            }
        }
        public bool CompressorStatus
        {
            get
            {
                return _CompressorStatus;
            }
            set
            {
                // Switching off only stores the state; the simulated pressure keeps its value.
                _CompressorStatus = value;

                // Pressure reaches the target only when the compressor is switched on while all
                // valves are closed. With any valve open, the compressor has no effect.
                if (_CompressorStatus  && !_Valve0Status && !_Valve1Status && !_Valve2Status && !_Valve3Status)
                {
                    // The target is reached at once, with no ramp. Example: with a target of 7.5
                    // and all valves closed, Pressure reads 7.5 right after CompressorStatus is
                    // set to true.
                    _currentPressure = this.InjectionPressure;
                }
            }
        }

        public bool Valve0Status
        {
            get
            {
                return GetValveStatus(0);
            }
            set
            {
                SetValveStatus(0, value);
            }
        }

        public bool Valve1Status
        {
            get
            {
                return GetValveStatus(1);
            }
            set
            {
                SetValveStatus(1, value);
            }
        }

        public bool Valve2Status
        {
            get
            {
                return GetValveStatus(2);
            }
            set
            {
                SetValveStatus(2, value);
            }
        }

        public bool Valve3Status
        {
            get
            {
                return GetValveStatus(3);
            }
            set
            {
                SetValveStatus(3, value);
            }
        }

        /// <summary>
        /// Not virtual here and needs no connection; it returns the value kept by the compressor
        /// and valve setters.
        /// </summary>
        public double Pressure
        {
            get
            {
                return _currentPressure;
            }
        }

        /// <summary>
        /// Does not run the compressor, wait or switch valves per port. It closes all valves, then
        /// raises one event per port in list order, with no delay. The return value is always
        /// false.
        /// </summary>
        public virtual bool Inject(List<int> Ports, DateTime ExperimentStartTime)
        {
            // Because Status is false, closing all valves leaves the simulated pressure unchanged.
            SetValveStatus(-1, false);
            // An empty list raises no event.
            foreach (int i in Ports)
            {
                // Mark injection in path

                TimeSpan ts = DateTime.Now - ExperimentStartTime;

                // The port is passed unmapped. The time is in minutes, so an injection 90 seconds
                // after the start reports 1.5.
                doControllerNewInjection(ts.TotalMinutes, i);
            }

            return false;
        }
        #endregion

        #region Advanced Interface Implementaion
        public bool GetValveStatus(int Index)
        {
            // Reads the fields directly, with no connection check.
            switch (Index)
            {
                case 0:
                    return _Valve0Status;
                case 1:
                    return _Valve1Status;
                case 2:
                    return _Valve2Status;
                case 3:
                    return _Valve3Status;
                default:
                    // An index outside 0–3 reads as closed instead of throwing.
                    return false;
            }
        }

        public void SetValveStatus(int Index, bool Status)
        {
            // A negative index sets all four valves, the same "all valves" convention Inject
            // relies on.
            if (Index < 0)
            {
                _Valve0Status = Status;
                _Valve1Status = Status;
                _Valve2Status = Status;
                _Valve3Status = Status;
            }
            else
            {
                switch (Index)
                {
                    case 0:
                        _Valve0Status = Status;
                        break;
                    case 1:
                        _Valve1Status = Status;
                        break;
                    case 2:
                        _Valve2Status = Status;
                        break;
                    case 3:
                        _Valve3Status = Status;
                        break;
                    default:
                        // An index greater than 3 is ignored without any error.
                        break;
                }
            }

            // Any valve being opened, including the all-valves case, drops the simulated pressure
            // to 0. Closing a valve leaves the pressure as it is.
            if (Status == true)
            {
                _currentPressure = 0.0;
            }
        }
        #endregion

        #region EventRegion
        /// <summary>
        /// Raised synchronously on the thread that calls doControllerNewInjection.
        /// </summary>
        public event ControllerInjectionBase.ControllerNewInjectionHandler ControllerNewInjectionEvent;

        public void doControllerNewInjection(double InjectionTime, int Port)
        {
            if (ControllerNewInjectionEvent != null)
            {
                ControllerNewInjectionEventArgs args =
                    new ControllerNewInjectionEventArgs(InjectionTime, Port);

                ControllerNewInjectionEvent(this, args);
            }
        }
        #endregion

        #region Helper Methods
        public delegate bool WaitForPressure();

        /// <summary>
        /// Starts true, but CheckPressure clears it first, so a result from an earlier wait is not
        /// reused.
        /// </summary>
        private bool _pressureReached = true;

        /// <summary>
        /// Same polling loop as in the hardware class. Here the pressure changes only through the
        /// compressor and valve setters, so a loop that starts below the target can only reach it
        /// if another thread makes those calls.
        /// </summary>
        private bool CheckPressure()
        {
            DateTime dt = DateTime.Now;

            _pressureReached = false;

            // Both sides are read again on each pass, so a change to the target during the wait
            // takes effect.
            while (this.Pressure < InjectionPressure)
            {
                _waitHandle.Reset();
                _waitHandle.WaitOne(50);
                // The timeout is checked only after each 50 ms sleep, so the loop can run up to
                // about 50 ms past it. Example: with a 1000 ms timeout it may stop at about 1040
                // ms.
                if ((DateTime.Now - dt).TotalMilliseconds > InjectionTimeout)
                {
                    return false;
                }
            }

            _pressureReached = true;

            // Returns false on success too; the outcome is passed only through _pressureReached.
            return false;
        }
        #endregion

        #region Special Devices Implementaion
        /// <summary>
        /// Returns a boxed int 0 for any name.
        /// </summary>
        public virtual object GetSpecialProperty(string PropertyName)
        {
            return (int)0;
        }

        public virtual void SetSpecialProperty(string PropertyName, object Value)
        {
        }
        #endregion

        #region Empty EEPROM Implementaion
        /// <summary>
        /// Without an EEPROM the storage always reports itself as empty.
        /// </summary>
        public virtual bool IsEEPROMEmpty()
        {
            return true;
        }

        public virtual void ReadAllSettingsFromEEPROM()
        {
        }

        #endregion

        #region EEPROM Implementaion
        public virtual void SaveAllSettingsToEEPROM()
        {
        }

        /// <summary>
        /// Returns a boxed int 0 for any name.
        /// </summary>
        public virtual object ReadSettingFromEEPROM(string Name)
        {
            return (int)0;
        }

        /// <summary>
        /// Does nothing, and the setters in this class do not call it.
        /// </summary>
        public virtual void SaveSettingToEEPROM(string Name, object Value)
        {
        }

        /// <summary>
        /// Here the pressure check is never called by Inject. It waits up to InjectionTimeout and
        /// throws if the simulated pressure is below the target. Tracing brackets the wait.
        /// </summary>
        public bool WaitForInjectionPressure()
        {
            // Traces the timeout in milliseconds before the wait starts.
            TraceHelper.WriteInfo("!! In Wait For Injection pressure " + InjectionTimeout.ToString());

            WaitForPressure pressureCheck = new WaitForPressure(CheckPressure);

            // BeginInvoke runs CheckPressure on a thread-pool thread, while this thread keeps
            // control of the timeout.
            IAsyncResult result = pressureCheck.BeginInvoke(null, null);

            // If the check has already finished here, _pressureReached is not looked at and the
            // method returns true.
            if (!result.IsCompleted)
            {
                // Wait for the WaitHandle to become signaled.
                result.AsyncWaitHandle.WaitOne(InjectionTimeout, false);

                // Call EndInvoke to retrieve the results.
                pressureCheck.EndInvoke(result);

                // EndInvoke above blocks until CheckPressure returns, so this reads its final
                // value; that wait is bounded by CheckPressure's own timeout check.
                if (!_pressureReached)
                {
                    TraceHelper.WriteInfo("!! Not Complete");

                    throw new XFEApplicationException("Injection Pressure was not reached.", XFEApplicationExceptionType.InjectionTimeout);
                }

            }
            // Reached on success and also when the check had finished before the IsCompleted test.
            TraceHelper.WriteInfo("!! Complete");

            return true;
        }

        #endregion
    }
}
