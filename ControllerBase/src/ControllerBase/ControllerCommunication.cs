/*
 * Drives a serial link to an instrument controller made of addressed boards, and works out which
 * instrument model is attached. Every command is a four-byte payload that MakeMessage wraps into a
 * ten-byte frame holding a start byte, the board address, a CRC built from nibble tables and an
 * end byte. SendMessage writes the frame, and one of the Receive methods polls the port until a
 * reply of the expected size is buffered, then copies out its payload. SendAndGet, Send and
 * SendLong add retries, and MultiSend and MultiSendAndGet chain several frames into one exchange;
 * the float, revision, part-number and detection methods are built on top of these. Each transport
 * step holds CommunicationsMutex through MarkEntryExit and updates shared state along the way: the
 * CRC registers, the last-command bytes, the busy flags and the optional command-record
 * StreamWriter. In simulation mode the public queries return fixed values, and the transport
 * methods return before they touch the port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ElvaVio.Util;
using System.IO.Ports;
using Xfe.Instrument.Controller.Exceptions;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using System.Globalization;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Client.Domain;
using Xfe.Instrument.Controller.Enums;
using System.IO;
using System.Threading;

namespace ControllerBase
{
    /// <summary>
    /// One instance owns one SerialPort. FindInstrument or ConnectSimulation must run first,
    /// because it sets the descriptor and well count that the model-dependent queries and simulated
    /// replies depend on.
    /// </summary>
    public class ControllerCommunication : IControllerCommunication
    {
        /// <summary>
        /// Holds the managed thread id of the caller that set the busy flag in SendMessage, or 0
        /// once a receive or ResetBusy clears it. The field is static, so every instance shares it.
        /// </summary>
        public static int BusyThread = 0;

        private SerialPort _serialPort;
        /// <summary>
        /// _crc16hi and _crc16lo together form the 16-bit CRC register. Initcrc16 sets both to
        /// 0xFF, Updatecrc16 advances them, and the frame builders read them after the last byte.
        /// Because the register is shared, two frames must never be built at the same time.
        /// </summary>
        private byte _crc16hi;
        private byte _crc16lo;
        /// <summary>
        /// Start and end marker bytes written at the first and last position of every outgoing
        /// frame; the constructor sets them once.
        /// </summary>
        private byte _SOM;
        private byte _EOM;
        /// <summary>
        /// Sixteen-entry tables indexed by a 4-bit value. Updatecrc16_4 XORs the entry at the same
        /// index from each table into the high and low CRC bytes.
        /// </summary>
        private byte[] _CRC16_LookupHigh;
        private byte[] _CRC16_LookupLow;
        /// <summary>
        /// Set only by ConnectSimulation and never cleared in this class, so an instance that has
        /// entered simulation stays simulated.
        /// </summary>
        private bool _SimulationMode;
        /// <summary>
        /// Manual-reset event that nothing in this class ever signals. Each Reset followed by
        /// WaitOne(ms) therefore works as a timed pause of that many milliseconds.
        /// </summary>
        private EventWaitHandle _waitHandle;

        /// <summary>
        /// Typed view of the configuration service's instrument data; the as-cast gives null when
        /// the stored data is of another type.
        /// </summary>
        private XfeConfigurationData InstrumentConfigurationData
        {
            get { return _configurationService.InstrumentConfigurationData as XfeConfigurationData; }
        }

        /// <summary>
        /// Supplies the DisableCommandRecorder setting and stores RecordCommands when recording is
        /// switched.
        /// </summary>
        private readonly IConfigurationService _configurationService;

        /// <summary>
        /// Command bytes that SendAndGet, Send and SendLong do not resend after a failed reply. The
        /// check compares frame byte 3, which is the first payload byte. 128, 250, 0, 209, 210 and
        /// 211 are the decimal forms of the 0x80, 0xFA, 0x00, 0xD1, 0xD2 and 0xD3 first bytes used
        /// elsewhere in this class, so the revision queries are tried only once.
        /// </summary>
        private static byte[] DoNotRetry = new byte[] { 35, 210, 211, 209, 128, 0, 250 };
        /// <summary>
        /// Number of attempts in the retrying senders; only the last attempt lets ReceiveMessage
        /// publish its error.
        /// </summary>
        private static int MAX_RETRIES = 3;
        /// <summary>
        /// Pause in milliseconds after each write and between polls of the receive buffer.
        /// ReceiveMessage polls up to 100 times, about one second, and the long, medium and
        /// variable receivers up to 50 times, about half a second.
        /// </summary>
        private static int COM_WAIT_MS = 10;

        /// <summary>
        /// Set by SendMessage when its SetBusy argument is true, and cleared together with
        /// BusyThread by the receivers or ResetBusy.
        /// </summary>
        private bool _busy = false;
        /// <summary>
        /// Bytes 3 and 4 of the last frame written, which are the first two payload bytes, kept so
        /// that failure messages can name the command.
        /// </summary>
        private byte _LastCommand = 0;
        private byte _LastCommand2 = 0;

        // Properly record audit logs to the _AuditLogManager.
        public bool _useAuditLog;

        /// <summary>
        /// Model found by FindInstrument or chosen by ConnectSimulation. It starts as the
        /// no-hardware descriptor and selects the simulated revision and part-number replies.
        /// </summary>
        private InstrumentDescriptor _InstrumentDescriptor;
        /// <summary>
        /// Cache for FirmwareRevision, where 0 means not yet read. FindInstrument clears it before
        /// probing each port and baud rate.
        /// </summary>
        private double _CurrentBoardRevision;
        private int _NumberOfWells;
        /// <summary>
        /// Inverse of Enabled; when it is true, CheckConnection reports no connection without
        /// touching the port.
        /// </summary>
        private bool _disabled;
        /// <summary>
        /// Set only by FindInstrument, when a board answers the boot-block query but not the
        /// firmware revision query.
        /// </summary>
        private bool _needReloadFirmware;
        /// <summary>
        /// Time of the last successful FindInstrument or ConnectSimulation; TimeSinceConnection
        /// measures from here.
        /// </summary>
        private DateTime _connectionTime;
        private bool _recordToFile;
        /// <summary>
        /// Command recorder. While it is non-null, every send and receive path writes a text trace
        /// of frames and outcomes to it.
        /// </summary>
        private StreamWriter _FileWriter;

        /// <summary>
        /// Scope guard for the communications lock. The constructor takes
        /// CommunicationsMutex.Instance and Dispose releases it, so a using block holds the lock
        /// for exactly its body. The guards nest: SendAndGet holds one while SendMessage and
        /// ReceiveMessage each take another on the same thread.
        /// </summary>
        public class MarkEntryExit : IDisposable
        {
            private string _Message;
            public MarkEntryExit(string Message)
            {
                _Message = Message;
                CommunicationsMutex.Instance.Lock(true);
            }

            private bool _disposed;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Releases the lock only once, because the _disposed flag makes a second Dispose do
            /// nothing. A call with disposing false only marks the guard as disposed.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_disposed)
                {
                    if (disposing)
                    {
                        CommunicationsMutex.Instance.Unlock();
                    }
                    _disposed = true;
                }
            }
        }

        /// <summary>
        /// Sets the port up for 115200 baud, 8 data bits, no parity, one stop bit, no handshake and
        /// 500 ms read and write timeouts, but does not open it. Connect or FindInstrument opens it
        /// later, after choosing the name and baud rate.
        /// </summary>
        public ControllerCommunication(IAuditLogFileManager auditLogManager, IConfigurationService configurationService)
        {
            _serialPort = new SerialPort();

            BaudRate = 115200;
            _SimulationMode = false;

            _serialPort.Parity = Parity.None;
            _serialPort.StopBits = StopBits.One;
            _serialPort.DataBits = 8;
            _serialPort.Handshake = Handshake.None;
            _serialPort.ReadTimeout = 500;
            _serialPort.WriteTimeout = 500;

            _SOM = 0xE3;
            _EOM = 0x3E;

            // The two tables are used in pairs: for nibble index n, entry n of the first is XORed
            // into the high CRC byte and entry n of the second into the low byte.
            _CRC16_LookupHigh = new byte[]	{
														0x00, 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70,
														0x81, 0x91, 0xA1, 0xB1, 0xC1, 0xD1, 0xE1, 0xF1 }; 

            _CRC16_LookupLow = new byte[] 	{
														0x00, 0x21, 0x42, 0x63, 0x84, 0xA5, 0xC6, 0xE7,
														0x08, 0x29, 0x4A, 0x6B, 0x8C, 0xAD, 0xCE, 0xEF };

            _busy = false;
            BusyThread = 0;

            // Created unsignalled and never set in this class, so every WaitOne on it runs to its
            // timeout.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            _LastCommand = 0;
            _LastCommand2 = 0;
            AuditLogManager = auditLogManager;
            _useAuditLog = true;
            _CurrentBoardRevision = 0;
            _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorNoHardware;
            _disabled = false;
            _needReloadFirmware = false;
            _recordToFile = false;
            _FileWriter = null;

            _CurrentBoardRevision = 0;
            _configurationService = configurationService;
        }

        /// <summary>
        /// Finalizer that closes the port and the recorder if the caller never disconnected.
        /// Disconnect already closes the writer and sets it to null, so the check that follows
        /// normally finds nothing left to close.
        /// </summary>
        ~ControllerCommunication()
        {
            Disconnect();
            _serialPort.Dispose();

            if (_FileWriter != null)
            {
                _FileWriter.Close();
                _FileWriter.Dispose();
            }
        }

        /// <summary>
        /// Switching recording on opens a new text file, and switching it off closes the file.
        /// Either change is then saved to configuration as RecordCommands.
        /// </summary>
        public bool RecordToFile
        {
            get
            {
                return _recordToFile;
            }
            set
            {
                // When the DisableCommandRecorder setting is on, a request to start recording is
                // refused: the flag is forced to false and nothing is saved.
                if (_configurationService.Get<bool>(ConfigurationSetting.DisableCommandRecorder) && value)
                {
                    _recordToFile = false;
                    return;
                }

                // An unchanged value causes no file work and no configuration write.
                if (value == _recordToFile)
                {
                    return;
                }

                _recordToFile = value;

                if (value)
                {
                    // Any writer still open is finished with an end marker and closed before a new
                    // file is started, so two writers are never open at once.
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("End recording " + DateTime.Now.ToLongDateString());
                        _FileWriter.WriteLine(" ");
                        _FileWriter.Close();
                        _FileWriter.Dispose();
                        _FileWriter = null;
                    }

                    string filename = @"C:\CommandRecords";
                    DateTime now = DateTime.Now;

                    if (!Directory.Exists(filename))
                    {
                        Directory.CreateDirectory(filename);
                    }

                    // The name uses month, day, hour and minute without zero padding. Two starts
                    // within the same minute therefore map to the same file, and the second one
                    // replaces the first.
                    filename += @"\CommandRecord_" + now.Month.ToString() + "_" + now.Day.ToString()
                        + "_" + now.Hour.ToString() + "_" + now.Minute.ToString() + ".txt";

                    // FileMode.CreateNew throws when the file already exists, so an earlier file
                    // with the same name is deleted first.
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }

                    var file = new FileStream(filename, FileMode.CreateNew);

                    _FileWriter = new StreamWriter(file);
                    _FileWriter.WriteLine("Start recording " + DateTime.Now.ToLongDateString());
                    _FileWriter.WriteLine(" ");
                }
                else
                {
                    // Turning recording off when no writer exists returns before the configuration
                    // save.
                    if (_FileWriter == null)
                    {
                        return;
                    }

                    _FileWriter.WriteLine("End recording " + DateTime.Now.ToLongDateString());
                    _FileWriter.WriteLine(" ");
                    _FileWriter.Close();
                    _FileWriter.Dispose();
                    _FileWriter = null;
                }

                // Runs after a real start or stop, so the stored setting matches the flag after
                // each change.
                _configurationService.Set(ConfigurationSetting.RecordCommands, _recordToFile.ToString(CultureInfo.InvariantCulture), "");
                _configurationService.SaveInstrumentConfigurationData();
            }
        }

        /// <summary>
        /// Clearing this only makes CheckConnection report false; it does not close the port or
        /// block sends.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return !_disabled;
            }
            set
            {
                _disabled = !value;
            }
        }

        /// <summary>
        /// Stays 0 until ConnectSimulation or FindInstrument sets it from the chosen model.
        /// </summary>
        public int NumberOfWells
        {
            get
            {
                return _NumberOfWells;
            }
        }

        /// <summary>
        /// Passes straight through to the SerialPort; FindInstrument sets it for each candidate
        /// port before calling Connect.
        /// </summary>
        public string PortName
        {
            get
            {
                return _serialPort.PortName;
            }
            set
            {
                _serialPort.PortName = value;
            }
        }

        /// <summary>
        /// Once FindInstrument sets it, nothing in this class resets it.
        /// </summary>
        public bool NeedReloadFirmware
        {
            get
            {
                return _needReloadFirmware;
            }
        }

        public int BaudRate
        {
            get
            {
                return _serialPort.BaudRate;
            }
            set
            {
                _serialPort.BaudRate = value;
            }
        }

        /// <summary>
        /// Reads the main board's firmware revision and caches it in _CurrentBoardRevision. A
        /// failed exchange returns 0 before the cache is written, so the next call asks the board
        /// again.
        /// </summary>
        public double FirmwareRevision
        {
            get
            {
                if (_CurrentBoardRevision != 0)
                {
                    return _CurrentBoardRevision;
                }

                double revision = 0.0;

                // Outside simulation, a closed port throws instead of returning 0.
                if ((!Connected) && (!SimulationMode))
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get FirmwareRevision)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                // Simulated boards report 0.50 for the Xf24, Xfe24p and XfSt descriptors and 0.71
                // for every other model.
                if (SimulationMode)
                {
                    if ((InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXf24) ||
                        (InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfe24p) ||
                        (InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfSt))
                    {
                        return 0.50;
                    }
                    return 0.71;
                }

                // Command 0x80 goes to the DCM board with ThrowException false, so SendAndGet
                // returns true instead of throwing when the exchange fails. Because 0x80 is in
                // DoNotRetry, it is sent only once.
                byte[] Message = new byte[] { 0x80, 0x00, 0x00, 0x00 };
                byte[] Response = new byte[4];
                try
                {
                    // A failed exchange or any exception gives 0, which CheckConnection and
                    // FindInstrument treat as no answer.
                    if (SendAndGet(BoardAddress.Board_DCM, Message, Response, false))
                    {
                        return revision;
                    }
                }
                catch
                {
                    return revision;
                }

                // Reply byte 2 is the whole part and byte 3 the fractional digits, scaled by how
                // many decimal digits byte 3 has: 1 and 5 give 1.5, 1 and 25 give 1.25, and 1 and
                // 125 give 1.125. A byte is at most 255, so the last branch covers 100 to 255.
                double left = Response[2];
                double right = (float)Response[3];

                if (right < 10)
                {
                    revision = left + (right / 10.0);
                }
                else if ((right >= 10) && (right < 100))
                {
                    revision = left + (right / 100.0);
                }
                else if ((right >= 100) && (right < 1000))
                {
                    revision = left + (right / 1000);
                }

                // Only a decoded answer reaches the cache.
                _CurrentBoardRevision = revision;
                return revision;
            }
        }

        /// <summary>
        /// Same query and decoding as FirmwareRevision, but it always asks the board, which lets
        /// CheckConnection use it as a live probe. It still writes the shared cache. Simulation
        /// reports 0.39 instead of 0.50 for the Xf24, Xfe24p and XfSt descriptors.
        /// </summary>
        public double TestFirmwareRevision
        {
            get
            {
                double revision = 0.0;

                if ((!Connected) && (!SimulationMode))
                {
                    throw new XFEInstrumentControllerException("Lost communication (Get TestFirmwareRevision)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                if (SimulationMode)
                {
                    if ((InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXf24) ||
                        (InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfe24p) ||
                        (InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfSt))
                    {
                        return 0.39;
                    }
                    return 0.71;
                }

                byte[] Message = new byte[] { 0x80, 0x00, 0x00, 0x00 };
                byte[] Response = new byte[4];
                try
                {
                    if (SendAndGet(BoardAddress.Board_DCM, Message, Response, false))
                    {
                        return revision;
                    }
                }
                catch
                {
                    return revision;
                }

                double left = Response[2];
                double right = (float)Response[3];

                if (right < 10)
                {
                    revision = left + (right / 10.0);
                }
                else if ((right >= 10) && (right < 100))
                {
                    revision = left + (right / 100.0);
                }
                else if ((right >= 100) && (right < 1000))
                {
                    revision = left + (right / 1000);
                }

                _CurrentBoardRevision = revision;
                return revision;
            }
        }

        /// <summary>
        /// Sends a fixed four-byte command to the DCM board through the retrying Send. No reply is
        /// returned and every exception from Send is swallowed, so the caller gets no signal of
        /// success or failure.
        /// </summary>
        public void ReloadEEPROM()
        {
            if ((!Connected) && (!SimulationMode))
            {
                throw new XFEInstrumentControllerException("Lost communication (ReloadEEPROM)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            if (SimulationMode)
            {
                return;
            }

            byte[] Message = new byte[] { 0xF0, 0xA5, 0x5A, 0xC3 };
            byte[] Response = new byte[4];
            try
            {
                Send(BoardAddress.Board_DCM, Message);
            }
            catch
            {
            }
        }

        public InstrumentDescriptor InstrumentDescriptor
        {
            get
            {
                return _InstrumentDescriptor;
            }
            set
            {
                _InstrumentDescriptor = value;
            }
        }

        /// <summary>
        /// Simulation always counts as connected. Otherwise this only reports whether the port is
        /// open, not whether a board answers.
        /// </summary>
        public bool Connected
        {
            get
            {
                if (_SimulationMode)
                {

                    return true;
                }
                else
                {
                    return _serialPort.IsOpen;
                }
            }
        }

        public bool SimulationMode
        {
            get
            {
                return _SimulationMode;
            }
        }


        public IAuditLogFileManager AuditLogManager { get; set; }

        public bool UseAuditLog
        {
            get
            {
                return _useAuditLog;
            }
            set
            {
                _useAuditLog = value;
            }
        }

        /// <summary>
        /// Builds a timestamped entry whose process item comes from the entry type, and passes it
        /// to AuditLogManager only while UseAuditLog is true. With logging on, AuditLogManager must
        /// be set.
        /// </summary>
        public void AddEntryToAuditLog(AuditLogEntryType Type, string Details)
        {
            if (UseAuditLog)
            {
                var entry = new MIRONO.Infrastructure.Diagnostics.AuditLogEntry
                {
                    TimeStamp = DateTime.Now,
                    LogType = Type,
                    ProcessItem = MIRONO.Infrastructure.Diagnostics.AuditLogEntry.AuditLogItem(Type),
                    Details = Details
                };

                AuditLogManager.AddAuditLogEntry(entry);
            }
        }

        /// <summary>
        /// Records the text as a minor error in the audit log (when enabled) and as an error in the
        /// trace.
        /// </summary>
        public void PublishError(string Message)
        {
            AddEntryToAuditLog(AuditLogEntryType.MinorError, Message);
            TraceHelper.WriteError("PublishError; " + Message);
        }

        /// <summary>
        /// Formats the text twice, once for each destination. The format string and args must
        /// match, or string.Format throws before anything is logged.
        /// </summary>
        public void PublishError(string format, params object[] args)
        {
            AddEntryToAuditLog(AuditLogEntryType.MinorError, string.Format(format, args));
            TraceHelper.WriteError("PublishError; " + string.Format(format, args));
        }

        #region Utility

        /// <summary>
        /// Starts a CRC run with the register at 0xFFFF; every frame builder calls it before
        /// feeding bytes.
        /// </summary>
        private void Initcrc16()
        {
            _crc16hi = 0xFF;
            _crc16lo = 0xFF;
        }

        /// <summary>
        /// Feeds one byte as two nibbles, high nibble first, so one byte takes two table steps.
        /// </summary>
        private void Updatecrc16(byte value)
        {
            Updatecrc16_4((byte)(value >> 4));
            Updatecrc16_4((byte)(value & 0x0F));
        }

        /// <summary>
        /// One nibble step. The top nibble of the register XOR the input nibble picks a table
        /// index. The 16-bit register shifts left four bits, with the high byte taking the old low
        /// byte's top nibble, and the two table entries are XORed in. Example: register 0xFFFF and
        /// input nibble 0xF give index 0, so the register becomes 0xFFF0.
        /// </summary>
        private void Updatecrc16_4(byte cvalue)
        {
            byte short_c = (byte)(_crc16hi >> 4);
            short_c = (byte)(short_c ^ (byte)(cvalue & 0x0F));
            _crc16hi = (byte)((_crc16hi << 4) | (_crc16lo >> 4));
            _crc16lo = (byte)(_crc16lo << 4);
            _crc16hi = (byte)(_crc16hi ^ _CRC16_LookupHigh[short_c]);
            _crc16lo = (byte)(_crc16lo ^ _CRC16_LookupLow[short_c]);
        }

        #endregion

        /// <summary>
        /// Asks the given board for its firmware revision with command 0x00 and decodes bytes 2 and
        /// 3 the same way as FirmwareRevision. Unlike that property, any failure throws
        /// XFEApplicationException, which FindInstrument uses to tell whether the board exists. The
        /// result is not cached.
        /// </summary>
        public double GetEOFirmwareRevision(BoardAddress Board)
        {
            double revision = 0.0;

            if ((!Connected) && (!SimulationMode))
            {
                throw new XFEInstrumentControllerException("Lost communication (GetEOFirmwareRevision)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // Simulation gives 0.39 for the Xf24, Xfe24p and XfSt descriptors and 0.71 for all
            // other models.
            if (SimulationMode)
            {
                if ((InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXf24) ||
                    (InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfe24p) ||
                    (InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfSt))
                {
                    return 0.39;
                }
                return 0.71;
            }

            byte[] Message = new byte[] { 0x00, 0x00, 0x00, 0x00 };
            byte[] Response = new byte[4];

            try
            {
                // ThrowException is true, so a failed exchange ends in the catch below. Because
                // 0x00 is in DoNotRetry, only one attempt is made.
                SendAndGet(Board, Message, Response, true);

                double left = Response[2];
                double right = Response[3];

                if (right < 10)
                {
                    revision = left + (right / 10.0);
                }
                else if ((right >= 10) && (right < 100))
                {
                    revision = left + (right / 100.0);
                }
                else if ((right >= 100) && (right < 1000))
                {
                    revision = left + (right / 1000);
                }
            }
            catch (Exception)
            {
                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("Communication Error. Command: GetEOFirmwareRevision ");
                }
                throw new XFEApplicationException("Communication Error (GetEOFirmwareRevision)", XFEApplicationExceptionType.CommunicationError);
            }
            return revision;
        }

        /// <summary>
        /// Reads a part-number string from the AC1, AC2 or ACM board, using the request and reply
        /// form that the Descriptor argument selects. A descriptor without a branch below returns
        /// an empty string without contacting the board. Every communication failure throws
        /// XFEApplicationException, and FindInstrument treats success or failure as evidence of the
        /// model.
        /// </summary>
        public string GetEOFirmwarePartNumber(InstrumentDescriptor Descriptor, BoardAddress Board)
        {
            string response = "";
            if ((!Connected) && (!SimulationMode))
            {
                throw new XFEInstrumentControllerException("Lost communication (GetEOFirmwarePartNumber)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // The board check runs before the simulation shortcut, so a simulated instance also
            // rejects other boards.
            if ((Board != BoardAddress.Board_AC1) && (Board != BoardAddress.Board_AC2) && (Board != BoardAddress.Board_ACM))
            {
                throw new XFEInstrumentControllerException("Invalid parameter (GetEOFirmwarePartNumber)", XFEInstrumentControllerExceptionType.CommunicationError);
            }

            // Simulated part numbers are chosen from the InstrumentDescriptor property, not from
            // the Descriptor argument.
            if (SimulationMode)
            {
                if ((InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXf24) ||
                (InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfe24p) ||
                (InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfSt))
                {
                    return "102869-251";
                }
                else if ((InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfe24) ||
                        (InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfe96p) ||
                        (InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfe96))
                {
                    return "101565-251";
                }
                else if (InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfp96)
                {
                    return "S7850-80103";
                }
                else if (InstrumentDescriptor == InstrumentDescriptor.InstrumentDescriptorXfp24)
                {
                    return "S7851-80103";
                }
                else
                {
                    return "";
                }

            }

            // XfSt: command 0x40 returns a ten-byte payload in the medium frame, which is read as
            // ten one-byte characters.
            if (Descriptor == InstrumentDescriptor.InstrumentDescriptorXfSt)
            {
                byte[] Message = new byte[] { 0x40, 0x00, 0x00, 0x00 };
                byte[] Response = new byte[10];

                try
                {
                    // SendAndGetMedium makes a single attempt and throws when the reply is missing
                    // or has the wrong length.
                    SendAndGetMedium(Board, Message, Response);

                    for (int i = 0; i < 10; i++)
                    {
                        char ch = (char)Response[i];
                        response = response + ch;
                    }
                }
                catch (Exception e2)
                {
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("Communication Error. Command: GetEOFirmwarePartNumber ");
                    }
                    throw new XFEApplicationException("Communication Error (GetEOFirmwarePartNumber)" + e2.Message, XFEApplicationExceptionType.CommunicationError);
                }
                return response;
            }
            // Xfp96: command 0xAF. Reply byte 0 must be 0. Only when byte 1 is also 0 are bytes 2
            // and 3 added as characters after the prefix, so 0x30 and 0x33 append "03". A non-zero
            // byte 1 leaves the result empty without raising an error.
            if (Descriptor == InstrumentDescriptor.InstrumentDescriptorXfp96)
            {
                byte[] Message = new byte[] { 0xAF, 0x00, 0x00, 0x00 };
                byte[] Response = new byte[4];

                try
                {
                    SendAndGet(Board, Message, Response, true);
                    // The exception thrown here is caught by the catch below and thrown again in
                    // the same form, after the command-record line is written.
                    if (Response[0] != 0)
                    {
                        if (_FileWriter != null)
                        {
                            _FileWriter.WriteLine("Communication Error. Command: GetEOFirmwarePartNumber ");
                        }
                        throw new XFEApplicationException("Communication Error (GetEOFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                    }

                    if (Response[1] == 0)
                    {
                        response = "S7850-801";
                        response = response + ((char)Response[2]);
                        response = response + ((char)Response[3]);
                    }
                }
                catch
                {
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("Communication Error. Command: GetEOFirmwarePartNumber ");
                    }
                    throw new XFEApplicationException("Communication Error (GetEOFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                }
            }
            else if (Descriptor == InstrumentDescriptor.InstrumentDescriptorXfp24)
            {
                byte[] Message = new byte[] { 0xAF, 0x00, 0x00, 0x00 };
                byte[] Response = new byte[4];

                try
                {
                    SendAndGet(Board, Message, Response, true);
                    if (Response[0] != 0)
                    {
                        if (_FileWriter != null)
                        {
                            _FileWriter.WriteLine("Communication Error. Command: GetEOFirmwarePartNumber ");
                        }
                        throw new XFEApplicationException("Communication Error (GetEOFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                    }

                    if (Response[1] == 0)
                    {
                        response = "S7851-801";
                        response = response + ((char)Response[2]);
                        response = response + ((char)Response[3]);
                    }
                }
                catch
                {
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("Communication Error. Command: GetEOFirmwarePartNumber ");
                    }
                    throw new XFEApplicationException("Communication Error (GetEOFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                }
            }
            // Reached for Xfp96, for Xfp24, and for any descriptor without a branch; the last case
            // returns an empty string.
            return response;
        }

        /// <summary>
        /// Reads the part number of the main (DCM) board; only Board_DCM is accepted. Simulation
        /// picks a fixed string from the Descriptor argument. Failures throw
        /// XFEApplicationException, and FindInstrument relies on that to recognise Xfp models.
        /// </summary>
        public string GetFirmwarePartNumber(InstrumentDescriptor Descriptor, BoardAddress Board)
        {
            string response = "";
            if ((!Connected) && (!SimulationMode))
            {
                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("\"Lost communication (GetFirmwarePartNumber) ");
                }
                throw new XFEInstrumentControllerException("Lost communication (GetFirmwarePartNumber)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            if (Board != BoardAddress.Board_DCM)
            {
                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("\"Lost communication (GetFirmwarePartNumber) ");
                }
                throw new XFEInstrumentControllerException("Invalid parameter (GetFirmwarePartNumber)", XFEInstrumentControllerExceptionType.CommunicationError);
            }

            if (SimulationMode)
            {
                if ((Descriptor == InstrumentDescriptor.InstrumentDescriptorXf24) ||
                (Descriptor == InstrumentDescriptor.InstrumentDescriptorXfe24p) ||
                (Descriptor == InstrumentDescriptor.InstrumentDescriptorXfSt))
                {
                    return "102276-251";
                }
                else if ((Descriptor == InstrumentDescriptor.InstrumentDescriptorXfe24) ||
                        (Descriptor == InstrumentDescriptor.InstrumentDescriptorXfe96p) ||
                        (Descriptor == InstrumentDescriptor.InstrumentDescriptorXfe96))
                {
                    return "101567-251";
                }
                else if (Descriptor == InstrumentDescriptor.InstrumentDescriptorXfp96)
                {
                    return "S7850-80101";
                }
                else if (Descriptor == InstrumentDescriptor.InstrumentDescriptorXfp24)
                {
                    return "S7851-80101";
                }
                else
                {
                    return "";
                }
            }

            // Xfp96 firmware at revision 0.38 or later answers the single 0xAF query; older
            // firmware is read with three 0xA4 queries.
            if (Descriptor == InstrumentDescriptor.InstrumentDescriptorXfp96)
            {
                // FirmwareRevision may query the board on first use. A failed read gives 0, which
                // sends the call down the older three-part path.
                if (this.FirmwareRevision >= 0.38)
                {
                    byte[] Message = new byte[] { 0xAF, 0x00, 0x00, 0x00 };
                    byte[] Response = new byte[4];

                    try
                    {
                        SendAndGet(Board, Message, Response, true);
                        if (Response[0] != 0)
                        {
                            throw new XFEApplicationException("Communication Error (GetFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                        }

                        if (Response[1] == 0)
                        {
                            response = "S7850-801";
                            response = response + ((char)Response[2]);
                            response = response + ((char)Response[3]);
                        }
                    }
                    catch
                    {
                        throw new XFEApplicationException("Communication Error (GetFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                    }
                }
                else
                {
                    // Older path: command 0xA4 with sub-index 1, 2 and 3 each returns three
                    // characters in reply bytes 1 to 3. They are appended in order, so a full read
                    // gives a nine-character string.
                    byte[] Message = new byte[] { 0xA4, 0x01, 0x00, 0x00 };
                    byte[] Response = new byte[4];

                    try
                    {
                        SendAndGet(Board, Message, Response, true);
                        if (Response[0] != 0)
                        {
                            throw new XFEApplicationException("Communication Error (GetFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                        }

                        for (int i = 1; i < 4; i++)
                        {
                            char ch = (char)Response[i];
                            response = response + ch;
                        }
                    }
                    catch
                    {
                        throw new XFEApplicationException("Communication Error (GetFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                    }

                    // Reuses the same message and response buffers; only the sub-index byte
                    // changes between reads.
                    Message[1] = 0x02;
                    try
                    {
                        SendAndGet(Board, Message, Response, true);
                        if (Response[0] != 0)
                        {
                            throw new XFEApplicationException("Communication Error (GetFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                        }

                        for (int i = 1; i < 4; i++)
                        {
                            char ch = (char)Response[i];
                            response = response + ch;
                        }
                    }
                    catch
                    {
                        throw new XFEApplicationException("Communication Error (GetFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                    }

                    Message[1] = 0x03;
                    try
                    {
                        SendAndGet(Board, Message, Response, true);
                        if (Response[0] != 0)
                        {
                            throw new XFEApplicationException("Communication Error (GetFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                        }

                        for (int i = 1; i < 4; i++)
                        {
                            char ch = (char)Response[i];
                            response = response + ch;
                        }
                    }
                    catch
                    {
                        throw new XFEApplicationException("Communication Error (GetFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                    }
                    return response;
                }
            }
            else if (Descriptor == InstrumentDescriptor.InstrumentDescriptorXfp24)
            {
                byte[] Message = new byte[] { 0xAF, 0x00, 0x00, 0x00 };
                byte[] Response = new byte[4];

                try
                {
                    SendAndGet(Board, Message, Response, true);
                    if (Response[0] != 0)
                    {
                        throw new XFEApplicationException("Communication Error (GetFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                    }

                    if (Response[1] == 0)
                    {
                        response = "S7851-801";
                        response = response + ((char)Response[2]);
                        response = response + ((char)Response[3]);
                    }
                }
                catch
                {
                    throw new XFEApplicationException("Communication Error (GetFirmwarePartNumber)", XFEApplicationExceptionType.CommunicationError);
                }
            }
            // Other descriptors get an empty string without any exchange.
            return response;
        }

        /// <summary>
        /// Asks the DCM board with command 0xFA and decodes the reply like FirmwareRevision; any
        /// failure gives 0. There is no simulation branch, but in simulation SendAndGet returns
        /// without filling Response, so the zero bytes decode to 0.
        /// </summary>
        public double MainBootBlockRevision
        {
            get
            {
                double revision = 0.0;
                if (!Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (MotorBoardRevision)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                byte[] Message = new byte[] { 0xFA, 0x00, 0x00, 0x00 };
                byte[] Response = new byte[4];
                try
                {
                    if (SendAndGet(BoardAddress.Board_DCM, Message, Response, false))
                    {
                        return revision;
                    }
                }
                catch
                {
                    return revision;
                }

                double left = Response[2];
                double right = (float)Response[3];

                if (right < 10)
                {
                    revision = left + (right / 10.0);
                }
                else if ((right >= 10) && (right < 100))
                {
                    revision = left + (right / 100.0);
                }
                else if ((right >= 100) && (right < 1000))
                {
                    revision = left + (right / 1000);
                }

                return revision;
            }
        }

        /// <summary>
        /// Closes and reopens the port with its current name and baud rate, then empties both
        /// buffers so that old bytes are not read as a reply. Any exception is traced and returned
        /// as false.
        /// </summary>
        public bool Connect()
        {
            try
            {
                _serialPort.Close();
                _serialPort.Open();
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();
            }
            catch (Exception e)
            {
                TraceHelper.WriteInfo("Connect; Exception {0}", e.Message);
                return false;
            }
            return _serialPort.IsOpen;
        }

        /// <summary>
        /// Live check used while connected. Disabled gives false and simulation gives true, both
        /// without I/O. Otherwise the port must be open and the board must return a non-zero
        /// TestFirmwareRevision within three attempts; any exception counts as lost.
        /// </summary>
        public bool CheckConnection()
        {
            if (_disabled)
            {
                return false;
            }

            if (SimulationMode)
            {
                return true;
            }

            if (_serialPort.IsOpen)
            {
                try
                {
                    // Each zero answer is followed by a 500 ms wait before the next try, so three
                    // failures take about one second plus the exchange timeouts.
                    if (this.TestFirmwareRevision == 0)
                    {
                        Thread.Sleep(500);
                        if (this.TestFirmwareRevision == 0)
                        {
                            Thread.Sleep(500);
                            if (this.TestFirmwareRevision == 0)
                            {
                                return false;

                            }

                        }
                    }
                }
                catch
                {
                    return false;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Also ends command recording by closing the writer, without the end marker the
        /// RecordToFile setter writes; _recordToFile keeps its value.
        /// </summary>
        public void Disconnect()
        {
            if (_FileWriter != null)
            {
                _FileWriter.Close();
                _FileWriter.Dispose();
                _FileWriter = null;
            }


            if (_serialPort.IsOpen)
            {
                _serialPort.Close();
            }
        }

        /// <summary>
        /// Enters simulation without touching the port. It maps the device type to a descriptor and
        /// well count, and any type not listed falls back to Xfe96 with 96 wells. XF24P gets the
        /// Xfe24p descriptor with 8 wells.
        /// </summary>
        public bool ConnectSimulation(IInstrumentType Type)
        {
            if ((Type.Device == InstrumentTypeID.XFE_24) || (Type.Device == InstrumentTypeID.XFE_24_TRIO))
            {
                _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfe24;
                _NumberOfWells = 24;
            }
            else if ((Type.Device == InstrumentTypeID.XFSTAT) || (Type.Device == InstrumentTypeID.XFSTAT_M))
            {
                _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfSt;
                _NumberOfWells = 8;
            }
            else if (Type.Device == InstrumentTypeID.XF24P)
            {
                _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfe24p;
                _NumberOfWells = 8;
            }
            else if ((Type.Device == InstrumentTypeID.XFP_96_3) || (Type.Device == InstrumentTypeID.XF_TRIO))
            {
                _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfp96;
                _NumberOfWells = 96;
            }
            else if ((Type.Device == InstrumentTypeID.XFP_24_3) || (Type.Device == InstrumentTypeID.XFP_24_TRIO))
            {
                _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfp24;
                _NumberOfWells = 24;
            }
            else
            {
                _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfe96;
                _NumberOfWells = 96;
            }
            _SimulationMode = true;
            _connectionTime = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Scans serial ports and baud rates for a board that answers. It then either identifies
        /// the model, when no Instrument is given, or checks that the board matches the given type.
        /// On success it returns true and leaves the port open; on a mismatch it disconnects and
        /// returns false.
        /// </summary>
        public bool FindInstrument(IInstrumentType Instrument = null)
        {
            if (Instrument == null)
            {
                TraceHelper.WriteInfo("FindInstrument; Instrument = NULL");
            }
            else
            {
                TraceHelper.WriteInfo("FindInstrument; Instrument = " + Instrument.Name);
            }
            var ports = new List<string>();
            // Baud rates are tried fastest first: 115200, then 19200.
            var baudrates = new List<int> { 115200, 19200 };

            Thread.Sleep(500);
            var sIndex = 0;

            // Microsoft's Get port names might be giving a bad name
            string SpecialName = "";
            if (SpecialName.Length > 0)
            {
                ports.Add(SpecialName);
            }

            // Each port name is added once, in the order GetPortNames reports them.
            foreach (var s in SerialPort.GetPortNames())
            {
                if (!ports.Contains(s))
                {
                    ports.Add(s);
                }
            }

            var Found = false;
            // The whole port-by-baud grid is scanned at most twice. Once Found is set, later ports
            // are skipped and the outer loop ends.
            while ((!Found) && (sIndex < 2))
            {
                foreach (var portName in ports)
                {
                    if (!Found)
                    {
                        foreach (var baudRate in baudrates)
                        {
                            PortName = portName;
                            BaudRate = baudRate;
                            if (!Connect())
                            {
                                TraceHelper.WriteDebug("FindInstrument; Testing Port {0} BaudRate {1} Is Bad", portName, baudRate);
                                continue;
                            }
                            else
                            {
                                TraceHelper.WriteDebug("FindInstrument; Testing Port {0} BaudRate {1} is Good", portName, baudRate);
                            }

                            try
                            {
                                // Clears the cache so that FirmwareRevision actually queries this
                                // port instead of returning an earlier value.
                                _CurrentBoardRevision = 0;
                                // A zero firmware revision means the normal query got no answer.
                                // If the board still answers the boot-block query, it is taken to
                                // be an XfSt with 8 wells that needs its firmware reloaded. The
                                // method then returns at once and skips the model checks below.
                                if (FirmwareRevision == 0)
                                {
                                    TraceHelper.WriteDebug("FindInstrument; Trying to get firmware revision from board = NO SUCCESS");
                                    try
                                    {
                                        if (MainBootBlockRevision == 0)
                                        {
                                            // Nothing answered on this port and baud rate, so the
                                            // port is closed and the next candidate is tried.
                                            Disconnect();
                                            continue;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        Disconnect();
                                        continue;
                                    }
                                    TraceHelper.WriteInfo("FindInstrument; Trying to get firmware revision from board = SUCCESS");
                                    Found = true;
                                    TraceHelper.WriteInfo("FindInstrument; Connected on Port {0}", portName);
                                    _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfSt;
                                    _NumberOfWells = 8;
                                    _needReloadFirmware = true;
                                    _connectionTime = DateTime.Now;
                                    return Found;
                                }

                                // A non-zero revision marks this port and baud rate as the
                                // instrument. The break leaves the baud loop, and the Found checks
                                // end the port and pass loops.
                                Found = true;
                                _connectionTime = DateTime.Now;
                                TraceHelper.WriteInfo("FindInstrument; Connected on Port {0} at {1}", portName, BaudRate);
                                break;
                            }

                            catch
                            {
                                // An exception from the probes moves the scan on to the next baud
                                // rate.
                                continue;
                            }
                        }
                    }
                }
                sIndex++;
            }

            // Identification. An answer from AC1 points to a 96-well model, and no answer points
            // to a 24-well or XfSt model; part-number queries then narrow the choice. Each Is flag
            // starts as a candidate and is cleared when a probe rules it out.
            if ((Found) && (Instrument == null))
            {
                _connectionTime = DateTime.Now;
                var IsXf24p = false;
                var IsXfSt = false;
                var IsXf24 = false;
                var IsXf96p = false;
                var IsXf96 = false;

                // Is it an Xf96?
                double eoRevision = 0.0;
                try
                {
                    eoRevision = GetEOFirmwareRevision(BoardAddress.Board_AC1);
                    TraceHelper.WriteInfo("FindInstrument; XFe 96 detected");
                    IsXf96 = true;
                    IsXf96p = true;
                }

                catch
                {
                }

                // A revision of 0, whether from an exception or a zero answer, sends detection
                // down the 24-well path.
                if (eoRevision == 0)
                {
                    IsXf24 = true;
                    IsXf24p = true;
                    IsXfSt = true;
                    TraceHelper.WriteInfo("FindInstrument; We have an XFe 24 or XFp or Xfst");
                }

                var bl = false;

                // 24-well path. An XfSt answers the EO part-number query on AC2. If it does not,
                // an Xfp24 answers the DCM part-number query, and if neither answers the model is
                // Xfe24.
                if (IsXf24)
                {
                    try
                    {
                        TraceHelper.WriteInfo("FindInstrument; trying get firmware part number XFst");
                        GetEOFirmwarePartNumber(InstrumentDescriptor.InstrumentDescriptorXfSt, BoardAddress.Board_AC2);
                        IsXf24 = false;
                        IsXf24p = false;
                    }
                    catch
                    {
                        TraceHelper.WriteInfo("FindInstrument; GetEOFirmwarePartNumber failed for XFSt");
                        bl = true;
                        IsXfSt = false;
                    }

                    if (bl)
                    {
                        try
                        {
                            TraceHelper.WriteInfo("FindInstrument; trying get firmware part number 24P");
                            GetFirmwarePartNumber(InstrumentDescriptor.InstrumentDescriptorXfp24, BoardAddress.Board_DCM);
                            IsXf24 = false;
                        }
                        catch
                        {
                            TraceHelper.WriteInfo("FindInstrument; GetFirmwarePartNumber for 24P Failed");
                            IsXf24p = false;
                        }
                    }
                }

                else
                {
                    // 96-well path: a DCM part-number answer to the Xfp96 query means Xfp96, and a
                    // failure means Xfe96.
                    try
                    {
                        TraceHelper.WriteInfo("FindInstrument; trying get firmware part number");
                        GetFirmwarePartNumber(InstrumentDescriptor.InstrumentDescriptorXfp96, BoardAddress.Board_DCM);
                        IsXf96 = false;
                    }

                    catch
                    {
                        TraceHelper.WriteInfo("FindInstrument; GetFirmwarePartNumber failed for 96 P");
                        IsXf96p = false;
                    }
                }
                TraceHelper.WriteInfo("FindInstrument; IsXf96 {0} IsXf96P {1} IsXf24 {2} IsXf24P {3} IsXfSt {4}", IsXf96, IsXf96p, IsXf24, IsXf24p, IsXfSt);
                // The first true flag wins. The 24-well flags are checked first, so they take
                // priority when an AC1 answer decoded to 0 and left the 96-well flags set as well.
                if (IsXf24)
                {
                    _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfe24;
                    _NumberOfWells = 24;
                }
                else if (IsXf24p)
                {
                    _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfp24;
                    _NumberOfWells = 24;
                }
                else if (IsXfSt)
                {
                    _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfSt;
                    _NumberOfWells = 8;
                }
                else if (IsXf96p)
                {
                    _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfp96;
                    _NumberOfWells = 96;
                }
                else if (IsXf96)
                {
                    _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfe96;
                    _NumberOfWells = 96;
                }
                TraceHelper.WriteInfo("FindInstrument; instrument descriptor {0} Number Of Wells {1}", _InstrumentDescriptor.ToString(), _NumberOfWells.ToString());
            }
            else if ((Found) && (Instrument != null))
            {
                _connectionTime = DateTime.Now;
                var found = false;
                var FoundIt1 = false;
                var FoundIt2 = false;
                var FoundIt3 = false;
                var FoundIt4 = false;
                // found marks Xfe24, FoundIt1 marks XfSt or XF24P, FoundIt3 marks Xfp96, FoundIt4
                // marks Xfp24, and FoundIt2 marks the Xfe96 fallback.
                if ((Instrument.Device == InstrumentTypeID.XFE_24) || (Instrument.Device == InstrumentTypeID.XFE_24_TRIO))
                {
                    _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfe24;
                    _NumberOfWells = 24;
                    found = true;
                }
                else if ((Instrument.Device == InstrumentTypeID.XFSTAT) || (Instrument.Device == InstrumentTypeID.XFSTAT_M))
                {
                    _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfSt;
                    _NumberOfWells = 8;
                    FoundIt1 = true;
                }
                else if (Instrument.Device == InstrumentTypeID.XF24P)
                {
                    _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfe24p;
                    _NumberOfWells = 8;
                    FoundIt1 = true;
                }
                else if ((Instrument.Device == InstrumentTypeID.XFP_96_3) || (Instrument.Device == InstrumentTypeID.XF_TRIO))
                {
                    _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfp96;
                    _NumberOfWells = 96;
                    FoundIt3 = true;
                }
                else if ((Instrument.Device == InstrumentTypeID.XFP_24_3) || (Instrument.Device == InstrumentTypeID.XFP_24_TRIO))
                {
                    _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfp24;
                    _NumberOfWells = 24;
                    FoundIt4 = true;
                }
                else
                {
                    _InstrumentDescriptor = InstrumentDescriptor.InstrumentDescriptorXfe96;
                    _NumberOfWells = 96;
                    FoundIt2 = true;
                }

                double eoRevision = 0.0;
                try
                {
                    eoRevision = GetEOFirmwareRevision(BoardAddress.Board_AC1);
                }

                catch
                {
                    TraceHelper.WriteInfo("FindInstrument; comm 3");
                }

                var correctInstrument = true;
                int errorNumber = 0;

                // An Xfe24 must not answer on AC1, must not give an XfSt part number on AC2, and
                // must not give an Xfp24 part number on DCM.
                if (found)
                {
                    if (eoRevision != 0)
                    {
                        correctInstrument = false;
                        errorNumber = 1;
                    }
                    else
                    {
                        try
                        {
                            GetEOFirmwarePartNumber(InstrumentDescriptor.InstrumentDescriptorXfSt, BoardAddress.Board_AC2);
                            correctInstrument = false;
                            errorNumber = 2;
                        }

                        catch
                        {
                            try
                            {
                                GetFirmwarePartNumber(InstrumentDescriptor.InstrumentDescriptorXfp24, BoardAddress.Board_DCM);
                                correctInstrument = false;
                                errorNumber = 3;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                else if (FoundIt1)
                {
                    if (eoRevision != 0)
                    {
                        correctInstrument = false;
                        errorNumber = 4;
                    }
                    else
                    {
                        try
                        {
                            if (!string.Equals(GetEOFirmwarePartNumber(InstrumentDescriptor.InstrumentDescriptorXfSt, BoardAddress.Board_AC2), "102869-251"))
                            {
                                correctInstrument = false;
                                errorNumber = 5;
                            }
                        }
                        catch
                        {
                            correctInstrument = false;
                            errorNumber = 6;
                        }
                    }
                }
                else if (FoundIt4)
                {
                    if (eoRevision != 0)
                    {
                        correctInstrument = false;
                        errorNumber = 7;
                    }
                    else
                    {
                        try
                        {
                            GetEOFirmwarePartNumber(InstrumentDescriptor.InstrumentDescriptorXfSt, BoardAddress.Board_AC2);
                            correctInstrument = false;
                            errorNumber = 8;
                        }

                        catch
                        {
                            try
                            {
                                GetFirmwarePartNumber(InstrumentDescriptor.InstrumentDescriptorXfp24, BoardAddress.Board_DCM);
                            }
                            catch
                            {
                                correctInstrument = false;
                                errorNumber = 9;
                            }
                        }
                    }
                }
                else if (FoundIt2)
                {
                    if (eoRevision == 0)
                    {
                        correctInstrument = false;
                        errorNumber = 10;
                    }
                    else
                    {
                        try
                        {
                            GetFirmwarePartNumber(InstrumentDescriptor.InstrumentDescriptorXfp96, BoardAddress.Board_DCM);
                            correctInstrument = false;
                            errorNumber = 11;
                        }
                        catch
                        {
                        }
                    }
                }
                else if (FoundIt3)
                {
                    if (eoRevision == 0)
                    {
                        correctInstrument = false;
                        errorNumber = 12;
                    }
                    else
                    {
                        try
                        {
                            GetFirmwarePartNumber(InstrumentDescriptor.InstrumentDescriptorXfp96, BoardAddress.Board_DCM);
                        }
                        catch
                        {
                            correctInstrument = false;
                            errorNumber = 13;
                        }
                    }
                }

                // Closes the port so that an instrument that does not match is not left connected.
                if (!correctInstrument)
                {
                    Disconnect();
                    Found = false;
                    TraceHelper.WriteInfo("FindInstrument; Instrument does not match provided description. Error Number is {0}", errorNumber.ToString());
                    return Found;
                }
            }
            Thread.Sleep(500);
            if (Found)
            {
                TraceHelper.WriteInfo("FindInstrument; Instrument is connected.");
            }
            return Found;
        }

        /// <summary>
        /// Before any connection, _connectionTime holds the default DateTime value, so the returned
        /// span is very large.
        /// </summary>
        public TimeSpan TimeSinceConnection()
        {
            return DateTime.Now - _connectionTime;
        }

        /// <summary>
        /// Sends a float to the DCM board as a three-frame MultiSend sequence. The first is a
        /// header frame with command 0xD1, the Type slot (0 to 52) and 0x04. The next two carry the
        /// upper and lower 16 bits of the IEEE 754 single-precision pattern that the code below
        /// builds by hand.
        /// </summary>
        public void StoreInboundIEEE754Float(byte Type, float Value)
        {
            if (!Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (StoreInboundIEEE754Float)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // Type is a byte, so only the upper bound of 52 can reject it.
            if ((Type < 0) || (Type > 52))
            {
                throw new XFEApplicationException("Invalid Argument (StoreInboundIEEE754Float)", XFEApplicationExceptionType.InvalidArgument);
            }

            var Message = new byte[] { 0xD1, 0x00, 0x00, 0x00 };


            long exponent = 0;
            long exp = 0;
            long mantissa = 0;
            long _mantissa = 0;
            long tmpValue = 0;
            long sign = 0;

            float value = 0;
            float tValue = 0;
            float tValue2 = 0;
            float tValue3 = 0;

            // The sign goes into bit 31, and the rest of the code works on the magnitude.
            if (Value < 0)
            {
                sign = 0x80000000;
                Value *= -1;
            }

            // Zero skips the encoding and leaves the pattern with every bit clear.
            if (Value != 0)
            {
                value = Value;
                // Brings the value into the range [1, 2) while counting the binary exponent: 6.0
                // becomes 1.5 with exponent 2, and 0.25 becomes 1.0 with exponent -2.
                if (value >= 2)
                {
                    while (value >= 2)
                    {
                        value /= 2;

                        exponent++;
                    }
                }
                else if (value < 1)
                {
                    while (value < 1)
                    {
                        value *= 2;

                        exponent--;
                    }
                }

                // Adds the bias of 127, so exponent 2 becomes 129.
                exponent = exponent + 127;

                // Doubles the normalised value until it has no fractional part, turning its
                // significand bits into an integer: 1.5 becomes 3 after one doubling. The
                // 4.2949673E+09 cap stops the loop near 2^32, and for that case tValue3 keeps the
                // floor from before the last doubling.
                tValue = value;
                tValue2 = (float)Math.Floor(tValue);

                while ((tValue2 != tValue) && (tValue <= 4.2949673E+09f))
                {
                    tValue3 = (float)Math.Floor(tValue);
                    tValue *= 2;

                    tValue2 = (float)Math.Floor(tValue);
                    exp++;
                    if (tValue2 == tValue || tValue > 4.2949673E+09f)
                    {
                        break;
                    }
                }

                if (tValue2 > 4.2949673E+09f)
                {
                    tmpValue = (long)tValue3;
                }
                else
                {
                    tmpValue = (long)tValue2;
                }

                // Shifts left until the leading 1 reaches bit 23: 3 becomes 0xC00000 after 22
                // shifts.
                while (tmpValue <= 0x7FFFFF)
                {
                    tmpValue = tmpValue << 1;

                    if (tmpValue > 0x7FFFFF)
                    {
                        break;
                    }
                }

                // The mask removes the implicit leading 1. For 6.0 this gives 0x400000, and with
                // exponent 129 placed at bit 23 the full pattern is 0x40C00000.
                _mantissa = tmpValue & 0x7FFFFF;
                mantissa = (exponent << 23) + _mantissa;
                mantissa = mantissa + sign;
            }

            // Header frame: Type in byte 1, 0x04 in byte 2, and byte 3 still 0.
            Message[1] = Type;
            Message[2] = 0x04;
            try
            {
                // Index 0 opens the sequence, and the busy flag it sets stays set until the reply
                // to the last frame.
                MultiSend(BoardAddress.Board_DCM, 0, Message);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (StoreInboundIEEE754Float)", XFEApplicationExceptionType.CommunicationError);
            }

            // The upper 16 bits (0x40C0 for 6.0) go next, split by BitHelper.HiByte and LoByte
            // into bytes 2 and 3. Bytes 0 and 1 still hold the command and Type.
            long lo = mantissa >> 16;

            Message[2] = BitHelper.HiByte((short)lo);
            Message[3] = BitHelper.LoByte((short)lo);
            try
            {
                MultiSend(BoardAddress.Board_DCM, 1, Message);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (StoreInboundIEEE754Float)", XFEApplicationExceptionType.CommunicationError);
            }

            // The lower 16 bits are sent with index -1, which closes the sequence.
            lo = mantissa & 0xFFFF;
            Message[2] = BitHelper.HiByte((short)lo);
            Message[3] = BitHelper.LoByte((short)lo);
            try
            {
                MultiSend(BoardAddress.Board_DCM, -1, Message);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (StoreInboundIEEE754Float)", XFEApplicationExceptionType.CommunicationError);
            }
        }

        /// <summary>
        /// Reads a float from the DCM board in three MultiSendAndGet frames and rebuilds it from
        /// its IEEE 754 single-precision bits. Types 0 to 52 use command 0xD2 directly. Types 53 to
        /// 76 use 0xD3 with 53 subtracted, so Type 60 is sent as 0xD3 with slot 7.
        /// </summary>
        public float FetchOutboundIEEE754Float(byte Type)
        {
            if (!Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (FetchOutboundIEEE754Float)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            if ((Type < 0) || (Type > 76))
            {
                throw new XFEApplicationException("Invalid Argument (FetchOutboundIEEE754Float)", XFEApplicationExceptionType.InvalidArgument);
            }

            var Message = new byte[] { 0, 0, 0, 0 };
            var Response = new byte[] { 0, 0, 0, 0 };

            var tmpValue = (byte)0xD2;

            if (Type >= 53)
            {
                Type = (byte)(Type - 53);
                tmpValue = 0xD3;
            }

            Message[0] = tmpValue;
            Message[1] = Type;
            Message[2] = 0x04;
            try
            {
                MultiSendAndGet(BoardAddress.Board_DCM, 0, Message, Response);
            }
            catch (Exception)
            {
                throw new XFEApplicationException("Communication Error (FetchOutboundIEEE754Float)", XFEApplicationExceptionType.CommunicationError);
            }

            // Pauses about 20 ms between frames.
            _waitHandle.Reset();
            _waitHandle.WaitOne(20);

            try
            {
                MultiSendAndGet(BoardAddress.Board_DCM, 1, Message, Response);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (FetchOutboundIEEE754Float)", XFEApplicationExceptionType.CommunicationError);
            }

            _waitHandle.Reset();

            _waitHandle.WaitOne(20);
            long mantissa;
            // Bytes 2 and 3 of the second reply, combined by BitHelper.MakeLong, supply the upper
            // 16 bits.
            long temp = BitHelper.MakeLong(Response[3], Response[2]);

            // The closing frame carries 0x02 in byte 2 instead of 0x04.
            Message[2] = 0x02;

            try
            {
                MultiSendAndGet(BoardAddress.Board_DCM, -1, Message, Response);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (FetchOutboundIEEE754Float)", XFEApplicationExceptionType.CommunicationError);
            }

            long lotemp = BitHelper.MakeLong(Response[3], Response[2]);

            // The upper word is shifted and the lower word added, so upper 0x40C0 and lower 0x0000
            // give 0x40C00000.
            temp = temp << 16;
            mantissa = temp + lotemp;

            float sign = 1;

            // Bit 31 is the sign, and it is cleared before the exponent is read.
            if (mantissa >> 31 == 1)
            {
                sign = -1;
                mantissa &= 0x7FFFFFFF;
            }

            // Bits 23 to 30 minus the bias of 127: 0x40C00000 gives 129 - 127 = 2.
            long exponent = mantissa >> 23;
            exponent -= 127;

            long lomant = mantissa & 0x7FFFFF;

            // Adds up the fraction bits as powers of two (bit 22 is 1/2, bit 21 is 1/4, down to
            // bit 0 as 2^-23) and then adds the implicit 1. So 0x400000 gives 1.5, and 2^2 times
            // 1.5 is 6.0.
            float mant = 0;
            for (int i = 22; i >= 0; i--)
            {
                if (((lomant >> i) & 0x1) == 1)
                {
                    mant = mant + (float)(Math.Pow(2, (-1) * (23 - i)));
                }
            }
            mant++;

            float value = sign * (float)(Math.Pow(2, exponent)) * mant;

            // The first frame's SendMessage set the busy flag and neither receive cleared it, so
            // it is released here.
            ResetBusy();

            if (value == 0)
            {
                TraceHelper.WriteWarning("FetchOutboundIEEE754Float; return 0");
            }
            return value;
        }

        /// <summary>
        /// Same three-frame read as FetchOutboundIEEE754Float, but it always uses command 0xD3 and
        /// sends the slot unchanged, accepting 0 to 63.
        /// </summary>
        public float SecondFetchOutboundIEEE754Float(byte Type)
        {
            if (!Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (FetchOutboundIEEE754Float)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            if ((Type < 0) || (Type > 63))
            {
                throw new XFEApplicationException("Invalid Argument (SecondFetchOutboundIEEE754Float)", XFEApplicationExceptionType.InvalidArgument);
            }

            var Message = new byte[] { 0, 0, 0, 0 };
            var Response = new byte[] { 0, 0, 0, 0 };

            byte tmpValue = 0xD3;

            Message[0] = tmpValue;
            Message[1] = Type;
            Message[2] = 0x04;
            try
            {
                MultiSendAndGet(BoardAddress.Board_DCM, 0, Message, Response);
            }
            catch (Exception)
            {
                throw new XFEApplicationException("Communication Error (SecondFetchOutboundIEEE754Float)", XFEApplicationExceptionType.CommunicationError);
            }

            _waitHandle.Reset();
            _waitHandle.WaitOne(20);

            try
            {
                MultiSendAndGet(BoardAddress.Board_DCM, 1, Message, Response);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (FetchOutboundIEEE754Float)", XFEApplicationExceptionType.CommunicationError);
            }

            _waitHandle.Reset();

            _waitHandle.WaitOne(20);
            long mantissa;
            long temp = BitHelper.MakeLong(Response[3], Response[2]);

            Message[2] = 0x02;

            try
            {
                MultiSendAndGet(BoardAddress.Board_DCM, -1, Message, Response);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (FetchOutboundIEEE754Float)", XFEApplicationExceptionType.CommunicationError);
            }

            long lotemp = BitHelper.MakeLong(Response[3], Response[2]);

            temp = temp << 16;
            mantissa = temp + lotemp;

            float sign = 1;

            if (mantissa >> 31 == 1)
            {
                sign = -1;
                mantissa &= 0x7FFFFFFF;
            }

            long exponent = mantissa >> 23;
            exponent -= 127;

            long lomant = mantissa & 0x7FFFFF;

            float mant = 0;
            for (int i = 22; i >= 0; i--)
            {
                if (((lomant >> i) & 0x1) == 1)
                {
                    mant = mant + (float)(Math.Pow(2, (-1) * (23 - i)));
                }
            }
            mant++;

            float value = sign * (float)(Math.Pow(2, exponent)) * mant;

            ResetBusy();

            if (value == 0)
            {
                TraceHelper.WriteWarning("FetchOutboundIEEE754Float; return 0");
            }
            return value;
        }

        /// <summary>
        /// Wraps a four-byte payload in the ten-byte frame. The frame holds SOM, the board address,
        /// the fixed value 99, the payload in bytes 3 to 6, the CRC high and low bytes over bytes 1
        /// to 6, and then EOM. It uses the shared CRC register.
        /// </summary>
        public void MakeMessage(BoardAddress Dest, byte[] Mess, byte[] Message)
        {
            // The BoardAddress is cast through int to its byte value.
            var dest = (byte)(int)Dest;
            if ((Mess.Length != 4) && (Message.Length != 10))
            {
                throw new XFEInstrumentControllerException("Bad message length", XFEInstrumentControllerExceptionType.BadMessageLength);
            }

            Message[0] = _SOM;
            Message[1] = dest;
            Message[2] = 99;
            Message[3] = Mess[0];
            Message[4] = Mess[1];
            Message[5] = Mess[2];
            Message[6] = Mess[3];
            Message[9] = _EOM;

            Initcrc16();

            for (int i = 1; i < 7; i++)
            {
                Updatecrc16(Message[i]);
            }

            Message[7] = _crc16hi;
            Message[8] = _crc16lo;
        }

        /// <summary>
        /// Variable-length form of MakeMessage for NumBytes of payload; the frame is NumBytes + 6
        /// bytes long. For NumBytes 8 the frame is 14 bytes, the CRC covers bytes 1 to 10 and sits
        /// in bytes 11 and 12, and EOM is byte 13.
        /// </summary>
        public void MakeLongMessage(BoardAddress Dest, byte[] Mess, int NumBytes, byte[] Message)
        {
            var dest = (byte)(int)Dest;
            if ((Mess.Length != NumBytes) && (Message.Length != (NumBytes + 6)))
            {
                throw new XFEInstrumentControllerException("Bad message length", XFEInstrumentControllerExceptionType.BadMessageLength);
            }

            Message[0] = _SOM;
            Message[1] = dest;
            Message[2] = 99;

            for (int i = 0; i < NumBytes; i++)
            {
                Message[3 + i] = Mess[i];
            }

            Message[NumBytes + 5] = _EOM;

            Initcrc16();

            for (int i = 1; i < NumBytes + 3; i++)
            {
                Updatecrc16(Message[i]);
            }

            Message[NumBytes + 3] = _crc16hi;
            Message[NumBytes + 4] = _crc16lo;
        }

        /// <summary>
        /// Writes one ten-byte frame while holding the lock. It empties both port buffers so that a
        /// stale reply cannot be read as the answer, records the command bytes for error text,
        /// marks the caller as busy if asked, and then pauses COM_WAIT_MS. A write failure is
        /// published but not thrown again, so the caller only notices it when no reply arrives.
        /// </summary>
        public void SendMessage(byte[] Message, bool SetBusy = true)
        {
            using (new MarkEntryExit(string.Format("SendMessage ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                try
                {
                    _waitHandle.Reset();

                    if (_SimulationMode)
                    {
                        return;
                    }

                    // Only a wrong length throws; the outer catch publishes that error and throws
                    // it again.
                    if (Message.Length != 10)
                    {
                        throw new XFEInstrumentControllerException("Bad message length  on Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
                    }

                    // Multi-frame middle and last frames pass false, so the mark set by the first
                    // frame stays in place.
                    if (SetBusy)
                    {
                        _busy = true;
                        ControllerCommunication.BusyThread = Thread.CurrentThread.ManagedThreadId;
                    }
                    _LastCommand = Message[3];
                    _LastCommand2 = Message[4];
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                    try
                    {
                        _serialPort.Write(Message, 0, 10);
                    }
                    catch (Exception e)
                    {
                        PublishError(@"ControllerCommunication._serialPort.Write; Exception {0}
{1}
{2}", e.Message, e.InnerException, e.StackTrace);
                    }
                    _waitHandle.WaitOne(ControllerCommunication.COM_WAIT_MS);
                }
                catch (Exception e)
                {
                    PublishError(@"ControllerCommunication._serialPort.Write; Exception {0}
{1}
{2}", e.Message, e.InnerException, e.StackTrace);
                    throw;
                }
            }
        }


        /// <summary>
        /// SendMessage for a frame of any length, used for long commands and firmware lines. It
        /// does no length check and never sets the busy flag.
        /// </summary>
        public void SendLongMessage(byte[] Message, int NumBytes)
        {
            using (new MarkEntryExit(string.Format("SendLongMessage ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                try
                {
                    _waitHandle.Reset();

                    if (_SimulationMode)
                    {
                        return;
                    }
                    _LastCommand = Message[3];
                    _LastCommand2 = Message[4];
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                    try
                    {
                        _serialPort.Write(Message, 0, NumBytes);
                    }
                    catch (Exception e)
                    {
                        PublishError(@"ControllerCommunication._serialPort.Write; Exception {0}
{1}
{2}", e.Message, e.InnerException, e.StackTrace);
                    }
                    _waitHandle.WaitOne(ControllerCommunication.COM_WAIT_MS);
                }
                catch (Exception e)
                {
                    PublishError(@"ControllerCommunication._serialPort.Write; Exception {0}
{1}
{2}", e.Message, e.InnerException, e.StackTrace);
                    throw;
                }
            }
        }

        public void ClearPortBuffers()
        {
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
        }

        /// <summary>
        /// Writes a text line ending with the port's newline. Write errors are published and
        /// swallowed, and the call then pauses COM_WAIT_MS.
        /// </summary>
        public void Write(string Line)
        {
            _waitHandle.Reset();

            if (_SimulationMode)
            {
                return;
            }

            try
            {
                _serialPort.WriteLine(Line);
            }
            catch (Exception e)
            {
                PublishError(@"ControllerCommunication._serialPort.WriteLine; Exception {0}
{1}
{2}", e.Message, e.InnerException, e.StackTrace);
            }
            _waitHandle.WaitOne(ControllerCommunication.COM_WAIT_MS);
        }

        /// <summary>
        /// Reads one text line. In simulation it returns an empty string. A failed read, such as
        /// one that passes the 500 ms read timeout, is published and also returns an empty string.
        /// </summary>
        public string ReadLine()
        {
            if (_SimulationMode)
            {
                return "";
            }

            _waitHandle.Reset();

            string Response = string.Empty;

            try
            {
                Response = _serialPort.ReadLine();
            }
            catch (Exception e)
            {
                PublishError(@"ControllerCommunication._serialPort.ReadLine; Exception {0}
{1}
{2}", e.Message, e.InnerException, e.StackTrace);
            }
            return Response;
        }

        /// <summary>
        /// Waits for one ten-byte reply frame and copies its payload bytes 3 to 6 into Response,
        /// which must be four bytes long. It returns true for failure: either no complete frame
        /// arrived within 100 polls of COM_WAIT_MS, or the payload starts with 0xFF, which is
        /// reported as not acknowledged. In simulation it returns false without touching Response.
        /// </summary>
        public bool ReceiveMessage(byte[] Response, bool SetBusy = true, bool SendError = true)
        {
            using (new MarkEntryExit(string.Format("ReceiveMessage ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                try
                {
                    if (_SimulationMode)
                    {
                        return false;
                    }

                    var inbuf = new byte[10];
                    // A wrong Response size clears the busy flags before throwing, so a bad call
                    // does not leave the link marked busy.
                    if (Response.Length != 4)
                    {
                        _busy = false;
                        ControllerCommunication.BusyThread = 0;
                        throw new XFEInstrumentControllerException("Bad response message length. Command: " + _LastCommand.ToString() + " : " + _LastCommand2.ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
                    }

                    int count = 0;

                    _waitHandle.Reset();
                    // The byte count must be exactly 10. A partial frame or extra bytes both end
                    // as a timeout after about one second.
                    while ((_serialPort.BytesToRead != 10) && (count != 100))
                    {
                        _waitHandle.WaitOne(ControllerCommunication.COM_WAIT_MS);
                        count++;
                    }
                    // A timeout is always written to the trace; SendError only controls the
                    // published errors for failed reads and missing acknowledgements.
                    if (_serialPort.BytesToRead != 10)
                    {
                        TraceHelper.WriteError("ReceiveMessage; BytesToRead error in ReceiveMessage " +
                            _serialPort.BytesToRead.ToString());
                        if (SetBusy)
                        {
                            _busy = false;
                            ControllerCommunication.BusyThread = 0;
                        }

                        return true;
                    }

                    try
                    {
                        _serialPort.Read(inbuf, 0, 10);

                        if (_FileWriter != null)
                        {
                            var hexDump = " ";

                            for (int i = 0; i < Response.Count(); i++)
                            {
                                hexDump = hexDump + Response[i].ToString("X") + " ";
                            }
                            _FileWriter.WriteLine("Receiving: " + hexDump);
                        }
                    }
                    catch (Exception e)
                    {
                        if (SendError)
                        {
                            PublishError(@"ControllerCommunication._serialPort.Read; Exception {0}
{1}
{2}", e.Message, e.InnerException, e.StackTrace);
                        }
                    }
                    // The payload comes after SOM, the address and the fixed third byte.
                    Array.ConstrainedCopy(inbuf, 3, Response, 0, 4);
                    // Whatever remains in the input buffer is dropped so that it cannot precede
                    // the next reply.
                    _serialPort.DiscardInBuffer();

                    // The busy flag is cleared only when the caller asks. Multi-frame callers pass
                    // false so that the flag covers the whole sequence.
                    if (SetBusy)
                    {
                        _busy = false;
                        ControllerCommunication.BusyThread = 0;
                    }
                    // A first payload byte of 0xFF is treated as a refusal and returned as
                    // failure, even though a full frame arrived.
                    if (Response[0] == 0xFF)
                    {
                        if (SendError)
                        {
                            PublishError("ControllerCommunication.ReceiveMessage; The command {0} : {1} was not Acknowledged", _LastCommand.ToString(), _LastCommand2.ToString());
                        }
                        return true;
                    }
                    return false;
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends a four-byte command and reads the four-byte reply, trying up to MAX_RETRIES times.
        /// It returns false on success and, when ThrowException is false, true on failure. With
        /// ThrowException true, a final failure throws XFEInstrumentControllerException naming the
        /// last command. In simulation it returns false at once and leaves Response unchanged.
        /// </summary>
        public bool SendAndGet(BoardAddress Board, byte[] Message, byte[] Response, bool ThrowException = true)
        {
            using (new MarkEntryExit(string.Format("SendAndGet ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                if (_SimulationMode)
                {
                    return false;
                }

                var outbuf = new byte[10];

                if ((Response.Length != 4) && (Message.Length != 4))
                {
                    throw new XFEInstrumentControllerException("Bad message length. Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
                }

                // The frame and its CRC are built once, and every retry resends the same bytes.
                MakeMessage(Board, Message, outbuf);
                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("SendAndGet Thread : " + Thread.CurrentThread.ManagedThreadId.ToString());
                    // Frame 1 of the stack trace is the caller, recorded only in the command
                    // record.
                    string GetSenderName = new System.Diagnostics.StackTrace().GetFrames()[1].ToString();
                    _FileWriter.WriteLine("Sender : " + GetSenderName);
                }

                var failed = false;
                for (int x = 0; x < ControllerCommunication.MAX_RETRIES; x++)
                {
                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < outbuf.Count(); i++)
                        {
                            hexDump = hexDump + outbuf[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Sending: " + hexDump);
                    }
                    SendMessage(outbuf);

                    var fail = false;
                    // Only the last attempt asks ReceiveMessage to publish errors, so earlier
                    // failures are not logged.
                    if (x == ControllerCommunication.MAX_RETRIES - 1)
                    {
                        fail = true;
                    }
                    // Each attempt sets the busy flag again in SendMessage and clears it in
                    // ReceiveMessage.
                    if (ReceiveMessage(Response, true, fail))
                    {
                        if (_FileWriter != null)
                        {
                            _FileWriter.WriteLine("Received failed");
                        }
                        failed = true;

                        // A failure is retried unless the command byte is in DoNotRetry or this
                        // was the last attempt. In either of those cases failed stays true and the
                        // loop ends.
                        var retry = true;
                        foreach (var r in ControllerCommunication.DoNotRetry)
                        {
                            if (outbuf[3] == r)
                            {
                                retry = false;

                                break;
                            }
                        }
                        if (x == ControllerCommunication.MAX_RETRIES - 1)
                        {
                            retry = false;
                        }
                        if (!retry)
                        {
                            break;
                        }
                        // failed is cleared before retrying, so a later success leaves it false.
                        failed = false;
                        var sb = new StringBuilder();
                        sb.Append(string.Format("SendAndGet Retry {0} Message", x));
                        for (int i = 0; i < outbuf.Length; i++)
                        {
                            sb.Append(string.Format(" {0}", outbuf[i]));
                        }
                        sb.AppendLine();
                    }
                    else
                    {
                        if (_FileWriter != null)
                        {
                            var hexDump = " ";

                            for (int i = 0; i < Response.Count(); i++)
                            {
                                hexDump = hexDump + Response[i].ToString("X") + " ";
                            }
                            _FileWriter.WriteLine("Receiving: " + hexDump);
                        }
                        failed = false;
                        break;
                    }
                }

                // Reached when every attempt failed, or when a DoNotRetry command failed once.
                if (failed)
                {
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("SendAndGet failed");
                        _FileWriter.WriteLine(" ");
                    }

                    if (ThrowException)
                    {
                        if (_FileWriter != null)
                        {
                            _FileWriter.WriteLine("Communication Error. Command: " + _LastCommand.ToString() + " : " + _LastCommand2.ToString());
                        }
                        throw new XFEInstrumentControllerException("Communication Error. Command: " + _LastCommand.ToString() + " : " + _LastCommand2.ToString(), XFEInstrumentControllerExceptionType.CommunicationError);
                    }
                    return true;
                }

                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("SendAndGet Success");
                    _FileWriter.WriteLine(" ");
                }
                return false;
            }
        }

        /// <summary>
        /// Clears the busy flag and thread id. MultiSendAndGet sequences need this call, because
        /// their receives do not clear the flags.
        /// </summary>
        public void ResetBusy()
        {
            _busy = false;
            ControllerCommunication.BusyThread = 0;
        }

        /// <summary>
        /// One frame of a multi-frame exchange that also returns its reply. Index 0 is the first
        /// frame and sets the busy flag, -1 is the last, and any other value is a middle frame.
        /// None of the receives clears the busy flag, so the caller finishes with ResetBusy. The
        /// return and throw rules match SendAndGet, but only one attempt is made.
        /// </summary>
        public bool MultiSendAndGet(BoardAddress Board, int Index, byte[] Message, byte[] Response, bool ThrowException = true)
        {
            using (new MarkEntryExit(string.Format("MultiSendAndGet ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                if (_SimulationMode)
                {
                    return false;
                }

                var outbuf = new byte[10];

                if ((Response.Length != 4) && (Message.Length != 4))
                {
                    throw new XFEInstrumentControllerException("Bad message length. Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
                }

                MakeMessage(Board, Message, outbuf);
                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("MultiSendAndGet Thread: " + Thread.CurrentThread.ManagedThreadId.ToString());
                    string GetSenderName = new System.Diagnostics.StackTrace().GetFrames()[1].ToString();
                    _FileWriter.WriteLine("Sender : " + GetSenderName);
                }

                // First frame: SendMessage sets the busy flag, and this receive leaves it set.
                if (Index == 0)
                {
                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < outbuf.Count(); i++)
                        {
                            hexDump = hexDump + outbuf[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Sending 1: " + hexDump);
                    }
                    SendMessage(outbuf);

                    if (ReceiveMessage(Response, false))
                    {
                        if (ThrowException)
                        {
                            if (_FileWriter != null)
                            {
                                _FileWriter.WriteLine("Communication Error. Command: " + Message[0].ToString());
                            }
                            throw new XFEInstrumentControllerException("Communication Error Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.CommunicationError);
                        }
                        return true;
                    }

                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < Response.Count(); i++)
                        {
                            hexDump = hexDump + Response[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Receiving 1: " + hexDump);
                    }
                }
                else if (Index == -1)
                {
                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < outbuf.Count(); i++)
                        {
                            hexDump = hexDump + outbuf[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Sending last: " + hexDump);
                    }
                    SendMessage(outbuf, false);

                    if (ReceiveMessage(Response, false, true))
                    {
                        if (ThrowException)
                        {
                            if (_FileWriter != null)
                            {
                                _FileWriter.WriteLine("Communication Error. Command: " + Message[0].ToString());
                            }
                            throw new XFEInstrumentControllerException("Communication Error Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.CommunicationError);
                        }
                        return true;
                    }

                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < Response.Count(); i++)
                        {
                            hexDump = hexDump + Response[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Receiving last: " + hexDump);
                    }
                }
                else
                {
                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < outbuf.Count(); i++)
                        {
                            hexDump = hexDump + outbuf[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Sending: " + hexDump);
                    }

                    SendMessage(outbuf, false);
                    if (ReceiveMessage(Response, false))
                    {
                        if (_FileWriter != null)
                        {
                            _FileWriter.WriteLine("MultiSendAndGet failed");
                            _FileWriter.WriteLine(" ");
                        }

                        if (ThrowException)
                        {
                            if (_FileWriter != null)
                            {
                                _FileWriter.WriteLine("Communication Error. Command: " + Message[0].ToString());
                            }
                            throw new XFEInstrumentControllerException("Communication Error Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.CommunicationError);
                        }
                        return true;
                    }
                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < Response.Count(); i++)
                        {
                            hexDump = hexDump + Response[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Receiving: " + hexDump);
                    }

                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("MultiSendAndGet Success");
                        _FileWriter.WriteLine(" ");
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Single-attempt exchange whose 24-byte reply is read by ReceiveLongMessage; a failure
        /// always throws. In simulation it returns and leaves Response unchanged.
        /// </summary>
        public void SendAndGetLong(BoardAddress Board, byte[] Message, byte[] Response)
        {
            using (new MarkEntryExit(string.Format("SendAndGetLong ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                if (_SimulationMode)
                {
                    return;
                }

                var outbuf = new byte[10];

                if ((Response.Length != 24) && (Message.Length != 4))
                {
                    throw new XFEInstrumentControllerException("Bad message length Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
                }

                MakeMessage(Board, Message, outbuf);
                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("SendAndGetLong ThreadID: " + Thread.CurrentThread.ManagedThreadId.ToString());
                    string GetSenderName = new System.Diagnostics.StackTrace().GetFrames()[1].ToString();
                    _FileWriter.WriteLine("Sender : " + GetSenderName);
                    var hexDump = " ";

                    for (int i = 0; i < outbuf.Count(); i++)
                    {
                        hexDump = hexDump + outbuf[i].ToString("X") + " ";
                    }
                    _FileWriter.WriteLine("Sending: " + hexDump);
                }

                SendMessage(outbuf);

                // The receive clears the busy flag on both outcomes, so a throw here does not
                // leave it set.
                if (ReceiveLongMessage(Response))
                {
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("SendAndGetLong failed");
                        _FileWriter.WriteLine(" ");
                    }
                    throw new XFEInstrumentControllerException("Communication Error Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.CommunicationError);
                }
                if (_FileWriter != null)
                {
                    var hexDump = " ";

                    for (int i = 0; i < Response.Count(); i++)
                    {
                        hexDump = hexDump + Response[i].ToString("X") + " ";
                    }
                    _FileWriter.WriteLine("Receiving: " + hexDump);
                }

                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("SendAndGetLong Success");
                    _FileWriter.WriteLine(" ");
                }
            }
        }

        /// <summary>
        /// Single attempt whose reply length ReceiveVariableMessage takes from Response.Length; a
        /// failure always throws.
        /// </summary>
        public void SendAndGetVariable(BoardAddress Board, byte[] Message, byte[] Response)
        {
            using (new MarkEntryExit(string.Format("SendAndGetVariable ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                if (_SimulationMode)
                {
                    return;
                }

                var outbuf = new byte[10];

                if ((Response.Length != 24) && (Message.Length != 4))
                {
                    throw new XFEInstrumentControllerException("Bad message length Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
                }

                MakeMessage(Board, Message, outbuf);
                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("SendAndGetVariable Thread: " + Thread.CurrentThread.ManagedThreadId.ToString());
                    string GetSenderName = new System.Diagnostics.StackTrace().GetFrames()[1].ToString();
                    _FileWriter.WriteLine("Sender : " + GetSenderName);
                    var hexDump = " ";

                    for (int i = 0; i < outbuf.Count(); i++)
                    {
                        hexDump = hexDump + outbuf[i].ToString("X") + " ";
                    }
                    _FileWriter.WriteLine("Sending: " + hexDump);
                }
                SendMessage(outbuf);

                if (ReceiveVariableMessage(Response))
                {
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("SendAndGetVariable Failed");
                        _FileWriter.WriteLine(" ");
                    }
                    throw new XFEInstrumentControllerException("Communication Error Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.CommunicationError);
                }

                if (_FileWriter != null)
                {
                    var hexDump = " ";

                    for (int i = 0; i < Response.Count(); i++)
                    {
                        hexDump = hexDump + Response[i].ToString("X") + " ";
                    }
                    _FileWriter.WriteLine("Receiving: " + hexDump);
                }

                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("SendAndGetVariable Success");
                    _FileWriter.WriteLine(" ");
                }
            }
        }

        /// <summary>
        /// Single attempt with a ten-byte reply payload inside a sixteen-byte frame; a failure
        /// always throws. GetEOFirmwarePartNumber uses it for the XfSt query.
        /// </summary>
        public void SendAndGetMedium(BoardAddress Board, byte[] Message, byte[] Response)
        {
            using (new MarkEntryExit(string.Format("SendAndGetMedium ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                if (_SimulationMode)
                {
                    return;
                }

                var outbuf = new byte[10];

                if ((Response.Length != 10) && (Message.Length != 4))
                {
                    throw new XFEInstrumentControllerException("Bad message length Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
                }

                MakeMessage(Board, Message, outbuf);
                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("SendAndGetMedium Thread: " + Thread.CurrentThread.ManagedThreadId.ToString());
                    var hexDump = " ";

                    for (int i = 0; i < outbuf.Count(); i++)
                    {
                        hexDump = hexDump + outbuf[i].ToString("X") + " ";
                    }
                    _FileWriter.WriteLine("Sending: " + hexDump);
                }

                SendMessage(outbuf);

                if (ReceiveMediumMessage(Response))
                {
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("SendAndGetMedium Failed");
                        _FileWriter.WriteLine(" ");
                    }
                    throw new XFEInstrumentControllerException("Communication Error Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.CommunicationError);
                }
                if (_FileWriter != null)
                {
                    var hexDump = " ";

                    for (int i = 0; i < Response.Count(); i++)
                    {
                        hexDump = hexDump + Response[i].ToString("X") + " ";
                    }
                    _FileWriter.WriteLine("Receiving: " + hexDump);
                }

                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("SendAndGetMedium Success");
                    _FileWriter.WriteLine(" ");
                }
            }
        }


        /// <summary>
        /// Sends a four-byte command with SendAndGet's retry rules but discards the reply, and it
        /// always throws when the final attempt fails. In simulation SendMessage writes nothing and
        /// the loop ends before any receive, so the call succeeds.
        /// </summary>
        public void Send(BoardAddress Board, byte[] Message)
        {
            using (new MarkEntryExit(string.Format("Send ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                var outbuf = new byte[10];
                var Response = new byte[4];

                if (Message.Length != 4)
                {
                    throw new XFEInstrumentControllerException("Bad message length Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
                }

                MakeMessage(Board, Message, outbuf);
                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("Send Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString());
                    string GetSenderName = new System.Diagnostics.StackTrace().GetFrames()[1].ToString();
                    _FileWriter.WriteLine("Sender : " + GetSenderName);
                }

                var failed = false;
                for (int x = 0; x < ControllerCommunication.MAX_RETRIES; x++)
                {
                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < outbuf.Count(); i++)
                        {
                            hexDump = hexDump + outbuf[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Sending: " + hexDump);
                    }
                    SendMessage(outbuf);

                    var fail = false;
                    if (_SimulationMode) break;
                    if (x == ControllerCommunication.MAX_RETRIES - 1)
                    {
                        fail = true;
                    }
                    // Busy is set and cleared on each attempt, just as in SendAndGet.
                    if (ReceiveMessage(Response, true, fail))
                    {
                        failed = true;
                        if (_FileWriter != null)
                        {
                            _FileWriter.WriteLine("Send Failure");
                        }

                        var retry = true;
                        foreach (var r in ControllerCommunication.DoNotRetry)
                        {
                            if (outbuf[3] == r)
                            {
                                retry = false;

                                break;
                            }
                        }
                        if (x == ControllerCommunication.MAX_RETRIES - 1)
                        {
                            retry = false;
                        }
                        if (!retry)
                        {
                            break;
                        }
                        failed = false;

                        var sb = new StringBuilder();
                        sb.Append(string.Format("SendAndGet Retry {0} Message", x));
                        for (int i = 0; i < outbuf.Length; i++)
                        {
                            sb.Append(string.Format(" {0}", outbuf[i]));
                        }
                        sb.AppendLine();
                    }
                    else
                    {
                        if (_FileWriter != null)
                        {
                            var hexDump = " ";

                            for (int i = 0; i < Response.Count(); i++)
                            {
                                hexDump = hexDump + Response[i].ToString("X") + " ";
                            }
                            _FileWriter.WriteLine("Receiving: " + hexDump);
                        }
                        failed = false;
                        break;
                    }
                }

                if (failed)
                {
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("Send Failled");
                        _FileWriter.WriteLine(" ");
                    }

                    throw new XFEInstrumentControllerException("Communication Error. Command: " + _LastCommand.ToString() + " : " + _LastCommand2.ToString(), XFEInstrumentControllerExceptionType.CommunicationError);
                }

                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("Send Success");
                    _FileWriter.WriteLine(" ");
                }
            }
        }

        /// <summary>
        /// Retrying send of a NumBytes payload in a long frame, expecting a four-byte reply. The
        /// DoNotRetry check still looks at frame byte 3, the first payload byte.
        /// </summary>
        public void SendLong(BoardAddress Board, byte[] Message, int NumBytes)
        {
            using (new MarkEntryExit(string.Format("Send ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                if (_SimulationMode)
                {
                    return;
                }

                var outbuf = new byte[NumBytes + 6];
                var Response = new byte[4];

                if (Message.Length != NumBytes)
                {
                    throw new XFEInstrumentControllerException("Bad message length Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
                }

                MakeLongMessage(Board, Message, NumBytes, outbuf);
                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("SendLong Thread: " + Thread.CurrentThread.ManagedThreadId.ToString());
                    string GetSenderName = new System.Diagnostics.StackTrace().GetFrames()[1].ToString();
                    _FileWriter.WriteLine("Sender : " + GetSenderName);
                }

                var failed = false;
                for (int x = 0; x < ControllerCommunication.MAX_RETRIES; x++)
                {
                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < outbuf.Count(); i++)
                        {
                            hexDump = hexDump + outbuf[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Sending: " + hexDump);
                    }
                    // The frame length passed on is the payload plus the six framing bytes.
                    SendLongMessage(outbuf, NumBytes + 6);

                    var fail = false;
                    if (x == ControllerCommunication.MAX_RETRIES - 1)
                    {
                        fail = true;
                    }
                    if (ReceiveMessage(Response, true, fail))
                    {
                        if (_FileWriter != null)
                        {
                            _FileWriter.WriteLine("Faillure");
                        }
                        failed = true;

                        var retry = true;
                        foreach (var r in ControllerCommunication.DoNotRetry)
                        {
                            if (outbuf[3] == r)
                            {
                                retry = false;

                                break;
                            }
                        }
                        if (x == ControllerCommunication.MAX_RETRIES - 1)
                        {
                            retry = false;
                        }
                        if (!retry)
                        {
                            break;
                        }
                        failed = false;

                        var sb = new StringBuilder();
                        sb.Append(string.Format("SendAndGet Retry {0} Message", x));
                        for (int i = 0; i < outbuf.Length; i++)
                        {
                            sb.Append(string.Format(" {0}", outbuf[i]));
                        }
                        sb.AppendLine();
                    }
                    else
                    {
                        if (_FileWriter != null)
                        {
                            var hexDump = " ";

                            for (int i = 0; i < Response.Count(); i++)
                            {
                                hexDump = hexDump + Response[i].ToString("X") + " ";
                            }
                            _FileWriter.WriteLine("Receiving: " + hexDump);
                        }

                        failed = false;
                        break;
                    }
                }

                if (failed)
                {
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("SendLong Failed");
                        _FileWriter.WriteLine(" ");
                    }

                    throw new XFEInstrumentControllerException("Communication Error. Command: " + _LastCommand.ToString() + " : " + _LastCommand2.ToString(), XFEInstrumentControllerExceptionType.CommunicationError);
                }

                if (_FileWriter != null)
                {
                    _FileWriter.WriteLine("SendLong Success");
                    _FileWriter.WriteLine(" ");
                }
            }
        }

        /// <summary>
        /// One-way send: a single frame with no reply read, no retry and no busy flag. The lock is
        /// taken only inside SendMessage.
        /// </summary>
        public void LoaderSend(BoardAddress Board, byte[] Message)
        {
            if (_SimulationMode)
            {
                return;
            }

            var outbuf = new byte[10];
            var Response = new byte[4];

            if (Message.Length != 4)
            {
                throw new XFEInstrumentControllerException("Bad message length Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
            }

            MakeMessage(Board, Message, outbuf);

            SendMessage(outbuf, false);
        }

        /// <summary>
        /// One frame of a multi-frame send. Index 0 is the first frame and sets the busy flag, -1
        /// is the last and its receive clears the flag, and any other value is a middle frame. The
        /// reply is read and discarded, and a missing or refused reply always throws.
        /// StoreInboundIEEE754Float calls it with 0, 1 and -1 in that order.
        /// </summary>
        public void MultiSend(BoardAddress Board, int Index, byte[] Message)
        {
            using (new MarkEntryExit(string.Format("MultiSend ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                if (_SimulationMode)
                {
                    return;
                }

                var outbuf = new byte[10];
                var Response = new byte[4];

                if (Message.Length != 4)
                {
                    throw new XFEInstrumentControllerException("Bad message length Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
                }

                MakeMessage(Board, Message, outbuf);
                if (Index == 0)
                {
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("MultiSend ThreadID: " + Thread.CurrentThread.ManagedThreadId.ToString());
                        string GetSenderName = new System.Diagnostics.StackTrace().GetFrames()[1].ToString();
                        _FileWriter.WriteLine("Sender : " + GetSenderName);

                        var hexDump = " ";

                        for (int i = 0; i < outbuf.Count(); i++)
                        {
                            hexDump = hexDump + outbuf[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Sending first: " + hexDump);
                    }
                    SendMessage(outbuf);

                    if (ReceiveMessage(Response, false))
                    {
                        if (_FileWriter != null)
                        {
                            _FileWriter.WriteLine("Communication Error. Command: ReceiveMessage " + Message[0].ToString());
                        }
                        throw new XFEInstrumentControllerException("Communication Error Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.CommunicationError);
                    }
                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < Response.Count(); i++)
                        {
                            hexDump = hexDump + Response[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Receiving first: " + hexDump);
                    }
                }
                else if (Index == -1)
                {
                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < outbuf.Count(); i++)
                        {
                            hexDump = hexDump + outbuf[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Sending last: " + hexDump);
                    }

                    SendMessage(outbuf, false);
                    if (ReceiveMessage(Response, true, true))
                    {
                        if (_FileWriter != null)
                        {
                            _FileWriter.WriteLine("Communication Error. Command: ReceiveMessage " + Message[0].ToString());
                        }
                        throw new XFEInstrumentControllerException("Communication Error Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.CommunicationError);
                    }

                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < Response.Count(); i++)
                        {
                            hexDump = hexDump + Response[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Receiving last: " + hexDump);
                    }
                }
                else
                {
                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < outbuf.Count(); i++)
                        {
                            hexDump = hexDump + outbuf[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Sending: " + hexDump);
                    }

                    SendMessage(outbuf, false);
                    if (ReceiveMessage(Response, false, true))
                    {
                        if (_FileWriter != null)
                        {
                            _FileWriter.WriteLine("MultiSend Failled");
                            _FileWriter.WriteLine(" ");
                        }
                        throw new XFEInstrumentControllerException("Communication Error Command: " + Message[0].ToString(), XFEInstrumentControllerExceptionType.CommunicationError);
                    }
                    if (_FileWriter != null)
                    {
                        var hexDump = " ";

                        for (int i = 0; i < Response.Count(); i++)
                        {
                            hexDump = hexDump + Response[i].ToString("X") + " ";
                        }
                        _FileWriter.WriteLine("Receiving: " + hexDump);
                    }

                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("MultiSend Success");
                        _FileWriter.WriteLine(" ");
                    }
                }
            }
        }

        /// <summary>
        /// Waits up to 50 polls of COM_WAIT_MS for exactly 30 bytes and copies the 24 payload bytes
        /// from offset 3. It returns true on timeout and clears the busy flag on both outcomes.
        /// </summary>
        public bool ReceiveLongMessage(byte[] Response)
        {
            using (new MarkEntryExit(string.Format("ReceiveLongMessage ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                if (_SimulationMode)
                {
                    return false;
                }

                var inbuf = new byte[30];
                if (Response.Length != 24)
                {
                    throw new XFEInstrumentControllerException("Bad message length Command: " + _LastCommand.ToString() + " : " + _LastCommand2.ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
                }

                int count = 0;
                _waitHandle.Reset();
                while ((_serialPort.BytesToRead != 30) && (count != 50))
                {
                    _waitHandle.WaitOne(ControllerCommunication.COM_WAIT_MS);
                    count++;
                }
                if (_serialPort.BytesToRead != 30)
                {
                    _busy = false;
                    ControllerCommunication.BusyThread = 0;
                    return true;
                }
                _serialPort.Read(inbuf, 0, 30);
                Array.ConstrainedCopy(inbuf, 3, Response, 0, 24);

                _busy = false;
                ControllerCommunication.BusyThread = 0;
                return false;
            }
        }

        /// <summary>
        /// The frame length is Response.Length + 6, read into a 256-byte buffer, so Response can
        /// hold at most 250 bytes; a 24-byte Response, for example, waits for 30 bytes. It returns
        /// true on timeout and clears the busy flag on both outcomes.
        /// </summary>
        public bool ReceiveVariableMessage(byte[] Response)
        {
            using (new MarkEntryExit(string.Format("ReceiveVariableMessage ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                if (_SimulationMode)
                {
                    return false;
                }

                var inbuf = new byte[256];

                var ReadBytes = Response.Length + 6;

                int count = 0;
                _waitHandle.Reset();
                while ((_serialPort.BytesToRead != ReadBytes) && (count != 50))
                {
                    _waitHandle.WaitOne(ControllerCommunication.COM_WAIT_MS);
                    count++;
                }
                if (_serialPort.BytesToRead != ReadBytes)
                {
                    _busy = false;
                    ControllerCommunication.BusyThread = 0;
                    return true;
                }
                _serialPort.Read(inbuf, 0, ReadBytes);
                Array.ConstrainedCopy(inbuf, 3, Response, 0, Response.Length);

                _busy = false;
                ControllerCommunication.BusyThread = 0;
                return false;
            }
        }

        /// <summary>
        /// Waits for exactly 16 bytes and copies the 10 payload bytes from offset 3. On timeout it
        /// first reads up to 17 buffered bytes off the port and then reports failure.
        /// </summary>
        public bool ReceiveMediumMessage(byte[] Response)
        {
            using (new MarkEntryExit(string.Format("ReceiveMediumMessage ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                if (_SimulationMode)
                {
                    return false;
                }

                var inbuf = new byte[16];
                var inbuf2 = new byte[17];
                if (Response.Length != 10)
                {
                    throw new XFEInstrumentControllerException("Bad message length Command: " + _LastCommand.ToString() + " : " + _LastCommand2.ToString(), XFEInstrumentControllerExceptionType.BadMessageLength);
                }

                int count = 0;
                _waitHandle.Reset();
                while ((_serialPort.BytesToRead != 16) && (count != 50))
                {
                    _waitHandle.WaitOne(ControllerCommunication.COM_WAIT_MS);
                    count++;
                }
                if (_serialPort.BytesToRead != 16)
                {
                    _busy = false;
                    ControllerCommunication.BusyThread = 0;
                    _serialPort.Read(inbuf2, 0, 17);
                    return true;
                }
                _serialPort.Read(inbuf, 0, 16);
                Array.ConstrainedCopy(inbuf, 3, Response, 0, 10);

                _busy = false;
                ControllerCommunication.BusyThread = 0;
                return false;
            }
        }

        /// <summary>
        /// Sends one text line of firmware as a single frame. The frame holds SOM, the board, a
        /// length byte, command 0xFB, the line length in two bytes, the line's characters, a CRC
        /// over bytes 1 to 5 + length, and then EOM. It returns true on failure and false on
        /// success or in simulation.
        /// </summary>
        public bool SendFirmwareLine(BoardAddress Board, string Line)
        {
            var message = new byte[1101];
            message[0] = _SOM;
            message[1] = Convert.ToByte((int)Board);

            // The DCM board gets the fixed 99 in byte 2. Other boards get the line length plus 3,
            // which Convert.ToByte rejects with an OverflowException above 255, so those lines can
            // have at most 252 characters.
            if (Board == BoardAddress.Board_DCM)
            {
                message[2] = 99;
            }
            else
            {
                message[2] = Convert.ToByte(Line.Length + 3);
            }

            message[3] = 0xFB;
            message[4] = BitHelper.HiByte((short)Line.Length);
            message[5] = BitHelper.LoByte((short)Line.Length);

            var cnt = 6;
            // Each character must fit in one byte or Convert.ToByte throws. The 1101-byte buffer
            // holds lines of up to 1092 characters.
            for (int i = 0; i < Line.Length; i++)
            {
                byte temp = Convert.ToByte(Line[i]);
                message[cnt] = temp;
                cnt++;
            }

            // For a 10-character line the data sits in bytes 6 to 15. The CRC covers bytes 1 to 15
            // and goes into bytes 16 and 17, EOM is byte 18, and cnt ends at 18, so cnt + 1 = 19
            // bytes are sent.
            Initcrc16();
            for (int i = 1; i <= 5 + Line.Length; i++)
            {
                Updatecrc16(message[i]);
            }

            message[cnt] = _crc16hi;
            cnt++;
            message[cnt] = _crc16lo;
            cnt++;
            message[cnt] = _EOM;

            if (_FileWriter != null)
            {
                _FileWriter.WriteLine("Send Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString());
                string GetSenderName = new System.Diagnostics.StackTrace().GetFrames()[1].ToString();
                _FileWriter.WriteLine("Sender : " + GetSenderName);
            }

            if (_FileWriter != null)
            {
                var hexDump = " ";

                for (int i = 0; i <= cnt; i++)
                {
                    hexDump = hexDump + message[i].ToString("X") + " ";
                }
                _FileWriter.WriteLine("Sending: " + hexDump);
            }

            // In simulation the frame is built and recorded but not sent.
            if (this.SimulationMode)
            {
                return false;
            }
            // Failures, including the throw below, are caught and returned as true. A reply whose
            // first byte is non-zero also counts as failure.
            try
            {
                SendLongMessage(message, cnt + 1);

                var response = new byte[4];
                if (ReceiveMessage(response, false, true))
                {
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("Communication Error. Command: SendFirmwareLine ");
                    }
                    throw new XFEInstrumentControllerException("Communication Error Command: SendFirmwareLine", XFEInstrumentControllerExceptionType.CommunicationError);
                }

                if (response[0] != 0)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Binary variant: sends NumToSend bytes from data starting at StartIndex, always to
        /// address 9 with command 0xF5 and header bytes 2 and 0. The frame is built, recorded and
        /// answered exactly as in the text variant. data must hold at least StartIndex + NumToSend
        /// items, and NumToSend can be at most 1092.
        /// </summary>
        public bool SendFirmwareLine(BoardAddress Board, List<byte> data, int StartIndex, int NumToSend)
        {
            var message = new byte[1101];
            message[0] = _SOM;
            message[1] = Convert.ToByte(9);

            message[2] = 99;

            TraceHelper.WriteDebug("SendingFirmwareLine;");

            message[3] = 0xf5;
            message[4] = 2;
            message[5] = 0;

            var cnt = 6;
            for (int i = 0; i < NumToSend; i++)
            {
                message[cnt] = data[StartIndex + i];
                cnt++;
            }

            Initcrc16();
            for (int i = 1; i <= 5 + NumToSend; i++)
            {
                Updatecrc16(message[i]);
            }

            message[cnt] = _crc16hi;
            cnt++;
            message[cnt] = _crc16lo;
            cnt++;
            message[cnt] = _EOM;

            if (_FileWriter != null)
            {
                _FileWriter.WriteLine("Send Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString());
                string GetSenderName = new System.Diagnostics.StackTrace().GetFrames()[1].ToString();
                _FileWriter.WriteLine("Sender : " + GetSenderName);
            }

            if (_FileWriter != null)
            {
                var hexDump = " ";

                for (int i = 0; i <= cnt; i++)
                {
                    hexDump = hexDump + message[i].ToString("X") + " ";
                }
                _FileWriter.WriteLine("Sending: " + hexDump);
            }

            if (this.SimulationMode)
            {
                return false;
            }
            try
            {
                SendLongMessage(message, cnt + 1);

                var response = new byte[4];
                if (ReceiveMessage(response, false, true))
                {
                    if (_FileWriter != null)
                    {
                        _FileWriter.WriteLine("Communication Error. Command: SendFirmwareLine ");
                    }
                    throw new XFEInstrumentControllerException("Communication Error Command: SendFirmwareLine", XFEInstrumentControllerExceptionType.CommunicationError);
                }

                if (response[0] != 0)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a serial number to a model from its first two digits after leading zeros are
        /// removed; "0045123" gives "45" and so Xfp96. Shorter or unknown prefixes give NoHardware,
        /// and both 43 and 44 map to XfSt.
        /// </summary>
        public InstrumentDescriptor InstrumentDescriptorFromSerial(string serial)
        {
            var instrDescriptor = InstrumentDescriptor.InstrumentDescriptorNoHardware;

            // A null serial throws here, because TrimStart is called on it.
            var cleanSerial = serial.TrimStart(new[] { '0' });

            if (cleanSerial.Length < 2)
            {
                return instrDescriptor;
            }

            var instrVersionString = cleanSerial.Substring(0, 2);

            switch (instrVersionString)
            {
                case "46":
                    instrDescriptor = InstrumentDescriptor.InstrumentDescriptorXfp24;
                    break;
                case "45":
                    instrDescriptor = InstrumentDescriptor.InstrumentDescriptorXfp96;
                    break;
                case "44":
                    instrDescriptor = InstrumentDescriptor.InstrumentDescriptorXfSt;
                    break;
                case "43":
                    instrDescriptor = InstrumentDescriptor.InstrumentDescriptorXfSt;
                    break;
                case "42":
                    instrDescriptor = InstrumentDescriptor.InstrumentDescriptorXfe24;
                    break;
                case "41":
                    instrDescriptor = InstrumentDescriptor.InstrumentDescriptorXfe96;
                    break;
            }
            return instrDescriptor;
        }
    }
}
