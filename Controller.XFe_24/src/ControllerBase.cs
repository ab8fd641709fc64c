/*
 * Provides the XFe_24 controller classes, most of which only pass their services to shared base
 * classes, while the EO, monitoring and motor classes add their own board logic. The EO class maps
 * the O2 and pH analytes onto one external calibration board. It starts an ADC conversion, calls
 * WaitWhileBoardBusy, unpacks twelve readings and keeps each analyte's channels. The monitoring
 * class sends four-byte commands to the monitoring board for three LED channels, the gripper and
 * the stripper, and reads cover, overload and supply bits after refreshing board status. The motor
 * class uses that monitoring object before and after each move, both to block moves and to switch
 * the stripper on for a downward Z move and off again.
 */
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using System;
using System.Collections.Generic;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Controller.XFe_24
{
    public class ControllerBarcodeXFe_24 : ControllerBarcodeBase
    {
        public ControllerBarcodeXFe_24(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstrMon, IConfigurationService configurationService, IEventAggregator eventAggregator)
            : base(InstrMon, configurationService, eventAggregator)
        {
        }
    }

    /// <summary>
    /// Builds the simulated barcode controller from two fixed strings and the shared services only;
    /// unlike the other barcode classes it takes no monitoring object.
    /// </summary>
    public class ControllerBarcodeXFe_24Sim : ControllerBarcodeSimulationBase
    {
        public ControllerBarcodeXFe_24Sim(IConfigurationService configurationService, IEventAggregator eventAggregator)
            : base("R4345678901V", "Q4022206514B**+461-6+263-3200&A**+250-5-100-1100&", configurationService, eventAggregator)
        {
        }
    }

    /// <summary>
    /// Forwards the monitoring object, services, plate service and model string to
    /// ControllerBarcodeBaseWin10 unchanged, with both trailing flags fixed to false.
    /// </summary>
    public class ControllerBarcodeXFeWin10_24 : ControllerBarcodeBaseWin10
    {
        public ControllerBarcodeXFeWin10_24(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstrMon, IConfigurationService configurationService, IEventAggregator eventAggregator, IXfePlateService plateService, string Model)
            : base(InstrMon, configurationService, eventAggregator, plateService, Model, false, false) 
        { }
    }

    public class ControllerEOXFe_24 : ControllerEOBase
    {
        /// <summary>
        /// Passes four fixed integers to ControllerEOBase ahead of the monitoring object and
        /// configuration service; MinimumFirmware is assigned after the base constructor has run,
        /// so 0.52 replaces whatever the base left there.
        /// </summary>
        public ControllerEOXFe_24(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(1, 4, 6, 4, InstrMon, configurationService)
        {
            MinimumFirmware = 0.52;
        }

        /// <summary>
        /// Turns a well position into board coordinates: X mirrors the column as 7 minus Column,
        /// and Y spreads rows three apart, with pH on the first slot and O2 two slots further on.
        /// For Row 2, Column 1, pH gives (6, 6) and O2 gives (6, 8). Names are compared ordinally
        /// ignoring case, so "PH" and "o2" match.
        /// </summary>
        public override MIRONO.Infrastructure.Interfaces.IXfePoint2D MapAnalyteOnBoard(string AnalyteName, int Row, int Column)
        {
            // Board is One larger in X
            int ModifiedColumnOnBoard = 7 - Column;
            if (String.Equals(AnalyteName, "pH", StringComparison.OrdinalIgnoreCase))
            {
                int row = Row * 3;
                return new XfePoint2D(ModifiedColumnOnBoard, row);
            }

            if (String.Equals(AnalyteName, "O2", StringComparison.OrdinalIgnoreCase))
            {
                int row = Row * 3 + 2;
                return new XfePoint2D(ModifiedColumnOnBoard, row);
            }

            // Any other analyte, including a null or empty name, yields (-1, -1) rather than an
            // exception, so callers must test for it.
            return new XfePoint2D(-1, -1);
        }

        /// <summary>
        /// Both supported analytes live on ExtCalBoard1. The name is upper-cased first, so any
        /// casing of "o2" or "ph" matches, but a null name throws NullReferenceException from
        /// ToUpper before either test.
        /// </summary>
        public override BoardAddress MapBoard(string AnalyteName)
        {
            if (String.Equals( AnalyteName.ToUpper(), "O2" ) )
                return BoardAddress.ExtCalBoard1;

            if (String.Equals(AnalyteName.ToUpper(), "PH"))
                return BoardAddress.ExtCalBoard1;
            
            // Every other name maps to NOT_EXTERNAL_CAL_ANALYTE; the read methods below pass
            // whatever this returns straight into the board commands.
            return BoardAddress.NOT_EXTERNAL_CAL_ANALYTE;
        }

        /// <summary>
        /// Gives the index into the twelve-entry ADC array for an analyte's nth channel, matching
        /// the row spacing of MapAnalyteOnBoard: pH takes 3n and O2 takes 3n + 2, so channel 3
        /// reads index 9 for pH and 11 for O2, and indices of the form 3n + 1 are never returned.
        /// Here the comparison is exact and case-sensitive, and any name other than exactly "pH" or
        /// "O2" yields -1.
        /// </summary>
        public override int MapChannelOnBoard(string AnalyteName, int channel)
        {
            if (AnalyteName == "pH")
                return channel * 3;
            if (AnalyteName == "O2")
                return 2 + channel * 3;
            return -1;
        }

        // return channel number of a board based on row and column number
        public override int MapChannelOnBoard(string AnalyteName, int Row, int Column)
        {
            // Column is ignored: the row alone is treated as the channel number, so every column
            // of a row maps to the same ADC index.
            return MapChannelOnBoard(AnalyteName, Row);
        }

        // returns Analyte names available
        public override System.Collections.Generic.List<string> GetAvailableAnalytes()
        {
            // A new list is built on each call, so callers may change the returned list without
            // affecting later calls.
            List<string> AnalyteList = new List<string> { "O2", "pH" };
            return AnalyteList;
        }

        /// <summary>
        /// Starts an ADC conversion on the given board; this method does not wait for it, which is
        /// why ReadLowGains and ReadHighGains call WaitWhileBoardBusy before GetADC.
        /// </summary>
        public void DoArgusADC(BoardAddress Board, ADCType Type)
        {
            // A lost connection is reported before anything is sent, as a controller exception of
            // type LostCommunication, which callers can tell apart from the send failure further
            // down.
            if (!ControllerMonitoring.XFECommunication.Connected)
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (DoArgusADC)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

            byte[] buffer = new byte[] { 0x23, 0x00, 0x00, 0x00 };
            // Only the last byte differs between gain settings: 0x10 selects Low, and every other
            // ADCType value, not just High, sends 0x00.
            if (Type == ADCType.Low)
                buffer[3] = 0x10;
            else
                buffer[3] = 0x00;
            // Any failure from Send, whatever its type, is replaced by an XFEApplicationException
            // of type UnknownException, and the original exception is not attached to it.
            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, buffer);
            }
            catch (Exception)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (DoArgusADC)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.UnknownException);
            }
        }

        /// <summary>
        /// Fetches the twelve results of the last conversion in one 24-byte reply. Data must hold
        /// at least twelve elements; only indices 0 to 11 are written, and any failure inside the
        /// try, including an undersized Data array, surfaces as the generic
        /// XFEApplicationException.
        /// </summary>
        public void GetADC(BoardAddress Board, long[] Data)
        {
            if (!ControllerMonitoring.XFECommunication.Connected)
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (GetADC)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

            byte[] buffer = new byte[] { 0x24, 0, 0, 0 };
            byte[] rec_buffer = new byte[24];
            try
            {
                ControllerMonitoring.XFECommunication.SendAndGetLong(Board, buffer, rec_buffer);

                // Reading i is assembled by BitHelper.MakeLong from reply bytes 2i + 1 and 2i, so
                // reading 5 uses bytes 11 and 10; each index is written once, so the loop
                // direction does not change the result.
                for (int i = 11; i >= 0; i--)
                    Data[i] = ElvaVio.Util.BitHelper.MakeLong(rec_buffer[i * 2 + 1], rec_buffer[i * 2]);
            }
            catch (Exception)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (GetADC)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.UnknownException);
            }
        }

        /// <summary>
        /// Read ADC for low gains on associated Argus boards
        /// </summary>
        /// <param name="AnalyteName"></param>
        /// <returns></returns>
        public override List<long> ReadLowGains(string AnalyteName)
        {
            // Runs the full read cycle for one analyte: start a low-gain conversion, wait until
            // the board is no longer busy, fetch all twelve values, then keep only this analyte's
            // channels. GetADC is called only after WaitWhileBoardBusy returns for the same board.
            long[] ADCData = new long[12];
            BoardAddress MyBoard = MapBoard(AnalyteName);

            // Read ADC
            DoArgusADC(MyBoard, ADCType.Low);
            WaitWhileBoardBusy(MyBoard);
            GetADC(MyBoard, ADCData);

            // Configure return data
            List<long> ReturnValues = new List<long>();
            // One value per analyte channel, in channel order: with four channels pH returns
            // indices 0, 3, 6, 9 and O2 returns 2, 5, 8, 11. A NumChannelsPerAnalyte above four
            // would reach index 12 or more and throw IndexOutOfRangeException.
            int numChannelsOnBoard = NumChannelsPerAnalyte;
            for (int i = 0; i < numChannelsOnBoard; i++)
            {
                int channelOnBoard = MapChannelOnBoard(AnalyteName, i);
                ReturnValues.Add(ADCData[channelOnBoard]);
            }

            return ReturnValues;
        }

        /// <summary>
        /// Read ADC for high gains on associated Argus boards
        /// </summary>
        /// <param name="AnalyteName"></param>
        /// <returns></returns>
        public override List<long> ReadHighGains(string AnalyteName)
        {
            // Identical to ReadLowGains except that the conversion is started with ADCType.High,
            // which puts 0x00 in the command's last byte.
            long[] ADCData = new long[12];
            BoardAddress MyBoard = MapBoard(AnalyteName);

            // Read ADC
            DoArgusADC(MyBoard, ADCType.High);
            WaitWhileBoardBusy(MyBoard);
            GetADC(MyBoard, ADCData);

            // Configure return data
            List<long> ReturnValues = new List<long>();
            int numChannelsOnBoard = NumChannelsPerAnalyte;
            for (int i = 0; i < numChannelsOnBoard; i++)
            {
                int channelOnBoard = MapChannelOnBoard(AnalyteName, i);
                ReturnValues.Add(ADCData[channelOnBoard]);
            }

            return ReturnValues;
        }

        // Return current gain setting
        public override List<int> ReadReferenceGains(string AnalyteName)
        {
            // Reads no ADC data: it asks GetReferenceGain for each analyte channel, using the same
            // board and index mapping as the gain reads, so the list has NumChannelsPerAnalyte
            // entries in channel order.
            BoardAddress MyBoard = MapBoard(AnalyteName);
            List<int> ReturnValues = new List<int>();
            int numChannelsOnBoard = NumChannelsPerAnalyte;
            for (int i = 0; i < numChannelsOnBoard; i++)
            {
                int channelOnBoard = MapChannelOnBoard(AnalyteName, i);
                int val = GetReferenceGain(MyBoard, channelOnBoard);
                ReturnValues.Add(val);
            }
            return ReturnValues;
        }
    }

    public class ControllerInjectionXFe_24 : ControllerInjectionBase
    {
        public ControllerInjectionXFe_24(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }
    }

    public class ControllerLCDXFe_24 : ControllerLCDBase
    {
        public ControllerLCDXFe_24(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstrMon)
            : base(InstrMon)            
        {
        }
    }

    public class ControllerLoaderXFe_24 : ControllerLoaderBase
    {
        public ControllerLoaderXFe_24(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstrMon, IEventAggregator eventAggregator)
            : base(InstrMon, eventAggregator)
        {
        }
    }

    /// <summary>
    /// Drives the monitoring board directly: LED, gripper and stripper commands all go to
    /// BoardAddress.MonitoringBoard as four-byte buffers. The LED setters compare against cached
    /// state and skip sends for unchanged values, while gripper and stripper setters always send.
    /// </summary>
    public class ControllerMonitoringXFe_24 : ControllerMonitoringBase
    {
        /// <summary>
        /// Cached power level per LED channel; kept even while the LED is off, and sent by the
        /// on/off setters when an LED is switched on.
        /// </summary>
        byte _BlueLEDPower;
        byte _AmberLEDPower;
        byte _RedLEDPower;

        /// <summary>
        /// Cached on/off state per LED channel. These change only after a successful send, so when
        /// Send throws the cache keeps its old value.
        /// </summary>
        bool _BlueLED;
        bool _AmberLED;
        bool _RedLED;

        /// <summary>
        /// Manual-reset handle created unsignaled. Nothing in this class signals it, so each Reset
        /// followed by WaitOne(500) acts as a fixed 500 ms pause after a gripper or stripper
        /// command.
        /// </summary>
        System.Threading.EventWaitHandle _waitHandle;

        /// <summary>
        /// Needs a live connection: ForceAllledOff throws if the link is down, which aborts
        /// construction. When every send succeeds the stripper pulse below takes about 2.5 seconds,
        /// from four 500 ms waits plus the 500 ms sleep.
        /// </summary>
        public ControllerMonitoringXFe_24(MIRONO.Infrastructure.Instrument.Controller.IControllerCommunication InstrComm, IEventAggregator eventAggregator, byte blue = 0x70, byte amber = 0x70, byte red = 0x70)
            : base(InstrComm, eventAggregator)
        {
            // Clearing the cached flags here is what lets BlueLED = true below actually send,
            // since its setter returns early when the cached value already matches. It runs before
            // the power fields are assigned, which does not matter because it always sends power
            // zero.
            ForceAllledOff();
            _BlueLEDPower = blue;
            _AmberLEDPower = amber;
            _RedLEDPower = red;
            // Switches channel 0 on at the blue power just stored, 0x70 by default; amber and red
            // stay off.
            BlueLED = true;
            // Must exist before StripperStatus is set, because that setter and the GripperStatus
            // setter it calls both Reset and wait on this handle.
            _waitHandle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
            // Pulses the stripper: switching it on first forces the gripper off, then comes a 500
            // ms sleep, then the stripper is switched off again.
            StripperStatus = true;
            System.Threading.Thread.Sleep(500);
            StripperStatus = false;
            MinimumFirmware = 0.72;
        }
        /// <summary>
        /// Setting clamps to 0 to 255, so 300 stores 255 and -5 stores 0. The level is sent only
        /// when it differs from the cache and BlueLED is on; while the LED is off it is just stored
        /// and sent by the next BlueLED = true. It uses the same command and channel bytes as
        /// BlueLED, so a change while on takes effect immediately.
        /// </summary>
        public virtual int BlueLEDPower
        {
            get
            {
                return _BlueLEDPower;
            }

            set
            {
                if (value > 255)
                    value = 255;

                if (value < 0)
                    value = 0;

                byte[] buffer = new byte[] { 0x8A, 0x00, 0x00, 0x00 };
                buffer[3] = (byte)value;
                try
                {
                    if ((_BlueLEDPower != value) && BlueLED)
                        XFECommunication.Send(BoardAddress.MonitoringBoard, buffer);
                }
                catch (Exception)
                {
                    return; // return without setting variable... out of sync
                }
                _BlueLEDPower = (byte)value;
            }
        }
        /// <summary>
        /// Same clamping, caching and send-only-while-on rules as BlueLEDPower, on channel byte
        /// 0x01 and gated by AmberLED.
        /// </summary>
        public virtual int AmberLEDPower
        {
            get
            {
                return _AmberLEDPower;
            }

            set
            {
                if (value > 255)
                    value = 255;

                if (value < 0)
                    value = 0;

                byte[] buffer = new byte[] { 0x8A, 0x01, 0x00, 0x00 };
                buffer[3] = (byte)value;
                try
                {
                    if ((_AmberLEDPower != value) && AmberLED)
                        XFECommunication.Send(BoardAddress.MonitoringBoard, buffer);
                }
                catch (Exception)
                {
                    return; // return without setting variable... out of sync
                }
                _AmberLEDPower = (byte)value;
            }
        }
        /// <summary>
        /// Same rules as BlueLEDPower, on channel byte 0x02 and gated by RedLED.
        /// </summary>
        public virtual int RedLEDPower
        {
            get
            {
                return _RedLEDPower;
            }

            set
            {
                if (value > 255)
                    value = 255;

                if (value < 0)
                    value = 0;

                byte[] buffer = new byte[] { 0x8A, 0x02, 0x00, 0x00 };
                buffer[3] = (byte)value;
                try
                {
                    if ((_RedLEDPower != value) && RedLED)
                        XFECommunication.Send(BoardAddress.MonitoringBoard, buffer);
                }
                catch (Exception)
                {
                    return; // return without setting variable... out of sync
                }
                _RedLEDPower = (byte)value;
            }
        }

        /// <summary>
        /// Channel 0
        /// </summary>
        public bool BlueLED
        {
            get
            {
                return _BlueLED;
            }

            // Switching on sends the cached power and switching off sends power 0 on the same
            // channel, so there is no separate off command. A repeated value returns before
            // anything is sent, but the connection check comes first, so even a no-op assignment
            // throws when the link is down.
            set
            {
                if (!XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (BlueLED)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                byte powersetting = 0x00;
                if (value)
                    powersetting = _BlueLEDPower;
                if (_BlueLED == value)
                    return;

                byte[] buffer = new byte[] { 0x8A, 0x00, 0x00, 0x00 };
                buffer[3] = powersetting;
                try
                {
                    XFECommunication.Send(BoardAddress.MonitoringBoard, buffer);
                }
                catch (Exception)
                {
                    return; // return without setting variable... out of sync
                }
                _BlueLED = value;
            }
        }

        /// <summary>
        /// Channel 1
        /// </summary>
        public bool AmberLED
        {
            get
            {
                return _AmberLED;
            }

            // Same behaviour as BlueLED on channel byte 0x01; the unchanged-value test comes
            // before the power lookup here, with the same result.
            set
            {
                if (!XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (AmberLED)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                byte powersetting = 0x00;
                if (_AmberLED == value)
                    return;
                if (value)
                    powersetting = _AmberLEDPower;

                byte[] buffer = new byte[] { 0x8A, 0x01, 0x00, 0x00 };
                buffer[3] = powersetting;
                try
                {
                    XFECommunication.Send(BoardAddress.MonitoringBoard, buffer);
                }
                catch (Exception)
                {
                    return; // return without setting variable... out of sync
                }
                _AmberLED = value;
            }
        }

        /// <summary>
        /// Channel 2
        /// </summary>
        public bool RedLED
        {
            get
            {
                return _RedLED;
            }

            // Same behaviour as BlueLED on channel byte 0x02.
            set
            {
                if (!XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (RedLED)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                byte powersetting = 0x00;
                if (_RedLED == value)
                    return;
                if (value)
                    powersetting = _RedLEDPower;

                byte[] buffer = new byte[] { 0x8A, 0x02, 0x00, 0x00 };
                buffer[3] = powersetting;
                try
                {
                    XFECommunication.Send(BoardAddress.MonitoringBoard, buffer);
                }
                catch (Exception)
                {
                    return; // return without setting variable... out of sync
                }
                _RedLED = value;
            }
        }

        /// <summary>
        /// keep consitant state. Invoke @ startup
        /// </summary>
        public void ForceAllledOff()
        {
            // The cache is cleared before the connection check and before any send, so after a
            // throw or a failed send all three flags read false whatever the LEDs are doing.
            _RedLED = false;
            _BlueLED = false;
            _AmberLED = false;

            if( !XFECommunication.Connected )
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (ForceAllledOff)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

            // One buffer is reused for all three channels: only byte 1, the channel, changes, and
            // byte 3 stays 0 for power off. Blue, amber and red are sent in that order.
            byte[] buffer = new byte[] { 0x8A, 0x00, 0x00, 0x00 };

            try
            {
                XFECommunication.Send(BoardAddress.MonitoringBoard, buffer); // Blue off

            }
            catch (Exception)
            {
                // A failed send ends the sequence silently and leaves later channels untouched; a
                // failure on red is swallowed as well, so this method reports only a lost
                // connection, never a send error.
                return;
            }

            buffer[1] = 0x01; // Amber
            try
            {
                XFECommunication.Send(BoardAddress.MonitoringBoard, buffer); // Amber off
            }
            catch (Exception)
            {
                return;
            }

            buffer[1] = 0x02; // Red
            try
            {
                XFECommunication.Send(BoardAddress.MonitoringBoard, buffer); // Red off
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Each cover read calls GetBoardStatus, then tests bits of the SLOT_INPUTS_1 byte through
        /// LastBoardStatus. CoverStatus is the OR of both switches, so it is true when either
        /// switch bit is set, equal to CoverStatus1 | CoverStatus2 taken from a single refresh.
        /// </summary>
        public override bool CoverStatus        // returns true if cover is open
        {
            get
            {
                if (!XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get CoverStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                GetBoardStatus();
                bool retVal = BitStatus(BoardControlBase.COVER_OPEN_SW_1, LastBoardStatus(BoardControlBase.SLOT_INPUTS_1)) | 
                              BitStatus(BoardControlBase.COVER_OPEN_SW_2, LastBoardStatus(BoardControlBase.SLOT_INPUTS_1));
                return retVal;
            }
        }

        public override bool CoverStatus1        // returns true if cover is open
        {
            get
            {
                if (!XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get CoverStatus1)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                GetBoardStatus();
                return BitStatus(BoardControlBase.COVER_OPEN_SW_1, LastBoardStatus(BoardControlBase.SLOT_INPUTS_1));
            }
        }

        public override bool CoverStatus2        // returns true if cover is open
        {
            get
            {
                if (!XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get CoverStatus1)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                GetBoardStatus();
                return BitStatus(BoardControlBase.COVER_OPEN_SW_2, LastBoardStatus(BoardControlBase.SLOT_INPUTS_1));
            }
        }

        public override bool GripperStatus
        {
            get
            {
                if (!XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get GripperStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                // GRIPPER_MOTION is read from the SLOT_INPUTS_2 byte, while the stripper and cover
                // bits come from SLOT_INPUTS_1.
                GetBoardStatus();
                // GRIPPER_MOTION in SLOT_INPUTS_2
                return BitStatus(BoardControlBase.GRIPPER_MOTION, LastBoardStatus(BoardControlBase.SLOT_INPUTS_2));
            }
            // Every assignment first sends the idle command through GripperStatusToIdle and then
            // the on or off code, even when the gripper is already in that state, so each set
            // costs at least two 500 ms pauses.
            set
            {
                if (!XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set GripperStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                if (GripperStatusToIdle())
                    return;
                byte b;
                // 0xAA in the last byte switches on and 0x55 switches off; the stripper uses the
                // same two codes under its own command byte.
                if (value)
                {
                    b = 0xAA;
                    // Switching the stripper off does not touch the gripper in return, because
                    // StripperStatus only sets GripperStatus when switched on; this keeps the two
                    // setters from calling each other endlessly.
                    StripperStatus = false;     // if gripper is on, stripper must be off
                }
                else
                    b = 0x55;
                byte[] buffer = new byte[] { 0x95, 0x00, 0x00, 0x00 };
                buffer[3] = b;
                try
                {
                    XFECommunication.Send(BoardAddress.MonitoringBoard, buffer);
                    _waitHandle.Reset();
                    _waitHandle.WaitOne(500);
                }
                catch (Exception)
                {
                    return; // aborts all processing
                }
            }
        }
        /// <summary>
        /// Sends the gripper command with a zero last byte and pauses 500 ms. It returns true only
        /// when Send throws, which the GripperStatus setter treats as a reason to stop before
        /// sending the on/off code; a lost connection throws instead of returning.
        /// </summary>
        private bool GripperStatusToIdle()
        {
            if (!XFECommunication.Connected)
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set GripperStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

            byte[] buffer = new byte[] { 0x95, 0x00, 0x00, 0x00 };
            try
            {
                XFECommunication.Send(BoardAddress.MonitoringBoard, buffer);
                _waitHandle.Reset();
                _waitHandle.WaitOne(500);
            }
            catch (Exception)
            {
                return true;    // aborts all processing
            }
            return false;
        }


        // This is the Stripper On/Off device on the Cartridge Loader
        public override bool StripperStatus
        {
            get
            {
                if (!XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get StripperStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                GetBoardStatus();
                return BitStatus(BoardControlBase.STRIPPER_MOTION, LastBoardStatus(BoardControlBase.SLOT_INPUTS_1));
            }
            // Switching on first forces the gripper off through GripperStatus, which sends and
            // waits twice, and only then sends 0xAA; switching off just sends 0x55. A send failure
            // is swallowed, so callers cannot tell whether the stripper changed.
            set
            {
                if (!XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set StripperStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                byte b;
                if (value)
                {
                    b = 0xAA;
                    GripperStatus = false;      // if stripper on, gripper must be off
                }
                else
                    b = 0x55;
                byte[] buffer = new byte[] { 0x98, 0x00, 0x00, 0x00 };
                buffer[3] = b;
                try
                {
                    XFECommunication.Send(BoardAddress.MonitoringBoard, buffer);
                    _waitHandle.Reset();
                    _waitHandle.WaitOne(500);  // give stripper time to turn on before gripper cycling
                }
                catch (Exception)
                {
                    return; // aborts all processing
                }
            }
        }

        /// <summary>
        /// returns true if Stripper Motor is Overloaded
        /// </summary>
        public bool StripperOverload
        {
            get
            {
                if (!XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get StripperOverload)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                GetBoardStatus();
                // True when STRIPPER_OVERLOAD is set in the SLOT_OVERLOAD byte after a fresh
                // GetBoardStatus.
                return BitStatus(BoardControlBase.STRIPPER_OVERLOAD, LastBoardStatus(BoardControlBase.SLOT_OVERLOAD));
            }
        }

        public override bool GripperOverload
        {
            get
            {
                if (!XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get GripperOverload)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                GetBoardStatus();
                // The gripper overload bit is read from the SLOT_UNDERVOLTAGE byte, the same byte
                // CheckOverloadVoltageStatus uses for its entry 2.
                return BitStatus(BoardControlBase.GRIPPER_MOTION_OVERLOAD, LastBoardStatus(BoardControlBase.SLOT_UNDERVOLTAGE));
            }
        }

        public bool GripperSensors
        {
            get
            {
                bool bRetval = false;
                // Unlike the other status reads, the gripper sensor properties use StatusSensors
                // and make no connection check of their own. GripperSensors is true if either
                // sensor bit is set; reading StatusSensors once keeps both bits from the same
                // sample.
                byte StatusVal = StatusSensors;

                bRetval = BitStatus(BoardControlBase.GRIPPER_SENSOR_1, StatusVal);
                bRetval |= BitStatus(BoardControlBase.GRIPPER_SENSOR_2, StatusVal);

                return bRetval;
            }
        }

        public bool GripperSensor1
        {
            get
            {
                byte StatusVal = StatusSensors;

                return BitStatus(BoardControlBase.GRIPPER_SENSOR_1, StatusVal);
            }
        }

        public bool GripperSensor2
        {
            get
            {
                byte StatusVal = StatusSensors;

                return BitStatus(BoardControlBase.GRIPPER_SENSOR_2, StatusVal);
            }
        }

        public override object GetSpecialProperty(string PropertyName)
        {
            // Properties are looked up by lower-cased name, so "BlueLED" and "blueled" match, and
            // a null name throws NullReferenceException. Results come back boxed: bool for state
            // properties, int for the three power levels.
            switch (PropertyName.ToLower())
            {
                case "grippersensor1":
                    return GripperSensor1;
                case "grippersensor2":
                    return GripperSensor2;
                case "stripperoverload":
                    return StripperOverload;
                case "gripperstatus":
                    return GripperStatus;
                case "sripperstatus":
                    return StripperStatus;
                case "gripperoverload":
                    return GripperOverload;
                case "grippersensors":
                    return GripperSensors;
                case "blueled":
                    return BlueLED;
                case "amberled":
                    return AmberLED;
                case "redled":
                    return RedLED;
                case "blueledpower":
                    return BlueLEDPower;
                case "amberledpower":
                    return AmberLEDPower;
                case "redledpower":
                    return RedLEDPower;
                default:
                    // Unknown names return a boxed int 0 rather than false, so casting that result
                    // to bool throws InvalidCastException.
                    return 0;
            }
        }

        public override void SetSpecialProperty(string PropertyName, object Value)
        {
            // Value is unboxed with a direct cast, so it must hold exactly a bool for the state
            // names and exactly an int for the power names; a boxed byte or long throws
            // InvalidCastException. Unknown names are ignored without error.
            switch (PropertyName.ToLower())
            {
                case "gripperstatus":
                    GripperStatus = (bool)Value;
                    break;
                case "sripperstatus":
                    StripperStatus = (bool)Value;
                    break;
                case "blueled":
                    BlueLED = (bool)Value;
                    break;
                case "amberled":
                    AmberLED = (bool)Value;
                    break;
                case "redled":
                    RedLED = (bool)Value;
                    break;
                case "blueledpower":
                    BlueLEDPower = (int)Value;
                    break;
                case "amberledpower":
                    AmberLEDPower = (int)Value;
                    break;
                case "redledpower":
                    RedLEDPower = (int)Value;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Refreshes status once, then copies six bits of the SLOT_UNDERVOLTAGE byte into entries 0
        /// to 5, the same indices GetUnderVoltageDescription accepts. Each entry is the raw bit
        /// value.
        /// </summary>
        public override bool[] CheckUnderVoltageStatus()
        {
            bool[] underVoltageBits = new bool[6];
            GetBoardStatus();

            underVoltageBits[0] = BitStatus(BoardControlBase.V24_DRIVE_T_FUSED_ENV, LastBoardStatus(BoardControlBase.SLOT_UNDERVOLTAGE));
            underVoltageBits[1] = BitStatus(BoardControlBase.V24_DRIVE_T_FUSED_TRAY, LastBoardStatus(BoardControlBase.SLOT_UNDERVOLTAGE));
            underVoltageBits[2] = BitStatus(BoardControlBase.V12_BACKPLANE, LastBoardStatus(BoardControlBase.SLOT_UNDERVOLTAGE));
            underVoltageBits[3] = BitStatus(BoardControlBase.V12_LED_RAW, LastBoardStatus(BoardControlBase.SLOT_UNDERVOLTAGE));
            underVoltageBits[4] = BitStatus(BoardControlBase.V24_DRIVE_NT_FUSED_TRAY, LastBoardStatus(BoardControlBase.SLOT_UNDERVOLTAGE));
            underVoltageBits[5] = BitStatus(BoardControlBase.V24_DRIVE, LastBoardStatus(BoardControlBase.SLOT_UNDERVOLTAGE));

            return underVoltageBits;
        }

        public override bool[] CheckOverloadVoltageStatus()
        {
            bool[] overVoltageBits = new bool[3];
            GetBoardStatus();

            // Entry 0 tests bit number 4 of the SLOT_OVERLOAD byte directly, while entries 1 and 2
            // come from the SLOT_UNDERVOLTAGE byte; the indices match GetOverloadDescription's
            // cases 0 to 2.
            overVoltageBits[0] = BitStatus(4, LastBoardStatus(BoardControlBase.SLOT_OVERLOAD));
            overVoltageBits[1] = BitStatus(BoardControlBase.ENVIRO_OVERLOAD, LastBoardStatus(BoardControlBase.SLOT_UNDERVOLTAGE));
            overVoltageBits[2] = BitStatus(BoardControlBase.GRIPPER_MOTION_OVERLOAD, LastBoardStatus(BoardControlBase.SLOT_UNDERVOLTAGE));

            return overVoltageBits;
        }

        /// <summary>
        /// Labels for the six entries of CheckUnderVoltageStatus; any other channel, negatives
        /// included, returns an empty string.
        /// </summary>
        public override string GetUnderVoltageDescription(int channel)
        {
            switch (channel)
            {
                case 0:
                    return "V24 Enviro heater";
                case 1:
                    return "V24 T-fused E-heater";
                case 2:
                    return "V12 backplane";
                case 3:
                    return "V LED";
                case 4:
                    return "V24 T-fused T-heater";
                case 5:
                    return "V24 drive";
                default:
                    return "";
            }
        }

        public override string GetOverloadDescription(int channel)
        {
            switch (channel)
            {
                case 0:
                    return "Stripper";
                case 1:
                    return "Tray Heater";
                case 2:
                    return "Gripper";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Labels for channels 0 to 15 of GetVoltage; channel 13 and any out-of-range channel
        /// return an empty string.
        /// </summary>
        public override string GetVoltageDescription(int channel)
        {
            switch (channel)
            {
                case 0:
                    return "Pressure Sensor";
                case 1:
                    return "Fused 24V Tray heater";
                case 2:
                    return "5V ADC Reference";
                case 3:
                    return "5V Digital supply";
                case 4:
                    return "5V Analog supply";
                case 5:
                    return "Fused 24V Environmental heater";
                case 6:
                    return "Fused 12V LED";
                case 7:
                    return "Fused 24V Tray heater";
                case 8:
                    return "Un-fused 12V Raw";
                case 9:
                    return "Fused 12V Raw";
                case 10:
                    return "Fused 12V to 5V Regulator";
                case 11:
                    return "Fused 24V Environmental heater";
                case 12:
                    return "Fused 24V Drive";
                case 13:
                    return "";
                case 14:
                    return "3.3V Digital supply";
                case 15:
                    return "0.238 Reference";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Reads the raw count for the channel and scales it by its group's factor: 29.21, 6.1,
        /// 14.68 or 4.888, with channels 0 and 13 returned unscaled. A count of 800 on channel 1
        /// gives 800 × 29.21 = 23368, inside that channel's limits of 22637.75 to 25266.65.
        /// </summary>
        public override double GetVoltage(int Channel)
        {
            double val = 0;

            if (!XFECommunication.Connected)
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (GetVoltage)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

            short count = GetVoltageCount(Channel);

            // A channel outside 0 to 15 still calls GetVoltageCount above and then falls through
            // every case, returning 0.
            switch (Channel)
            {
                case 0:
                case 13:
                    {
                        val = (double)count;
                        break;
                    }
                case 1:
                case 5:
                case 7:
                case 11:
                case 12:
                    {
                        // count is a short but the factor is a double, so the product is computed
                        // in double and cannot overflow.
                        val = (double)(count * 29.21);
                        break;
                    }
                case 2:
                case 3:
                case 4:
                    {
                        val = (double)(count * 6.1);
                        break;
                    }
                case 6:
                case 8:
                case 9:
                case 10:
                    {
                        val = (double)(count * 14.68);
                        break;
                    }
                case 14:
                case 15:
                    {
                        val = (double)(count * 4.888);
                        break;
                    }
            }
            return val;
        }

        /// <summary>
        /// Lower limits use the same channel groups as GetVoltage and equal the scale factor times
        /// a count: 29.21 × 775 = 22637.75, 6.1 × 775 = 4727.5 and 14.68 × 775 = 11377, while
        /// channel 14 is 4.888 × 640 and channel 15 is 4.888 × 44. Channels 0, 13 and unknown
        /// channels get 0.
        /// </summary>
        public override double GetVoltageMinimum(int Channel)
        {
            double val = 0;
            switch (Channel)
            {
                case 1:
                case 5:
                case 7:
                case 11:
                case 12:
                    {
                        val = 22637.75;
                        break;
                    }
                case 2:
                case 3:
                case 4:
                    {
                        val = 4727.5;
                        break;
                    }
                case 6:
                case 8:
                case 9:
                case 10:
                    {
                        val = 11377;
                        break;
                    }
                case 14:
                    {
                        val = 3128.32;
                        break;
                    }
                case 15:
                    {
                        val = 215.072;
                        break;
                    }
            }
            return val;
        }

        public override double GetVoltageMaximum(int Channel)
        {
            // The 1e10 default leaves channels 0, 13 and unknown channels with no practical upper
            // limit. The others match the minimums at 865 counts for the first three groups, 710
            // for channel 14 and 54 for channel 15, so channels 2 to 4 accept 775 to 865 counts.
            double val = 1e10;
            switch (Channel)
            {
                case 1:
                case 5:
                case 7:
                case 11:
                case 12:
                    {
                        val = 25266.65;
                        break;
                    }
                case 2:
                case 3:
                case 4:
                    {
                        val = 5276.5;
                        break;
                    }
                case 6:
                case 8:
                case 9:
                case 10:
                    {
                        val = 12698.2;
                        break;
                    }
                case 14:
                    {
                        val = 3470.48;
                        break;
                    }
                case 15:
                    {
                        val = 263.952;
                        break;
                    }
            }
            return val;
        }

    }

    /// <summary>
    /// Wraps the base motor moves with XFe_24 rules: PreMoveAction can block a move and may switch
    /// the stripper on for a downward Z move, and PostMoveAction switches it back off. It reaches
    /// the gripper and stripper by casting ControllerMonitoring to ControllerMonitoringXFe_24; with
    /// any other monitoring type the cast yields null and the first access throws
    /// NullReferenceException.
    /// </summary>
    public class ControllerMotorXFe_24 : ControllerMotorBase
    {
        /// <summary>
        /// Set when PreMoveAction switched the stripper on during this move, so PostMoveAction
        /// knows to switch it off; not set when the stripper was already on.
        /// </summary>
        bool _engageStripper;
        System.Threading.EventWaitHandle _waitHandle;
        /// <summary>
        /// Blocks every move while true. Nothing in this class sets it; it changes only through
        /// CartridgeIsJammed.
        /// </summary>
        bool _cartridgeIsJammed = false;

        public ControllerMotorXFe_24(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
            _engageStripper = false;
            _waitHandle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
        }

        /// <summary>
        /// The stall and operation currents live in the instrument configuration; getters and
        /// setters cap them at 0xFF (255) but leave negatives unchanged, so -1 is stored as -1.
        /// Setting either one saves the configuration immediately.
        /// </summary>
        public override int ZStallDACCount
        {
            get
            {
                int count = 0;
                count = this.InstrumentConfigurationData.CurrentSettings.zStallCurrent;
                if (count > 0xFF)
                {
                    count = 0xFF;
                }
                return count;
            }
            set
            {
                int count = value;
                if (count > 0xFF)
                {
                    count = 0xFF;
                }
                this.InstrumentConfigurationData.CurrentSettings.zStallCurrent = count;
                SaveInstrumentConfigurationData();
            }
        }

        public override int ZOperationDACCount
        {
            get
            {
                int count = 0;
                count = InstrumentConfigurationData.CurrentSettings.zOperationCurrent;
                if (count > 0xFF)
                {
                    count = 0xFF;
                }
                return count;
            }
            set
            {
                int count = value;
                if (count > 0xFF)
                {
                    count = 0xFF;
                }
                InstrumentConfigurationData.CurrentSettings.zOperationCurrent = count;
                SaveInstrumentConfigurationData();
            }
        }

        /// <summary>
        /// Adds nothing to the base behaviour; the value goes to the base setter without clamping.
        /// </summary>
        public override int ZCurrentDACCount
        {
            get
            {
                return base.ZCurrentDACCount;
            }
            set
            {
                int count = value;
                base.ZCurrentDACCount = count;
            }
        }

        /// <summary>
        /// Returns MTRTYP_XFE_CONFIGURATION once the connection check passes, and assignments are
        /// ignored. When disconnected it first publishes an error through the communication object
        /// and then throws.
        /// </summary>
        public override MotorType MotorType
        {
            get
            {
                if (this.ControllerMonitoring.XFECommunication.Connected == false)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetXCurrentDACCount; Lost communication");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (GetXCurrentDACCount)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }
                double firmwarerevision = this.ControllerMonitoring.XFECommunication.FirmwareRevision;
                return MotorType.MTRTYP_XFE_CONFIGURATION;
            }
            set
            { }
        }

        /// <summary>
        /// Send Appropriate commands to Gripper/Stripper Boards when gripping or ungripping
        /// </summary>
        /// <param name="Axis"></param>
        /// <param name="Position"></param>
        /// <param name="PositionToGo"></param>
        /// <returns></returns>
        public override bool PreMoveAction(MotorAxis Axis, MotorPosition Position, long PositionToGo)
        {
            // Returning true blocks the move. The checks run in order: jammed cartridge, the base
            // rules, an open door for Z moves only, then an open cover for any axis; the first one
            // that applies returns before any stripper command is sent.
            if (CartridgeIsJammed)
                return true;        // do not allow any movement at all if cartridge is jammed in transport carriage

            if (base.PreMoveAction( Axis, Position, PositionToGo ) == true)
                return true;

            if (this.ControllerMonitoring.DoorStatus && Axis == MotorAxis.Z)
                return true;

            // CoverStatus refreshes board status over the link, so every move that gets this far
            // costs at least one status query and throws if the connection is lost.
            if ((this.ControllerMonitoring as ControllerMonitoringXFe_24).CoverStatus == true)
                return true;                

            // Cleared before the axis switch, so PostMoveAction only switches off a stripper this
            // call switched on.
            this._engageStripper = false;
            switch (Axis)
            {
                case MotorAxis.A:
                    // Any A-axis move first switches the stripper off if it reads as running,
                    // which also costs a 500 ms pause.
                    if ((this.ControllerMonitoring as ControllerMonitoringXFe_24).StripperStatus == true)
                        (this.ControllerMonitoring as ControllerMonitoringXFe_24).StripperStatus = false;
                    break;
                case MotorAxis.Z:
                    //Should always unload first if moving toward tray.  to avoid power output voltage drops	
                    //stripper should be turned on to output power if motor is not already on tray for unloading. Stripper should be off for loading plate.
                    //turn stripper on if we are going to tray
                    long currentPosition = this.ZMotorPositionValue;
                    // A move counts as heading toward Z 0 when the target is ZTRAY, when a named
                    // position's value from MotorPositionToValue is below the current position,
                    // or, for MotorPosition.NONE, when PositionToGo is below it. For example, at
                    // 5000 with NONE and PositionToGo 1200 the move heads down.
                    bool bGoingToZ0 = false;

                    if (Position == MotorPosition.ZTRAY)
                    {
                        bGoingToZ0 = true;
                    }
                    else if (Position != MotorPosition.NONE)
                    {
                        if (currentPosition > MotorPositionToValue(Axis, Position))
                        {
                            bGoingToZ0 = true;
                        }
                    }
                    else if (currentPosition > PositionToGo)
                    {
                        bGoingToZ0 = true;
                    }
                    // The stripper is switched on only when the gripper is off, neither gripper
                    // sensor is set, the stripper is not already on, Z is not at 0 and the move
                    // heads toward Z 0. Each read queries the board in turn, and && stops at the
                    // first false.
                    if ((this.ControllerMonitoring as ControllerMonitoringXFe_24).GripperStatus == false && 
                        (this.ControllerMonitoring as ControllerMonitoringXFe_24).GripperSensors == false && 
                        (this.ControllerMonitoring as ControllerMonitoringXFe_24).StripperStatus == false && 
                        currentPosition != 0 && 
                        bGoingToZ0 == true)
                    {
                        (this.ControllerMonitoring as ControllerMonitoringXFe_24).StripperStatus = true;
                        this._engageStripper = true;
                    }
                    break;
                default:
                    {
                        break;
                    }
            }
            // false lets the move go ahead.
            return false;
        }

        /// <summary>
        /// Send Appropriate commands to Gripper/Stripper Boards after gripping or ungripping
        /// </summary>
        /// <param name="Axis"></param>
        /// <param name="Position"></param>
        /// <returns></returns>
        public override bool PostMoveAction(MotorAxis Axis, MotorPosition Position)
        {
            // The base rule runs first and can end processing with true before the stripper is
            // touched.
            if (base.PostMoveAction( Axis, Position ) == true)
                return true;

            if (this._engageStripper == true)
            {
                // The stripper is switched off here only when DoWaitWhileMoving is true; otherwise
                // the flag and the stripper are left as they are.
                if (this.DoWaitWhileMoving == true)
                {
                    this._engageStripper = false;
                    (this.ControllerMonitoring as ControllerMonitoringXFe_24).StripperStatus = false;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the base defaults first, then, only while RefreshMotorCurrents is set, forces
        /// zOperationCurrent and zNewOperationCurrent to 250 and clears the flag so a later call
        /// skips this block. Returns true if the base or this method changed anything; nothing is
        /// saved here.
        /// </summary>
        public override bool InitDefaultsForInstrument(int ZStallCurrent, int ZOperationCurrent)
        {
            bool bSomethingChanged = false;

            if (base.InitDefaultsForInstrument( ZStallCurrent, ZOperationCurrent) == true)
                bSomethingChanged = true;

            if (this.InstrumentConfigurationData.CurrentSettings.RefreshMotorCurrents == true)
            {
                // update "Operation" current if needed
                if (this.InstrumentConfigurationData.CurrentSettings.zOperationCurrent != 250)
                {
                    this.InstrumentConfigurationData.CurrentSettings.zOperationCurrent = 250;
                    bSomethingChanged = true;
                }
                // update "New Operation" current if needed
                if (this.InstrumentConfigurationData.CurrentSettings.zNewOperationCurrent != 250)
                {
                    this.InstrumentConfigurationData.CurrentSettings.zNewOperationCurrent = 250;
                    bSomethingChanged = true;
                }
                // default "Refresh" to false
                if (this.InstrumentConfigurationData.CurrentSettings.RefreshMotorCurrents == true)
                {
                    this.InstrumentConfigurationData.CurrentSettings.RefreshMotorCurrents = false;
                    bSomethingChanged = true;
                }
            }

            return bSomethingChanged;
        }

        /// <summary>
        /// Plain flag with no side effects of its own: setting it does not stop a move already
        /// under way; it only makes later PreMoveAction calls block moves.
        /// </summary>
        public bool CartridgeIsJammed
        {
            get
            {
                return _cartridgeIsJammed;
            }
            set
            {
                _cartridgeIsJammed = value;
            }
        }
    }
}
