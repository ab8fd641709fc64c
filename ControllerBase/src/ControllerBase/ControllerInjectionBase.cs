/*
 * Drives an injection controller board through the monitoring object's communication link.
 * Properties read pressure, compressor and valve states with command and reply exchanges, and set
 * them with one-way commands; the injection timing settings live in the instrument configuration.
 * Inject ties these together: for each port it runs the compressor until the target pressure is
 * reached, opens the mapped valve for the configured duration, closes it and raises
 * ControllerNewInjectionEvent. Valve writes send all four valve bits at once, so the class keeps
 * the last commanded states in a shared list. Port mapping, special properties and EEPROM storage
 * are virtual hooks with empty or fixed defaults for subclasses to replace.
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
    public abstract class ControllerInjectionBase : IControllerInjection
    {
        private IControllerMonitoring _controllerMonitoring;
        /// <summary>
        /// Last commanded state of valves 0 to 3, indexed by valve. SetValveStatus rebuilds the
        /// whole valve byte from this list, so a change to one valve resends the others as last set
        /// here, not as read from the board.
        /// </summary>
        private List<bool> _LastValveStatus;
        /// <summary>
        /// Manual-reset handle used as a timed delay. Each use resets it and waits with a timeout,
        /// and nothing in this class signals it, so each wait lasts its full timeout.
        /// </summary>
        private EventWaitHandle _waitHandle;

        public delegate void ControllerNewInjectionHandler(object sender, ControllerNewInjectionEventArgs args);

        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// The `as` cast gives null when the configuration data is of another type, so the
        /// injection properties would then fail with a NullReferenceException.
        /// </summary>
        private XfeConfigurationData InstrumentConfigurationData
        {
            get
            {
                return _configurationService.InstrumentConfigurationData as XfeConfigurationData;
            }
        }

        #region Constructor

        public ControllerInjectionBase(IControllerMonitoring InstMonitoring, IConfigurationService configurationService)
        {
            _controllerMonitoring = InstMonitoring;
            _configurationService = configurationService;
            _LastValveStatus = new List<bool>(4) { false, false, false, false };
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }


        /// <summary>
        /// The default mapping is the identity. Inject passes the result to SetValveStatus, which
        /// accepts nothing above 3, so overrides must map into 0 to 3.
        /// </summary>
        public virtual int MapPort(int Port)
        {
            return Port;
        }

        #endregion

        #region Standard Interface Implementation
        public IControllerMonitoring ControllerMonitoring
        {
            get { return _controllerMonitoring; }
        }

        /// <summary>
        /// A zero setting counts as unset and is replaced by the given default. Each replacement
        /// goes through the property setter, so it is saved to the configuration and to the EEPROM
        /// hook at once. Returns true if any of the three settings was replaced.
        /// </summary>
        public bool InitDefaultsForInstrument(double targetPressure, int openTime, int timeout)
        {
            bool bSettingsChanged = false;

            if (InjectionPressure == 0.0)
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

        public double InjectionPressure
        {
            get
            {
                return this.InstrumentConfigurationData.InjectionSettings.targetPressure;
            }
            set
            {
                this.InstrumentConfigurationData.InjectionSettings.targetPressure = value;
                // The in-memory value is changed first, then persisted, then passed to the EEPROM
                // hook, which does nothing in this class.
                _configurationService.SaveInstrumentConfigurationData();
                SaveSettingToEEPROM("InjectionPressure", value);
            }
        }

        /// <summary>
        /// Milliseconds that Inject keeps a valve open for each port.
        /// </summary>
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
                SaveSettingToEEPROM("InjectionDuration", value);
            }
        }

        /// <summary>
        /// Milliseconds that CheckPressure allows for the target pressure to be reached.
        /// </summary>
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
                SaveSettingToEEPROM("InjectionTimeout", value);
            }
        }
        public bool CompressorStatus
        {
            get
            {
                if (!_controllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                // read Aux ports
                byte[] result = _controllerMonitoring.GetAuxilaryStatus();


                // The compressor state is bit 0 of the first status byte; for example, a first
                // byte of 3 gives true and 2 gives false.
                ulong Status = result[0] & (ulong)1;

                if (Status == 1)
                {
                  return  true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                if (!_controllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                // The last byte carries the on or off flag. The exchange is one-way, and no reply
                // is read to confirm it.
                byte[] cmdData = { 140, 0, 0, 0 };
                if (value == true)
                {
                    cmdData[3] = 1;
                }
                else
                {
                    cmdData[3] = 0;
                }

                try
                {
                    _controllerMonitoring.XFECommunication.Send(MIRONO.Client.Domain.BoardAddress.Controller, cmdData);
                }
                catch
                {
                    // Any send failure is rewrapped, and the original exception is dropped.
                    throw new XFEApplicationException("Communication Error", XFEApplicationExceptionType.CommunicationException);
                }
            }
        }

        /// <summary>
        /// Each valve property wraps a fixed index, so every read costs a board round trip and
        /// every write resends all four valve bits.
        /// </summary>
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

        public virtual double Pressure
        {
            get
            {
                double dPressure = 0;

                if (!_controllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get Pressure)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                byte[] cmdData = { 130, 0, 0, 0 };

                byte[] result = new byte[4];

                try
                {
                    _controllerMonitoring.XFECommunication.SendAndGet(MIRONO.Client.Domain.BoardAddress.Controller, cmdData, result, true);
                    // The raw reading is built from reply bytes 3 and 2.
                    dPressure = BitHelper.MakeWord(result[3], result[2]);
                    // Worked example: a raw value of 511 gives 511/1023 = 0.4995, minus 0.04 =
                    // 0.4595, divided by 0.009 = 51.06, times 0.14504 ≈ 7.41.
                    dPressure = (dPressure / 1023.0 - 0.04) / 0.009 * 0.14504;
                }
                catch
                {
                    // A failed exchange returns the current value, 0 if SendAndGet threw, instead
                    // of throwing as a dropped connection does. CheckPressure then sees a value
                    // below the target and keeps polling.
                    return dPressure;
                }

                return dPressure;
            }
        }

        public virtual bool Inject(List<int> Ports, DateTime ExperimentStartTime)
        {
            // All valves are commanded closed before the first port, which also resets every entry
            // of the remembered valve states.
            SetValveStatus(-1, false);
            // An empty list only closes the valves and raises no event.
            foreach (int i in Ports)
            {
                // The compressor runs only while waiting for pressure. It is switched off on both
                // success and failure, before any valve opens.
                this.CompressorStatus = true;
                try
                {
                    // Wait for injection pressure
                    WaitForInjectionPressure();
                }
                catch (Exception e)
                {
                    this.CompressorStatus = false;
                    // Rethrowing ends the whole call, so later ports are not injected and no event
                    // is raised for this port.
                    throw e;
                }
                this.CompressorStatus = false;

                // Map Experiment port to board address
                int iPort = MapPort(i);

                // Open valve
                SetValveStatus(iPort, true);

                // Wait for injection
                _waitHandle.Reset();
                // Acts as a sleep of InjectionDuration milliseconds while the valve is open.
                _waitHandle.WaitOne(this.InjectionDuration);

                // Close valve
                SetValveStatus(iPort, false);

                // Do injection event

                TimeSpan ts = DateTime.Now - ExperimentStartTime;
                 // The event carries the unmapped experiment port and the minutes since
                 // ExperimentStartTime, measured after the valve closes; for example, 150 seconds
                 // gives 2.5.
                 doControllerNewInjection(ts.TotalMinutes, i);
            }

            return false;
        }
        #endregion

        #region Advanced Interface Implementaion
        /// <summary>
        /// Reads all valve bits with one command and reply exchange and picks bit Index of reply
        /// byte 3. For example, a byte of 5 gives true for valves 0 and 2 and false for 1 and 3.
        /// </summary>
        public bool GetValveStatus(int Index)
        {
            if (!_controllerMonitoring.XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            if (Index > 3 || Index < 0)
            {
                throw new XFEApplicationException("Invalid Index", XFEApplicationExceptionType.InvalidParameter);
            }

            byte[] cmdData = { 223, 7 ,0, 0};
            byte[] result = new byte[4];

            try
            {
                _controllerMonitoring.XFECommunication.SendAndGet(MIRONO.Client.Domain.BoardAddress.Controller, cmdData, result, true);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error", XFEApplicationExceptionType.CommunicationException);
            }

            if (((result[3] >> Index) & 1) == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// A negative Index applies Status to all four valves. The state list is updated before
        /// sending, so after a failed send the list still holds the new state.
        /// </summary>
        public void SetValveStatus(int Index, bool Status)
        {
            if (!_controllerMonitoring.XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            if (Index > 3)
            {
                throw new XFEApplicationException("Invalid Index", XFEApplicationExceptionType.InvalidParameter);
            }

            byte[] cmdData = { 137, 0, 0, 0 };

            if (Index < 0)
            {
                // Update last status of all valves
                for (int i = 0; i < 4; i++)
                {
                    _LastValveStatus[i] = Status;
                }
            }
            else
            {
                // Update last status of the selected valve
                _LastValveStatus[Index] = Status;
            }

            Int64 data = 0;

            // Packs the list so that bit i holds valve i. For states true, false, true, false on
            // valves 0 to 3, data is 0, 2 and 4 after the first three steps and 5 at the end.
            for (int i = 3; i >= 0; i--)
            {
                if (_LastValveStatus[i]) data |= 1;
                if (i != 0) data <<= 1;
            }

            cmdData[3] = (byte)data;

            try
            {
                _controllerMonitoring.XFECommunication.Send(MIRONO.Client.Domain.BoardAddress.Controller, cmdData);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error", XFEApplicationExceptionType.CommunicationException);
            }
        }
        #endregion

        #region Helper Methods
        public delegate bool WaitForPressure();

        /// <summary>
        /// Runs CheckPressure asynchronously through the delegate. EndInvoke blocks until
        /// CheckPressure returns and rethrows anything it threw, such as a lost-communication error
        /// from Pressure. The outcome is read from _pressureReached, not from the delegate's return
        /// value. If the call has already completed at the IsCompleted check, no outcome check is
        /// made and true is returned.
        /// </summary>
        public bool WaitForInjectionPressure()
        {

            WaitForPressure pressureCheck = new WaitForPressure(CheckPressure);

            IAsyncResult result = pressureCheck.BeginInvoke(null, null);

            if (!result.IsCompleted)
            {
                // Wait for the WaitHandle to become signaled.
                result.AsyncWaitHandle.WaitOne(InjectionTimeout, false);

                // Call EndInvoke to retrieve the results.
                pressureCheck.EndInvoke(result);

                if (!_pressureReached)
                {
                    throw new XFEApplicationException("Injection Pressure was not reached.", XFEApplicationExceptionType.InjectionTimeout);
                }

            }

            return true;
        }

        /// <summary>
        /// Shared between CheckPressure on the worker thread and WaitForInjectionPressure on the
        /// caller's thread. It is set false at the start of each check and true once the target is
        /// met.
        /// </summary>
        private bool _pressureReached = true;

        /// <summary>
        /// Polls Pressure about every 50 milliseconds until it reaches InjectionPressure, and stops
        /// once more than InjectionTimeout milliseconds have passed since the start. Each poll is a
        /// board exchange.
        /// </summary>
        private bool CheckPressure()
        {
            DateTime dt = DateTime.Now;

            _pressureReached = false;

            while (this.Pressure < InjectionPressure)
            {
                _waitHandle.Reset();
                _waitHandle.WaitOne(50);
                if ((DateTime.Now - dt).TotalMilliseconds > InjectionTimeout)
                {
                    return false;
                }
            }

            _pressureReached = true;

            return false;
        }
        #endregion

        #region EventRegion
        public event ControllerNewInjectionHandler ControllerNewInjectionEvent;
        /// <summary>
        /// Raises the event synchronously on the calling thread, which during Inject is the
        /// injecting thread. With no subscribers, nothing happens.
        /// </summary>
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

        #region Special Devices Implementaion
        /// <summary>
        /// Default for devices without special properties: every name gives a boxed int 0, and
        /// setting a value is ignored.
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
        /// The base class reports the EEPROM as empty, and its read and save hooks below do
        /// nothing.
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

        public virtual object ReadSettingFromEEPROM(string Name)
        {
            return (int)0;
        }

        /// <summary>
        /// Called by each injection setting setter after the configuration is saved. Overrides
        /// receive the names InjectionPressure, InjectionDuration and InjectionTimeout with boxed
        /// values.
        /// </summary>
        public virtual void SaveSettingToEEPROM(string Name, object Value)
        {
        }
        #endregion
    }
}
