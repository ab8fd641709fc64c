/*
 * Runs injections on the INJECT_9 board. For each requested port it writes the target pressure to
 * a float register, sends a start command carrying the port and a duration count, then polls a
 * board status bit on a background delegate until the bit clears or InjectionTimeout expires.
 * Status, pressure and zero-sensor readings are all fetched through
 * ControllerMonitoring.XFECommunication. The injection settings are kept in the virtual EEPROM
 * held by ControllerMonitoringXFe_8. A single saved setting is written to the XDrive at once,
 * while SaveAllSettingsToEEPROM turns _autosave off so its three values are written in one save.
 */
using System;
using System.Collections.Generic;
using ElvaVio.Util;
using MIRONO.Infrastructure.Diagnostics;
using Xfe.Instrument.Controller;
using ControllerBase;
using System.Threading;
using MIRONO.Infrastructure.Instrument.Controller;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Controller.XFe_8
{
    public class ControllerInjectionXFe_8 : ControllerBase.ControllerInjectionBase
    {
        /// <summary>
        /// Manual-reset event used only as a 50 ms pause in CheckInjecting. This class never sets
        /// it, so each wait runs to its timeout.
        /// </summary>
        private EventWaitHandle _waitHandle;
        /// <summary>
        /// When false, SaveSettingToEEPROM changes the in-memory EEPROM without writing it to the
        /// XDrive. SaveAllSettingsToEEPROM clears this flag for its batch and restores it before
        /// its single save.
        /// </summary>
        private bool _autosave = true;
        #region Constructors

        public ControllerInjectionXFe_8(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        #endregion
        #region Public methods

        /// <summary>
        /// Reverses the port numbering: 0→3, 1→2, 2→1, 3→0, and -1 (all ports) is kept. Other
        /// inputs are not checked; for example, 4 yields -1 and would then address all ports.
        /// </summary>
        public override int MapPort(int Port)
        {
            if (Port == -1) return -1;
            return 3 - Port;
        }
       
       #endregion
        #region private properties

        #endregion
        #region public properties
        /// <summary>
        /// Reports the value that Pressure2 reads from register 0x4C.
        /// </summary>
        public override double Pressure
        {
            get
            {
                return Pressure2;
            }
        }
        /// <summary>
        /// Throws when the link is down. Any failure of the float fetch itself yields 0 instead of
        /// an exception, so callers cannot tell a failed read from a zero pressure.
        /// </summary>
        public double Pressure2
        {
            get
            {
                double Res = 0;
                if (ControllerMonitoring.XFECommunication.Connected == false)
                    throw new XFEInstrumentControllerException("Lost communication (Get Pressure2)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);

                try
                {
                    Res = ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(0x4C);
                }
                catch (Exception)
                {
                    return Res;
                }
                return Res;
            }
        }

        /// <summary>
        /// Sends 0x97 to INJECT_9, reads a four-byte reply and combines bytes 3 and 2 into one
        /// value with BitHelper.MakeWord. A failed transfer returns 0. ResetZeroPressureSensor
        /// sends the same 0x97 command but reads no reply.
        /// </summary>
        public int ZeroSensorCount
        {
            get
            {
                if (ControllerMonitoring.XFECommunication.Connected == false)
                    throw new XFEInstrumentControllerException("Lost communication (GetBoardStatus)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);

                byte[] Data = new byte[] { 0x97, 0x00, 0x00, 0x00 };
                byte[] szReturn = new byte[4];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.INJECT_9, Data, szReturn, true);
                }
                catch
                {
                    return 0;
                }

                return BitHelper.MakeWord(szReturn[3], szReturn[2]);
            }

            
        }
        /// <summary>
        /// Reads bit 0 of byte 1 of the board status, which CheckInjecting polls until it clears.
        /// The three-byte array is replaced by the array GetBoardStatus returns.
        /// </summary>
        public bool InjectingStatus
        {
            get
            {
                if (ControllerMonitoring.XFECommunication.Connected == false)
                    throw new XFEInstrumentControllerException("Lost communication (GetBoardStatus)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);

                byte[] szReturn = new byte[3];

                szReturn = ControllerMonitoring.GetBoardStatus();
                return ControllerMonitoring.BitStatus(0, szReturn[1]);
            }
        }
        /// <summary>
        /// Reads bit 1 of the same status byte. Inject checks it after each port's wait finishes.
        /// </summary>
        public bool InjectionError
        {
            get
            {
                if (ControllerMonitoring.XFECommunication.Connected == false)
                    throw new XFEInstrumentControllerException("Lost communication (GetBoardStatus)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);

                byte[] szReturn = new byte[3];
                szReturn = ControllerMonitoring.GetBoardStatus();
                return ControllerMonitoring.BitStatus(1, szReturn[1]);
            }
        }
        /// <summary>
        /// Turns the compressor off, opens all valves (port -1), waits 2 s, reads ZeroSensorCount,
        /// then closes all valves. If the count read throws because the link is down, the closing
        /// call is never reached and the valves stay open.
        /// </summary>
        public int InjectionZeroTest()
        {
            CompressorStatus = false;
            SetValveStatus(-1, true);
            Thread.Sleep(2000);
            int Res = ZeroSensorCount;
            SetValveStatus(-1, false);
            return Res;
        }

        /// <summary>
        /// Switches the compressor off and closes all valves once, then handles Ports in list
        /// order. Each mapped port is started, waited on and checked for an error before the next
        /// one starts. The elapsed minutes since ExperimentStartTime go to doControllerNewInjection
        /// with the unmapped port: a start at 10:00 and completion at 10:02:30 passes 2.5. A
        /// timeout or error throws and skips the remaining ports. Returns false in every case,
        /// including an empty list.
        /// </summary>
        public override bool Inject(List<int> Ports, DateTime ExperimentStartTime)
        {
            TraceHelper.WriteInfo("Inject; Is called");
            CompressorStatus = false;
            SetValveStatus(-1, false);
            foreach (int PortT in Ports)
            {
                var Port = MapPort(PortT);
                TraceHelper.WriteInfo("Inject; Port is " + PortT.ToString() + " MappedPort is " + Port.ToString());
                StartInjectionProcess(Port);
                WaitForCompletionOfInjection();
                if (InjectionError)
                    throw new XFEApplicationException("Injection Pressure was not reached.", XFEApplicationExceptionType.KeyFieldExceeded);
                TimeSpan Delta = DateTime.Now - ExperimentStartTime;
                doControllerNewInjection(Delta.TotalMinutes, PortT);
            }
            return false;
        }

        public void ResetZeroPressureSensor()
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetBoardStatus)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);

            byte[] szCommand = new byte[] { 0x97, 0x00, 0x00, 0x00 };

            try
            {
                ControllerMonitoring.XFECommunication.Send(BoardAddress.INJECT_9, szCommand);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (ZeroPressureSensor)", XFEApplicationExceptionType.KeyNotFound);
            }
        }
        #endregion
        #region private methods
        /// <summary>
        /// Writes InjectionPressure as a float to inbound register 0x24, waits 1 s and reads
        /// outbound 0x24 back only for logging. Command 0x92 then carries the port in byte 1 and a
        /// duration count in bytes 2 and 3, high byte first.
        /// </summary>
        private void StartInjectionProcess(int Port)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetBoardStatus)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);

            // Inbound
            TraceHelper.WriteDebug("StartInjectionProcess; Sending Injection Pressure oxd1 " + InjectionPressure.ToString());
            ControllerMonitoring.XFECommunication.StoreInboundIEEE754Float(0x24, (float)InjectionPressure);
            Thread.Sleep(1000);
            float c1 = ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(0x24);
            TraceHelper.WriteDebug("StartInjectionProcess; Reading Injection Pressure " + c1.ToString());

            byte[] Data = new byte[] { 0x92, 0x00, 0x00, 0x00 };
            // Port -1 sends 0xFF. Ports outside -1..3 leave byte 1 at 0x00, the same as port 0.
            switch (Port)
            {
                case -1: Data[1] = 0xFF; break;
                case 0: Data[1] = 0x00; break;
                case 1: Data[1] = 0x01; break;
                case 2: Data[1] = 0x02; break;
                case 3: Data[1] = 0x03; break;
            }
            TraceHelper.WriteDebug("StartInjectionProcess; Injection Duration " + InjectionDuration.ToString());
            // Divides by 22 with integer division and raises the result to at least 1.
            // InjectionDuration 1000 gives 45 (bytes 0x00, 0x2D), and 10 gives 0, which becomes 1.
            // The cast to short wraps for counts above 32767.
            int Duration = InjectionDuration / 22;
            if (Duration < 1)
                Duration = 1;
            TraceHelper.WriteDebug("StartInjectionProcess; Injection Duration Count " + Duration.ToString());
            Data[2] = BitHelper.HiByte((short)Duration);
            Data[3] = BitHelper.LoByte((short)Duration);
            
            TraceHelper.WriteInfo("StartInjectionProcess; Starting Injection Process");
            try
            {
                ControllerMonitoring.XFECommunication.Send(BoardAddress.INJECT_9, Data);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (Set StartInjectionProcess)", XFEApplicationExceptionType.KeyNotFound);
            }
        }

        /// <summary>
        /// Runs CheckInjecting on a thread-pool thread through the delegate's BeginInvoke, then
        /// waits up to InjectionTimeout milliseconds. On timeout it throws the same
        /// pressure-not-reached exception that Inject raises for InjectionError, while the worker
        /// keeps polling until the status bit clears. EndInvoke rethrows anything the worker threw,
        /// such as a lost-connection exception from InjectingStatus.
        /// </summary>
        private bool WaitForCompletionOfInjection()
        {
            TraceHelper.WriteDebug("WaitForCompletionOfInjection; Starting Waiting for completion");
            WaitForPressure Worker = new WaitForPressure(CheckInjecting);

            IAsyncResult Job = Worker.BeginInvoke(null, null);
            if (!Job.IsCompleted)
            {
                Job.AsyncWaitHandle.WaitOne(InjectionTimeout, false);
                if (!Job.IsCompleted)
                    throw new XFEApplicationException("Injection Pressure was not reached.", XFEApplicationExceptionType.KeyFieldExceeded);
            }
            return Worker.EndInvoke(Job);
        }

        /// <summary>
        /// Polls InjectingStatus about every 50 ms until it reads false. The log line costs one
        /// extra status read. Always returns false.
        /// </summary>
        private bool CheckInjecting()
        {
            TraceHelper.WriteInfo("CheckInjecting; status " + InjectingStatus.ToString());
            while (InjectingStatus == true)
            {
                _waitHandle.Reset();
                _waitHandle.WaitOne(50);
            }
            return false;
        }
        #endregion
        #region Special Property
        /// <summary>
        /// Reading "injectionzerotest" runs the whole zero test, including its valve changes and 2
        /// s sleep. Unknown names return a boxed int 0.
        /// </summary>
        public override object GetSpecialProperty(string PropertyName)
        {
            switch (PropertyName.ToLower())
            {
                case "injectionzerotest": return InjectionZeroTest();
                case "pressure2": return Pressure2;
                default: return 0;
            }
        }

        public override void SetSpecialProperty(string PropertyName, object Value)
        {
        }
        #endregion
        #region EEPROM 
        /// <summary>
        /// Reports empty when the virtual EEPROM is unavailable or its stored InjectionDuration is
        /// 0. Any exception, such as a failed cast of ControllerMonitoring to
        /// ControllerMonitoringXFe_8, is swallowed and gives false.
        /// </summary>
        public override bool IsEEPROMEmpty()
        {
            try {
                if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false) return true;

                if (((ControllerMonitoringXFe_8)ControllerMonitoring).VEEPROMData.InjectionData.InjectionDuration == 0)
                    return true;
               }
            catch (Exception )
            {
           }
            return false;
        }
        /// <summary>
        /// Loads the three settings in order. The first failure stops the rest and is published
        /// rather than thrown. Unboxing needs the exact type, so a fallback 0 (a boxed int) from
        /// ReadSettingFromEEPROM for InjectionPressure raises InvalidCastException, which lands in
        /// this catch.
        /// </summary>
        public override void ReadAllSettingsFromEEPROM()
        {
            if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false) return;
         
            try
            {
                InjectionDuration = (int)ReadSettingFromEEPROM("InjectionDuration");
                InjectionTimeout = (int)ReadSettingFromEEPROM("InjectionTimeout");
                InjectionPressure = (double)ReadSettingFromEEPROM("InjectionPressure");
            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_8 (ReadAllSettingsFromEEPROM) Exception {0} ", ex.Message);
            }
        }

        /// <summary>
        /// Writes the three settings with autosave off, then restores it and saves the virtual
        /// EEPROM to the XDrive once. SaveSettingToEEPROM catches its own errors, so one failed
        /// setting does not stop the others or the final save. When no virtual EEPROM is available
        /// it returns before touching _autosave.
        /// </summary>
        public override void SaveAllSettingsToEEPROM()
        {
            try
            {
                if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false) return;
                // stop saving setting on XDrive untill list of new values are saved
                _autosave = false;
                SaveSettingToEEPROM("InjectionDuration", InjectionDuration);
                SaveSettingToEEPROM("InjectionTimeout", InjectionTimeout);
                SaveSettingToEEPROM("InjectionPressure", InjectionPressure);
                // save the EEPROM at the end
                _autosave = true;
                ((ControllerMonitoringXFe_8)ControllerMonitoring).SaveVirtualEEPROMToXDrive();
            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_8 (SaveAllSettingsToEEPROM) Exception {0} ", ex.Message);
            }
        }

        /// <summary>
        /// Returns the stored value boxed as int for duration and timeout and as double for
        /// pressure. An unknown name, an unavailable EEPROM or any exception returns a boxed int 0;
        /// an exception is published first.
        /// </summary>
        public override object ReadSettingFromEEPROM(string Name)
        {
            try
            {
                if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false) return 0;
                switch (Name)
                {
                    case "InjectionDuration":
                        return ((ControllerMonitoringXFe_8)ControllerMonitoring).VEEPROMData.InjectionData.InjectionDuration;
                    case "InjectionTimeout":
                        return ((ControllerMonitoringXFe_8)ControllerMonitoring).VEEPROMData.InjectionData.InjectionTimeout;
                    case "InjectionPressure":
                        return ((ControllerMonitoringXFe_8)ControllerMonitoring).VEEPROMData.InjectionData.InjectionPressure;
                    default: return 0;
                }
            }

            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_8 (ReadSettingFromEEPROM) Exception {0} ", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Value must be a boxed int for duration and timeout and a boxed double for pressure. Any
        /// other type raises InvalidCastException, which is published rather than thrown. With
        /// _autosave on, the EEPROM is written to the XDrive after every call, even for an unknown
        /// name.
        /// </summary>
        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            try
            {
                if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false) return;
                switch (Name)
                {
                    case "InjectionDuration":
                        ((ControllerMonitoringXFe_8)ControllerMonitoring).VEEPROMData.InjectionData.InjectionDuration = (int)Value;
                        break;
                    case "InjectionTimeout":
                        ((ControllerMonitoringXFe_8)ControllerMonitoring).VEEPROMData.InjectionData.InjectionTimeout = (int)Value;
                        break;
                    case "InjectionPressure":
                        ((ControllerMonitoringXFe_8)ControllerMonitoring).VEEPROMData.InjectionData.InjectionPressure = (double)Value;
                        break;
                }
                if (_autosave)
                    ((ControllerMonitoringXFe_8)ControllerMonitoring).SaveVirtualEEPROMToXDrive();
            }

            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_8 (SaveSettingToEEPROM) Exception {0} ", ex.Message);
            }
        }
        #endregion
    }
}
