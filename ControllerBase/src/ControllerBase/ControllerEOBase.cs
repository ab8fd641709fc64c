/*
 * Drives the instrument's electro-optical boards over the XFE communication link and keeps a
 * per-board cache of LED level, gain and on/off state. Each hardware method builds a four-byte
 * request whose first byte differs per operation. It checks that
 * ControllerMonitoring.XFECommunication is connected, then sends the request, or sends it and
 * reads a reply. Any send failure becomes a CommunicationError exception. The 8-row by 12-column
 * LED grid is flattened to index Row*12+Column in the 96-wide caches, whose first index is the
 * board's numeric value minus one. Construction talks to the boards, so the link must already be
 * up, and virtual members near the end supply the default analyte-to-board mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Instrument;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
using System.Threading;
using ElvaVio.Util;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ControllerBase
{
    /// <summary>
    /// Derived controllers inherit from this base. The virtual members supply the layout and
    /// analyte mapping, and the constructor already calls several of them through Init.
    /// </summary>
    public abstract class ControllerEOBase : IControllerEO
    {
        #region Fields

        /// <summary>
        /// Provides the communication link and BitStatus; every hardware call in this class reaches
        /// a board through its XFECommunication.
        /// </summary>
        private IControllerMonitoring _controllerMonitoring;

        /// <summary>
        /// Manual-reset handle that this class only resets and waits on and never sets. Each
        /// WaitOne call therefore acts as a timed pause: 20 ms between busy polls and 100 ms after
        /// offset DAC traffic.
        /// </summary>
        private EventWaitHandle _waitHandle;
        /// <summary>
        /// Starts at 1 for every LED. SetLEDGainValue writes it and GetLEDGainValue reads it; no
        /// method in this class sends it to a board.
        /// </summary>
        private int[,] _GainValues;              //* High gain LED Diodes, by EO board (0,1), by EO address (0->95)   
        /// <summary>
        /// Starts at 3000 per LED. SetLEDValue writes it before sending, and SetLEDStatus uses it
        /// as the column DAC level when an LED turns on.
        /// </summary>
        private long[,] _LEDValues;              //* value last sent to DAC
        /// <summary>
        /// Cache only, never read back from a board. When an LED turns on, the rest of its column
        /// is marked off here.
        /// </summary>
        private bool[,] _LEDStatus;              //* LED Status (on/off)
        /// <summary>
        /// The first index is the acquisition number minus one, sized to the larger of the number
        /// of analytes and 6, because EnableLEDForAcquisition accepts acquisitions 1..6.
        /// </summary>
        private bool[,] _LEDMask;                      //* Mask that applies to all LEDs that are enable for a particular sample 
        /// <summary>
        /// Filled with 10000 for every board channel by InitArrays.
        /// </summary>
        private long[,] _sHighGain;
        private int _numEOBoards;
        /// <summary>
        /// The per-analyte layout comes from the derived controller. Rows times columns gives
        /// NumWellsPerAnalyte, and a product of 8 makes several methods skip board traffic.
        /// </summary>
        private int _numRowsPerAnalyte;
        private int _numColumnsPerAnalyte;
        private int _numChannelsPerAnalyte;
        private double _minimumFirmware;

        #endregion

        /// <summary>
        /// Holds the reference gain list; SaveReferenceGainsToService persists it through this
        /// service.
        /// </summary>
        private IConfigurationService _configurationService { get; set; }
        /// <summary>
        /// The as-cast yields null when the service holds a different configuration type, and every
        /// ReferenceGains access through this property would then throw NullReferenceException.
        /// </summary>
        private XfeConfigurationData instrumentConfigurationData { get { return _configurationService.InstrumentConfigurationData as XfeConfigurationData; } }


        #region Constructor

        /// <summary>
        /// All fields must be assigned before Init runs, because Init reads the board count and the
        /// configuration service and sends commands to the boards. It throws LostCommunication if
        /// the link is not connected yet. Init also calls virtual members such as
        /// GetAvailableAnalytes and MapBoard, and these overrides run before the derived class's
        /// own constructor body.
        /// </summary>
        public ControllerEOBase(int NumEOBoards,
            int NumRowsPerAnalyte,
            int NumColumnsPerAnalyte,
            int NumChannelsPerAnalyte,
            IControllerMonitoring InstMonitoring,
            IConfigurationService configurationService)
        {
            _controllerMonitoring = InstMonitoring;
            _configurationService = configurationService;
            _numEOBoards = NumEOBoards;
            _numRowsPerAnalyte = NumRowsPerAnalyte;
            _numColumnsPerAnalyte = NumColumnsPerAnalyte;
            _numChannelsPerAnalyte = NumChannelsPerAnalyte;
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            Init();
        }
        #endregion

        #region Constructor Private Methods
        /// <summary>
        /// Sets up the caches first, then pushes reference gains, then rewrites the offsets; the
        /// last two steps communicate with the boards.
        /// </summary>
        private void Init()
        {
            InitArrays();
            InitReferenceGains();
            InitOffsets();
        }

        /// <summary>
        /// Resets every cache to its start values. The mask gets as many rows as there are analytes
        /// or 6, whichever is larger, so the default two analytes give 6 rows of 96.
        /// </summary>
        private void InitArrays()
        {
            if (_LEDMask != null)
            {
                _LEDMask = null;
            }
            if (_LEDStatus != null)
            {
                _LEDStatus = null;
            }
            if (_LEDMask != null)
            {
                _LEDMask = null;
            }
            if (_sHighGain != null)
            {
                _sHighGain = null;
            }
            _GainValues = new int[(_numEOBoards), 96];
            _LEDValues = new long[(_numEOBoards), 96];
            _LEDStatus = new bool[(_numEOBoards), 96];
            // GetAvailableAnalytes is virtual, so this count comes from the derived controller.
            int NumAnalytes = GetAvailableAnalytes().Count;
            _LEDMask = new bool[Math.Max(NumAnalytes, 6), 96];
            _sHighGain = new long[(_numEOBoards), 96];

            for (int Board = 0; Board < _numEOBoards; Board++)
            {
                for (int channel = 0; channel < 96; channel++)
                {
                    _GainValues[Board, channel] = 1;
                    _LEDValues[Board, channel] = 3000;
                    _LEDStatus[Board, channel] = false;
                    _sHighGain[Board, channel] = 10000;
                }
            }

            // Only the first NumAnalytes mask rows are cleared here, but a new bool array already
            // starts all false, so any rows beyond that are false as well.
            for (int Analyte = 0; Analyte < NumAnalytes; Analyte++)
            {
                for (int channel = 0; channel < 96; channel++)
                    _LEDMask[Analyte, channel] = false;
            }

            TraceHelper.WriteInfo("InitArrays; Completed NumEOBoards = {0} NumAnalytes = {1}", _numEOBoards, NumAnalytes);
        }

        private void InitReferenceGains()
        {
            // The return value is not used here.
            LoadReferenceGainsFromService();
            TraceHelper.WriteInfo("InitReferenceGains; Completed");
        }

        /// <summary>
        /// For every channel of every available analyte, reads the high-gain offset from the board
        /// and writes the same value back. GetHighGainOffset returns 0 when its read fails, so a
        /// failed read writes 0 to that channel. Each read and each write pauses for 100 ms. With 2
        /// analytes of 12 channels this takes at least 48 x 100 ms = 4.8 s.
        /// </summary>
        public void InitOffsets()
        {
            foreach (var Analyte in GetAvailableAnalytes())
            {
                var Board = MapBoard(Analyte);
                for (int i = 0; i < _numChannelsPerAnalyte; i++)
                {
                    // With the default mapping the channel order is reversed, so i = 0 addresses
                    // board channel 11. The result of SetHighGainOffset is ignored.
                    long Offset = GetHighGainOffset(Board, MapChannelOnBoard(Analyte, i));
                    SetHighGainOffset(Board, MapChannelOnBoard(Analyte, i), Offset);
                }
            }
            TraceHelper.WriteInfo("InitOffsets; Completed");
        }
        #endregion

        #region Constructor Public Methods

        public double MinimumFirmware
        {
            get { return _minimumFirmware; }
            set { _minimumFirmware = value; }
        }

        public int NumEOBoards
        {
            get
            {
                return _numEOBoards;
            }
        }

        public int NumChannelsPerAnalyte
        {
            get
            {
                return _numChannelsPerAnalyte;
            }
        }

        public int NumRowsPerAnalyte
        {
            get
            {
                return _numRowsPerAnalyte;
            }
        }

        public int NumColumnsPerAnalyte
        {
            get
            {
                return _numColumnsPerAnalyte;
            }
        }

        /// <summary>
        /// A product of 8 makes EnableLEDForAcquisition and SetLED_DAC return without sending, and
        /// makes GetEOConfiguration report NoEO.
        /// </summary>
        public int NumWellsPerAnalyte
        {
            get
            {
                return _numRowsPerAnalyte * _numColumnsPerAnalyte;
            }
        }

        public IControllerMonitoring ControllerMonitoring
        {
            get { return _controllerMonitoring; }
        }

        /// <summary>
        /// The busy flag is BitStatus applied to position 1 of the fourth reply byte. Any exception
        /// in the try block is replaced by a CommunicationError exception, so the original cause is
        /// not passed on.
        /// </summary>
        public bool GetEOBoardBusy(BoardAddress Board)
        {
            bool Result = false;

            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetEOBoardBusy)", XFEInstrumentControllerExceptionType.LostCommunication);

            // The request carries no arguments; the remaining three bytes stay zero.
            byte[] Send = new byte[] { 0x01, 0x00, 0x00, 0x00 };
            byte[] Return = new byte[4];

            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(Board, Send, Return, true);

                Result = ControllerMonitoring.BitStatus(1, Return[3]);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetEOBoardBusy)", XFEApplicationExceptionType.CommunicationError);
            }

            return Result;
        }

        /// <summary>
        /// Channel must be 0 to 11 and goes in the last request byte. The result is
        /// BitHelper.MakeLong applied to reply bytes 3 and 2.
        /// </summary>
        public long GetHighGainPINDiodeData(BoardAddress Board, int Channel)
        {
            long Result = 0;
            if ((Channel < 0) || (Channel > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (GetHighGainPINDiodeData)", XFEApplicationExceptionType.InvalidParameter);
            }

            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetHighGainPINDiodeData)", XFEInstrumentControllerExceptionType.LostCommunication);

            byte[] Send = new byte[] { 0x02, 0x00, 0x00, 0x00 };
            byte[] Return = new byte[4];


            Send[3] = (byte)Channel;
            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(Board, Send, Return, true);
                Result = BitHelper.MakeLong(Return[3], Return[2]);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetHighGainPINDiodeData)", XFEApplicationExceptionType.CommunicationError);
            }

            return Result;
        }

        /// <summary>
        /// Accepts only channels 0 and 1. One reply carries both readings: element 0 comes from
        /// reply bytes 3 and 2, element 1 from bytes 1 and 0. The list starts with two zeros, but a
        /// failed send throws instead of returning them.
        /// </summary>
        public virtual List<long> GetHighGainAndReferencePINDiodeData(BoardAddress Board, int Channel)
        {
            List<long> Result = new List<long>();
            Result.Add(0);
            Result.Add(0);
            if ((Channel < 0) || (Channel > 1))
            {
                throw new XFEApplicationException("Invalid Parameter (GetHighGainPINDiodeData)", XFEApplicationExceptionType.InvalidParameter);
            }

            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetHighGainPINDiodeData)", XFEInstrumentControllerExceptionType.LostCommunication);

            byte[] Send = new byte[] { 0x41, 0x00, 0x00, 0x00 };
            byte[] Return = new byte[4];

            Send[3] = (byte)Channel;
            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(Board, Send, Return, true);
                Result[0] = BitHelper.MakeLong(Return[3], Return[2]);
                Result[1] = BitHelper.MakeLong(Return[1], Return[0]);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetHighGainPINDiodeData)", XFEApplicationExceptionType.CommunicationError);
            }
            return Result;
        }

        /// <summary>
        /// Uses the same range check, request layout and reply decode as GetHighGainPINDiodeData,
        /// with a different first request byte.
        /// </summary>
        public long GetReferencePINDiodeData(BoardAddress Board, int Channel)
        {
            long Result = 0;
            if ((Channel < 0) || (Channel > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (GetReferencePINDiodeData)", XFEApplicationExceptionType.InvalidParameter);
            }

            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetReferencePINDiodeData)", XFEInstrumentControllerExceptionType.LostCommunication);

            byte[] Send = new byte[] { 0x03, 0x00, 0x00, 0x00 };
            byte[] Return = new byte[4];

            Send[3] = (byte)Channel;
            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(Board, Send, Return, true);
                Result = BitHelper.MakeLong(Return[3], Return[2]);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetReferencePINDiodeData)", XFEApplicationExceptionType.CommunicationError);
            }

            return Result;
        }

        /// <summary>
        /// Returns the cached value last stored by SetLEDValue (3000 until then), not a board
        /// reading, yet it still throws when the link is down. Example: Row 2, Column 5 reads cache
        /// index 2*12+5 = 29.
        /// </summary>
        public long GetLEDValue(BoardAddress Board, int Row, int Column)
        {
            if ((Row < 0) || (Row > 7) || (Column < 0) || (Column > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (GetLEDValue)", XFEApplicationExceptionType.InvalidParameter);
            }

            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetLEDValue)", XFEInstrumentControllerExceptionType.LostCommunication);

            return _LEDValues[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)];
        }

        /// <summary>
        /// Returns the cached gain, 1 by default; the board is never queried.
        /// </summary>
        public int GetLEDGainValue(BoardAddress Board, int Row, int Column)
        {
            if ((Row < 0) || (Row > 7) || (Column < 0) || (Column > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (GetLEDGainValue)", XFEApplicationExceptionType.InvalidParameter);
            }

            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetLEDGainValue)", XFEInstrumentControllerExceptionType.LostCommunication);

            return (_GainValues[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)]);
        }

        /// <summary>
        /// Returns true on failure and false on success. The cache is written before anything is
        /// sent, so after a failed send the cache holds the new value even though the board may
        /// not.
        /// </summary>
        public bool SetLEDValue(BoardAddress Board, int Row, int Column, long Value)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (SetLEDValue)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Row < 0) || (Row > 7) || (Column < 0) || (Column > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (SetLEDValue)", XFEApplicationExceptionType.InvalidParameter);
            }

            _LEDValues[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)] = Value;

            // Error stays true if SetLED_DAC or SetLEDColumnDAC throws. The exception is
            // swallowed, so callers learn of the failure only from the return value.
            bool Error = true;
            try
            {
                SetLED_DAC(Board, Row, Column, Value);
                // When this LED is currently on, the column DAC is driven with the new value as
                // well, so the change applies right away.
                if (_LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)])
                {
                    SetLEDColumnDAC(Board, Column, _LEDValues[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)]);
                }
                Error = false;
            }
            catch
            {
            }

            return Error;
        }

        /// <summary>
        /// Changes only the cache; nothing is sent, and the result is always false.
        /// </summary>
        public bool SetLEDGainValue(BoardAddress Board, int Row, int Column, int Value)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (SetLEDGainValue)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Row < 0) || (Row > 7) || (Column < 0) || (Column > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (SetLEDGainValue)", XFEApplicationExceptionType.InvalidParameter);
            }

            _GainValues[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)] = Value;
            bool Error = false;
            return Error;
        }

        /// <summary>
        /// Unlike most getters in this class, a failed read returns 0 instead of throwing; the
        /// connection and range checks still throw.
        /// </summary>
        public long GetHighGainOffset(BoardAddress Board, int Channel)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetHighGainOffset)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Channel < 0) || (Channel > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (GetHighGainOffset)", XFEApplicationExceptionType.InvalidParameter);
            }

            try
            {
                return GetHighGainOffset_DAC(Board, Channel);
            }
            catch
            {
                return (long)0;                       //added 6-12-14
            }
        }

        /// <summary>
        /// Returns true when the send failed. A successful send still includes the 100 ms pause in
        /// SetHighGainOffset_DAC.
        /// </summary>
        public bool SetHighGainOffset(BoardAddress Board, int Channel, long Value)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (SetHighGainOffset)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Channel < 0) || (Channel > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (SetHighGainOffset)", XFEApplicationExceptionType.InvalidParameter);
            }

            bool Error = false;

            try
            {
                SetHighGainOffset_DAC(Board, Channel, Value);
            }
            catch
            {
                Error = true;
            }
            return Error;
        }

        /// <summary>
        /// The column goes in byte 1 and the level in bytes 2 and 3. The long is first cast to
        /// short, which keeps only its low 16 bits: 70000 (0x11170) is sent as 0x1170.
        /// </summary>
        public void SetLEDColumnDAC(BoardAddress Board, int Column, long Value)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (SetLEDColumnDAC)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Column < 0) || (Column > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (SetLEDColumnDAC)", XFEApplicationExceptionType.InvalidParameter);
            }

            byte[] Send = new byte[] { 0x05, 0x00, 0x00, 0x00 };

            Send[1] = (byte)Column;
            Send[2] = BitHelper.HiByte((short)Value);
            Send[3] = BitHelper.LoByte((short)Value);

            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, Send);

            }
            catch
            {
                throw new XFEApplicationException("Communication Error (SetLEDColumnDAC)", XFEApplicationExceptionType.CommunicationError);
            }
        }

        /// <summary>
        /// An empty name turns off every available analyte. Otherwise the name must match an entry
        /// of GetAvailableAnalytes exactly, case included, because List.Contains uses ordinal
        /// string equality. ForceIt sends the off command even for LEDs the cache already marks as
        /// off.
        /// </summary>
        public void AllLEDOff(string AnalyteName = "", bool ForceIt = false)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (AllLEDOff)", XFEInstrumentControllerExceptionType.LostCommunication);

            if (AnalyteName.Length == 0)
            {
                foreach (string Analyte in GetAvailableAnalytes())
                {
                    AnalyteOFF(Analyte, ForceIt);
                }
            }
            else
            {
                if (GetAvailableAnalytes().Contains(AnalyteName) == false)
                {
                    throw new XFEApplicationException("Invalid Parameter (AllLEDOff)", XFEApplicationExceptionType.InvalidParameter);
                }
                AnalyteOFF(AnalyteName, ForceIt);
            }
        }

        /// <summary>
        /// Reads the cache only, after the connection and range checks.
        /// </summary>
        public bool GetLEDStatus(BoardAddress Board, int Row, int Column)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetLEDStatus)", XFEInstrumentControllerExceptionType.LostCommunication);


            if ((Column < 0) || (Column > 11) || (Row < 0) || (Row > 7))
            {
                throw new XFEApplicationException("Invalid Parameter (GetLEDStatus)", XFEApplicationExceptionType.InvalidParameter);
            }

            return _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)];
        }

        /// <summary>
        /// Turning on an LED that the cache marks off first marks all 8 rows of its column off,
        /// then sends the row-select command. An LED that is already on skips that command. In both
        /// cases the column DAC is then driven with this LED's cached level. Turning off drives the
        /// whole column's DAC to 0 but clears only this LED's flag.
        /// </summary>
        public void SetLEDStatus(BoardAddress Board, int Row, int Column, bool Status)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (SetLEDStatus)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Column < 0) || (Column > 11) || (Row < 0) || (Row > 7))
            {
                throw new XFEApplicationException("Invalid Parameter (SetLEDStatus)", XFEApplicationExceptionType.InvalidParameter);
            }
            if (Status)
            {
                bool SendLEDOn = false;
                // Clearing the column here keeps at most one row per column marked on in the
                // cache.
                if (_LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)] == false)
                {
                    SendLEDOn = true;       //only send command if values are different
                    for (int i = 0; i < 8; i++)
                    {
                        _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(i, Column)] = false;
                    }
                }
                if (SendLEDOn) LEDStatusON(Board, Row, Column);
                // This is sent even when the LED was already on, so calling again re-applies the
                // cached level.
                SetLEDColumnDAC(Board, Column, _LEDValues[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)]);
                _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)] = true;
            }
            else
            {
                SetLEDColumnDAC(Board, Column, ((long)0));
                _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)] = false;
            }
        }

        /// <summary>
        /// A row outside 0..7 returns silently instead of throwing. The cache is rewritten for the
        /// whole board. With Status true only the given row's 12 LEDs are marked on; with false all
        /// 96 are marked off. The command then goes out through SetAcqRowLEDStatus for acquisition
        /// 1, which also applies that acquisition's mask to the cache.
        /// </summary>
        public void SetRowLEDStatus(BoardAddress Board, int Row, bool Status)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (SetRowLEDStatus)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Row < 0) || (Row > 7))
            {
                return;
            }

            for (int i = 0; i < 8; i++)
            {
                bool LEDStatus = false;
                if (i == Row)
                {
                    if (Status == true)
                        LEDStatus = true;
                }
                for (int j = 0; j < 12; j++)
                {
                    _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(i, j)] = LEDStatus;
                }
            }
            // Acquisition 1 is fixed here, so mask row 0 decides which LEDs SetAcqRowLEDStatus
            // updates next.
            SetAcqRowLEDStatus(Board, 1, Row, Status);
        }

        /// <summary>
        /// Returns the raw last reply byte, so the value always lies between 0 and 255.
        /// </summary>
        public virtual int GetReferenceGain(BoardAddress Board, int Channel)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetReferenceGain)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Channel < 0) || (Channel > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (GetReferenceGain)", XFEApplicationExceptionType.InvalidParameter);
            }

            byte[] Send = new byte[] { 0x28, 0x00, 0x00, 0x00 };
            byte[] Return = new byte[4];

            Send[3] = (byte)Channel;
            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(Board, Send, Return, true);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetReferenceGain)", XFEApplicationExceptionType.CommunicationError);
            }

            return Return[3];
        }

        /// <summary>
        /// Gain must be 0 or a power of two up to 64. After a successful send, and when
        /// saveToConfig is true, the gain is stored at (board value - 1) * 12 + Channel and the
        /// list is saved. Example: board value 2 and channel 11 give index 23. If the list held 20
        /// entries, entries 20 to 23 are first added with value 1.
        /// </summary>
        public virtual void SetReferenceGain(BoardAddress Board, int Channel, int Gain, bool saveToConfig = true)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (SetReferenceGain)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Channel < 0) || (Channel > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (SetReferenceGain)", XFEApplicationExceptionType.InvalidParameter);
            }

            if ((Gain != 0) && (Gain != 1) && (Gain != 2) && (Gain != 4) && (Gain != 8) && (Gain != 16) && (Gain != 32) && (Gain != 64))
            {
                throw new XFEApplicationException("Invalid Parameter (SetReferenceGain)", XFEApplicationExceptionType.InvalidParameter);
            }

            byte[] Send = new byte[] { 0x04, 0x00, 0x00, 0x00 };

            // Byte 1 stays zero; the channel goes in byte 2 and the gain in byte 3.
            Send[2] = (byte)Channel;
            Send[3] = (byte)Gain;

            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, Send);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (SetReferenceGain)", XFEApplicationExceptionType.CommunicationError);
            }

            if (saveToConfig == true)
            {
                int Index = (int)(Board - 1) * 12 + Channel;
                if (Index >= instrumentConfigurationData.ReferenceGains.referenceGains.Count)
                {
                    for (int i = instrumentConfigurationData.ReferenceGains.referenceGains.Count; i <= Index; i++)
                        instrumentConfigurationData.ReferenceGains.referenceGains.Add(1);
                }
                instrumentConfigurationData.ReferenceGains.referenceGains[Index] = Gain;
                SaveReferenceGainsToService();
            }

        }

        /// <summary>
        /// Row must be 0..7, Column 0..11 and Acquisition 1..6. With 8 wells per analyte the method
        /// returns before sending. Enabling also sets the cache mask entry for the acquisition, and
        /// SetAcqRowLEDStatus later uses that mask to choose which LEDs it updates.
        /// </summary>
        public void EnableLEDForAcquisition(BoardAddress Board, int Row, int Column, int Acquisition, bool Enable)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (EnableLEDForAcquisition)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Column < 0) || (Column > 11) || (Row < 0) || (Row > 7))
            {
                throw new XFEApplicationException("Invalid Parameter (EnableLEDForAcquisition)", XFEApplicationExceptionType.InvalidParameters);
            }

            // Acquisition becomes the mask row Acquisition - 1, so this range keeps it within the
            // 6 rows or more allocated in InitArrays.
            if ((Acquisition < 1) || (Acquisition > 6))                                     //added 10-27-14
            {
                throw new XFEApplicationException("Invalid Parameter (EnableLEDForAcquisition)", XFEApplicationExceptionType.InvalidParameters);
            }

            if (NumWellsPerAnalyte == 8) return;

            byte[] Send = new byte[] { 0x25, 0x00, 0x00, 0x00 };

            int Posicion = Row;

            // Row fills the high nibble and Column the low nibble: Row 3, Column 10 gives 0x3A.
            // Since Row is at most 7 and Column at most 11, the result fits one byte.
            Posicion = Posicion << 4;
            Posicion = Posicion | Column;

            Send[1] = (byte)Posicion;
            Send[2] = (byte)Acquisition;              //added 10-27-14
            if (Enable)
            {
                Send[3] = 1;
                // The mask is written before the send, so it stays set even if the send then
                // throws.
                _LEDMask[Acquisition - 1, (LedIndexFromRowAndColumn(Row, Column))] = true;
            }
            else
            {
                Send[3] = 0;
            }
            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, Send);

            }
            catch
            {
                throw new XFEApplicationException("Communication Error (EnableLEDForAcquisition)", XFEApplicationExceptionType.CommunicationError);
            }
        }

        /// <summary>
        /// Acq goes in byte 2. The last byte gets 0x80 when Status is true, combined with the row
        /// in the low bits: Status true with Row 3 gives 0x83, and Status false with Row 3 gives
        /// 0x03.
        /// </summary>
        public void SetAcqRowLEDStatus(BoardAddress Board, int Acq, int Row, bool Status)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (SetAcqRowLEDStatus)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Row < 0) || (Row > 7))
            {
                throw new XFEApplicationException("Invalid Parameter (SetAcqRowLEDStatus)", XFEApplicationExceptionType.InvalidParameter);
            }

            if ((Acq < 1) || (Acq > 6))
            {
                throw new XFEApplicationException("Invalid Parameter (SetAcqRowLEDStatus)", XFEApplicationExceptionType.InvalidParameter);
            }

            byte[] Send = new byte[] { 0x22, 0x00, 0x00, 0x00 };

            int TempValue = 0;
            if (Status)
            {
                TempValue = 0x80;
            }

            TempValue = TempValue | Row;

            Send[2] = (byte)Acq;
            Send[3] = (byte)TempValue;

            //LED signal is turned on for an analyte if the LED was enabled for an acquisiton
            // If Status = true  LED signal is on 
            // If Status = false  LED signal is off (is means that Row is continuous and alwasys on)

            for (int i = 0; i < 8; i++)
            {
                bool LEDStatus = false;
                if (i == Row)
                {
                    if (Status == true)
                        LEDStatus = true;
                }
                for (int j = 0; j < 12; j++)
                {
                    // Only LEDs whose mask is set for this acquisition change in the cache. Masked
                    // LEDs in the given row take Status, masked LEDs in other rows are marked off,
                    // and unmasked LEDs keep their flags.
                    if (_LEDMask[Acq - 1, LedIndexFromRowAndColumn(i, j)])
                    {
                        _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(i, j)] = LEDStatus;
                    }
                }
            }

            // The cache has already been updated at this point, so a failed send leaves it
            // changed.
            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, Send);

            }
            catch
            {
                throw new XFEApplicationException("Communication Error (SetAcqRowLEDStatus)", XFEApplicationExceptionType.CommunicationError);
            }
        }

        /// <summary>
        /// Returns the last reply byte cast to EOConfiguration. A byte with no matching member
        /// still casts without error, because C# enum casts do not validate the value.
        /// </summary>
        public EOConfiguration GetEOLEDConfiguration(BoardAddress Board)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetEOLEDConfiguration)", XFEInstrumentControllerExceptionType.LostCommunication);

            byte[] Send = new byte[] { 0x27, 0x00, 0x00, 0x00 };
            byte[] Return = new byte[4];

            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(Board, Send, Return, true);

            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetEOLEDConfiguration)", XFEApplicationExceptionType.CommunicationError);
            }
            return (EOConfiguration)Return[3];
        }

        /// <summary>
        /// Works like GetEOLEDConfiguration with a different request byte, except that an 8-well
        /// analyte layout returns NoEO without contacting the board.
        /// </summary>
        public EOConfiguration GetEOConfiguration(BoardAddress Board)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetEOConfiguration)", XFEInstrumentControllerExceptionType.LostCommunication);

            if (NumWellsPerAnalyte == 8) return EOConfiguration.NoEO;             // LFIA support

            byte[] Send = new byte[] { 0x26, 0x00, 0x00, 0x00 };
            byte[] Return = new byte[4];

            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(Board, Send, Return, true);

            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetEOConfiguration)", XFEApplicationExceptionType.CommunicationError);
            }
            return (EOConfiguration)Return[3];
        }

        /// <summary>
        /// Polls GetEOBoardBusy with a 20 ms pause between polls and no timeout, so it returns only
        /// once the board reports not busy. A communication failure during a poll throws out of the
        /// loop.
        /// </summary>
        public void WaitWhileBoardBusy(BoardAddress Board)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetEOConfiguration)", XFEInstrumentControllerExceptionType.LostCommunication);

            while (true)
            {
                bool Board1Busy = GetEOBoardBusy(Board);
                if (Board1Busy == false)
                    break;
                else
                {
                    _waitHandle.Reset();
                    _waitHandle.WaitOne(20);
                }
            }

        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Each row is 12 LEDs wide, so Row 7, Column 11 gives 95, the last index of the 96-wide
        /// caches. No range check is made here; callers validate the row and column first.
        /// </summary>
        private int LedIndexFromRowAndColumn(int Row, int Column) 
        {
            return (Row * 12) + Column;       //fixed 1-16-13
        }

        /// <summary>
        /// Visits every analyte row and column and maps each one through MapAnalyteOnBoard to a
        /// board position; with the default mapping, analyte position (0,0) becomes board row 7,
        /// column 11. The off command is sent only for LEDs the cache marks on, unless ForceIt is
        /// set.
        /// </summary>
        private void AnalyteOFF(string AnalyteName, bool ForceIt = false)
        {
            var Board = MapBoard(AnalyteName);

            for (int Row = 0; Row < _numRowsPerAnalyte; Row++)
            {
                for (int Col = 0; Col < _numColumnsPerAnalyte; Col++)
                {
                    var point = MapAnalyteOnBoard(AnalyteName, Row, Col);
                    if (_LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(point.Row, point.Column)] || ForceIt)
                        SetLEDStatus(Board, point.Row, point.Column, false);
                }
            }
        }

        /// <summary>
        /// The column goes in byte 2 and the row in byte 3; SetLEDStatus sends this only when the
        /// cached flag changes from off to on.
        /// </summary>
        private void LEDStatusON(BoardAddress Board, int Row, int Column)         //added 2-17-13
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (LEDStatusON)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Column < 0) || (Column > 11) || (Row < 0) || (Row > 7))
            {
                throw new XFEApplicationException("Invalid Parameter (LEDStatusON)", XFEApplicationExceptionType.InvalidParameter);
            }

            byte[] Send = new byte[] { 0x09, 0x00, 0x00, 0x00 };

            Send[2] = (byte)Column;
            Send[3] = (byte)Row;

            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, Send);

            }
            catch
            {
                throw new XFEApplicationException("Communication Error (LEDStatusON)", XFEApplicationExceptionType.CommunicationError);
            }
        }

        /// <summary>
        /// Packs the position byte the same way as EnableLEDForAcquisition and sends the low 16
        /// bits of Value. With 8 wells per analyte it returns without sending, so SetLEDValue then
        /// only updates the cache and, for a lit LED, the column DAC.
        /// </summary>
        private void SetLED_DAC(BoardAddress Board, int Row, int Column, long Value)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (SetLED_DAC)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Column < 0) || (Column > 11) || (Row < 0) || (Row > 7))
            {
                throw new XFEApplicationException("Invalid Parameter (SetLED_DAC)", XFEApplicationExceptionType.InvalidParameter);
            }

            if (NumWellsPerAnalyte == 8) return;

            byte[] Send = new byte[] { 0x20, 0x00, 0x00, 0x00 };

            int Position = Row;
            Position = Position << 4;
            Position = Position | Column;

            Send[1] = (byte)Position;
            Send[2] = (byte)BitHelper.HiByte((short)Value);
            Send[3] = (byte)BitHelper.LoByte((short)Value);

            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, Send);

            }
            catch
            {
                throw new XFEApplicationException("Communication Error (SetLED_DAC)", XFEApplicationExceptionType.CommunicationError);
            }
        }

        /// <summary>
        /// The channel goes in byte 1 and the low 16 bits of Value in bytes 2 and 3. The 100 ms
        /// pause sits inside the try after the send, so every successful offset write takes at
        /// least that long.
        /// </summary>
        private void SetHighGainOffset_DAC(BoardAddress Board, int Channel, long Value)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (SetHighGainOffset_DAC)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Channel < 0) || (Channel > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (SetHighGainOffset_DAC)", XFEApplicationExceptionType.InvalidParameter);
            }

            byte[] Send = new byte[] { 0x06, 0x00, 0x00, 0x00 };

            Send[1] = (byte)Channel;
            Send[2] = (byte)BitHelper.HiByte((short)Value);
            Send[3] = (byte)BitHelper.LoByte((short)Value);


            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, Send);
                _waitHandle.Reset();
                _waitHandle.WaitOne(100);

            }
            catch
            {
                throw new XFEApplicationException("Communication Error (SetHighGainOffset_DAC)", XFEApplicationExceptionType.CommunicationError);
            }
        }

        /// <summary>
        /// The channel goes in the last request byte. The offset is built from reply bytes 3 and 2
        /// once the 100 ms pause has passed.
        /// </summary>
        private long GetHighGainOffset_DAC(BoardAddress Board, int Channel)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetHighGainOffset_DAC)", XFEInstrumentControllerExceptionType.LostCommunication);

            if ((Channel < 0) || (Channel > 11))
            {
                throw new XFEApplicationException("Invalid Parameter (GetHighGainOffset_DAC)", XFEApplicationExceptionType.InvalidParameter);
            }

            long Result = 0;

            byte[] Send = new byte[] { 0x13, 0x00, 0x00, 0x00 };
            byte[] Return = new byte[] { 0x00, 0x00, 0x00, 0x00 };

            Send[3] = (byte)Channel;

            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(Board, Send, Return, true);
                _waitHandle.Reset();
                _waitHandle.WaitOne(100);

            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetHighGainOffset_DAC)", XFEApplicationExceptionType.CommunicationError);
            }
            Result = BitHelper.MakeLong(Return[3], Return[2]);
            return Result;
        }

        /// <summary>
        /// Rebuilds the configuration list from fixed defaults. It clears the list, adds a 1 for
        /// each channel of each analyte, then sends a default gain to every mapped channel. Each
        /// SetReferenceGain call stores the value at (board value - 1) * 12 + channel and saves the
        /// whole list again.
        /// </summary>
        private void LoadReferenceGainsFromBoard()
        {
            instrumentConfigurationData.ReferenceGains.referenceGains.Clear();

            foreach (string Analyte in GetAvailableAnalytes())
            {
                for (int channel = 0; channel < NumChannelsPerAnalyte; channel++)
                {
                    instrumentConfigurationData.ReferenceGains.referenceGains.Add(1);
                }
            }

            foreach (string Analyte in GetAvailableAnalytes())
            {
                // The name match here is case-sensitive, unlike MapBoard: O2 gets 8, pH gets 4,
                // and any other name, including PH, gets 0.
                int gain = 0;
                if (Analyte.Equals("O2"))
                    gain = 8;
                else if (Analyte.Equals("pH"))
                    gain = 4;

                var Board = MapBoard(Analyte);
                for (int i = 0; i < NumChannelsPerAnalyte; i++)
                {
                    int channel = MapChannelOnBoard(Analyte, i);
                    SetReferenceGain(Board, channel, gain, true);
                }
            }

        }

        private bool LoadReferenceGainsFromService()
        {
            // A list with 0 entries, or with 36 or more, is treated as unusable, rebuilt from the
            // defaults and saved. Otherwise the stored values are sent to the boards.
            if (instrumentConfigurationData.ReferenceGains.referenceGains.Count == 0 || instrumentConfigurationData.ReferenceGains.referenceGains.Count >= 36)
            {
                LoadReferenceGainsFromBoard();
                SaveReferenceGainsToService();
            }
            else
            {
                foreach (string Analyte in GetAvailableAnalytes())
                {
                    var Board = MapBoard(Analyte);
                    for (int i = 0; i < NumChannelsPerAnalyte; i++)
                    {
                        var channel = MapChannelOnBoard(Analyte, i);
                        // Example: 24 stored entries and channel 11 on board value 2 read index
                        // 23. When the index lies past the end, the list is first padded with 1s
                        // up to that index.
                        int index = (int)(Board - 1) * 12 + channel;
                        if (index >= instrumentConfigurationData.ReferenceGains.referenceGains.Count)
                        {
                            for (int x = instrumentConfigurationData.ReferenceGains.referenceGains.Count; x <= index; x++)
                                instrumentConfigurationData.ReferenceGains.referenceGains.Add(1);
                        }
                        var gain = instrumentConfigurationData.ReferenceGains.referenceGains[index];
                        // Passing true makes every channel's send also save the list through
                        // SaveReferenceGainsToService.
                        SetReferenceGain(Board, channel, gain, true);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A save failure is passed to ExceptionHelper.HandleException and not rethrown, so the
        /// caller continues with the list held in memory.
        /// </summary>
        private void SaveReferenceGainsToService()
        {
            try
            {
                _configurationService.SaveInstrumentConfigurationData();
            }
            catch (Exception err)
            {
                ExceptionHelper.HandleException(err);
            }
        }

        #endregion

        #region Rise Time Test

        /// <summary>
        /// Delta is cast to short, so only its low 16 bits reach bytes 2 and 3; no range check is
        /// made.
        /// </summary>
        public void SetRiseTimeTestDelta(BoardAddress Board, int Delta)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (SetRiseTimeTestDelta)", XFEInstrumentControllerExceptionType.LostCommunication);


            byte[] Send = new byte[] { 0x32, 0x00, 0x00, 0x00 };

            Send[2] = (byte)BitHelper.HiByte((short)Delta);
            Send[3] = (byte)BitHelper.LoByte((short)Delta);

            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, Send);

            }
            catch
            {
                throw new XFEApplicationException("Communication Error (SetRiseTimeTestDelta)", XFEApplicationExceptionType.CommunicationError);
            }
        }

        /// <summary>
        /// Size is cast to short, so only its low 16 bits reach bytes 2 and 3; no range check is
        /// made.
        /// </summary>
        public void SetRiseTimeTestSampleSize(BoardAddress Board, int Size)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (SetRiseTimeTestDelta)", XFEInstrumentControllerExceptionType.LostCommunication);


            byte[] Send = new byte[] { 0x31, 0x00, 0x00, 0x00 };

            Send[2] = (byte)BitHelper.HiByte((short)Size);
            Send[3] = (byte)BitHelper.LoByte((short)Size);

            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, Send);

            }
            catch
            {
                throw new XFEApplicationException("Communication Error (SetRiseTimeTestDelta)", XFEApplicationExceptionType.CommunicationError);
            }
        }

        /// <summary>
        /// Ticks and Channel are each cast to byte, which keeps only their low 8 bits; neither
        /// value is range-checked.
        /// </summary>
        public void StartRiseTimeTest(BoardAddress Board, int Ticks, int Channel)
        {
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (StartRiseTimeTest)", XFEInstrumentControllerExceptionType.LostCommunication);

            byte[] Send = new byte[] { 0x30, 0x00, 0x00, 0x00 };

            Send[2] = (byte)Ticks;
            Send[3] = (byte)Channel;

            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, Send);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (SetRiseTimeTestDelta)", XFEApplicationExceptionType.CommunicationError);
            }
        }

        /// <summary>
        /// Sends the same request frame as GetEOBoardBusy and returns reply bytes 3, 2 and 1 in
        /// that order, so Value[0] holds the byte that GetEOBoardBusy tests.
        /// </summary>
        public byte[] GetArgusBoardStatus(BoardAddress Board)
        {
            if ((ControllerMonitoring.XFECommunication.Connected == false))
                throw new XFEInstrumentControllerException("Lost communication (GetArgusBoardStatus)", XFEInstrumentControllerExceptionType.LostCommunication);

            byte[] Value = new byte[3];

            byte[] Send = new byte[] { 0x01, 0x00, 0x00, 0x00 };
            byte[] Return = new byte[4];

            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(Board, Send, Return, true);

                Value[0] = Return[3];
                Value[1] = Return[2];
                Value[2] = Return[1];

            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetArgusBoardStatus)", XFEApplicationExceptionType.CommunicationError);
            }

            return Value;
        }

        /// <summary>
        /// The count is BitHelper.MakeWord applied to reply bytes 3 and 2.
        /// </summary>
        public int GetRiseTimeTestSamplesLeftToTransfer(BoardAddress Board)
        {
            int Result = 0;
            if ((ControllerMonitoring.XFECommunication.Connected == false))
                throw new XFEInstrumentControllerException("Lost communication (GetRiseTimeTestSamplesLeftToTransfer)", XFEInstrumentControllerExceptionType.LostCommunication);

            byte[] Send = new byte[] { 0x33, 0x00, 0x00, 0x00 };
            byte[] Return = new byte[4];

            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(Board, Send, Return, true);

                Result = BitHelper.MakeWord(Return[3], Return[2]);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetRiseTimeTestSamplesLeftToTransfer)", XFEApplicationExceptionType.CommunicationError);
            }

            return Result;
        }
        /// <summary>
        /// Uses the same decode as GetRiseTimeTestSamplesLeftToTransfer with a different request
        /// byte.
        /// </summary>
        public int GetRiseTimeTestSamplesTransfered(BoardAddress Board)
        {
            int Result = 0;
            if ((ControllerMonitoring.XFECommunication.Connected == false))
                throw new XFEInstrumentControllerException("Lost communication (GetRiseTimeTestSamplesLeftToTransfer)", XFEInstrumentControllerExceptionType.LostCommunication);

            byte[] Send = new byte[] { 0x34, 0x00, 0x00, 0x00 };
            byte[] Return = new byte[4];

            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(Board, Send, Return, true);

                Result = BitHelper.MakeWord(Return[3], Return[2]);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetRiseTimeTestSamplesLeftToTransfer)", XFEApplicationExceptionType.CommunicationError);
            }

            return Result;
        }

        /// <summary>
        /// Reads NumDataToTransfer samples, two bytes each, in blocks of at most 250 bytes, each
        /// fetched with SendAndGetVariable using the same request. Example: 300 samples take blocks
        /// of 250, 250 and 100 bytes. Any position not filled stays 0. A count of zero or less
        /// returns an empty list without sending, after the connection check.
        /// </summary>
        public List<long> GetRiseTimeTestData(BoardAddress Board, int NumDataToTransfer)
        {
            List<long> Result = new List<long>();
            for (int i = 0; i < NumDataToTransfer; i++)
            {
                Result.Add((long)0);
            }

            if ((ControllerMonitoring.XFECommunication.Connected == false))
                throw new XFEInstrumentControllerException("Lost communication (GetRiseTimeTestSamplesLeftToTransfer)", XFEInstrumentControllerExceptionType.LostCommunication);

            byte[] Send = new byte[] { 0x35, 0x00, 0x00, 0x00 };

            int DataCount = 0;
            while (NumDataToTransfer > 0)
            {
                int NumBytes;
                // When 125 or more samples remain, a full 250-byte block of 125 samples is read.
                if ((NumDataToTransfer * 2) >= 250)
                {
                    NumBytes = 250;
                    NumDataToTransfer = NumDataToTransfer - 125;
                }
                else
                {
                    // The final block is at least 4 bytes. For a single sample, 4 bytes bring two
                    // values and the Count check drops the second.
                    NumBytes = Math.Max(4, ((int)(NumDataToTransfer * 2)));
                    NumDataToTransfer = 0;
                }

                byte[] Return = new byte[NumBytes];

                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGetVariable(Board, Send, Return);

                    for (int i = 0; i < NumBytes; i = i + 2)
                    {
                        // Each sample comes from the byte pair at i and i + 1. Values past the
                        // requested count are read but not stored.
                        long LongVal = BitHelper.MakeLong(Return[i + 1], Return[i]);
                        if (DataCount < Result.Count)
                            Result[DataCount] = LongVal;
                        DataCount++;
                    }

                }
                catch
                {
                    throw new XFEApplicationException("Communication Error (GetRiseTimeTestSamplesLeftToTransfer)", XFEApplicationExceptionType.CommunicationError);
                }
            }
            return Result;
        }

        #endregion

        #region Abstract Methods

        /// <summary>
        /// The defaults in this region do nothing or return empty or zero values, so a derived
        /// controller supplies real behaviour. This one returns a boxed int 0 for any name.
        /// </summary>
        public virtual object GetSpecialProperty(BoardAddress BA, string PropertyName)
        {
            return 0;
        }
        public virtual void SetSpecialProperty(BoardAddress BA, string PropertyName, object Value)
        {
        }

        public virtual void AdjustHighGain(string AnalyteName, long Target)
        {
        }


        /// <summary>
        /// Mirrors both axes of the 8 by 12 grid: Row 0, Column 0 maps to Row 7, Column 11, and the
        /// reverse.
        /// </summary>
        public virtual IXfePoint2D MapAnalyteOnBoard(string AnalyteName, int Row, int Column)
        {
            return new XfePoint2D(7 - Row, 11 - Column);
        }

        /// <summary>
        /// Upper-casing makes this match case-insensitive, so ph and PH both map to Board2; any
        /// other name gives NoBoard.
        /// </summary>
        public virtual BoardAddress MapBoard(string AnalyteName)
        {
            if (AnalyteName.ToUpper().Equals("O2")) return BoardAddress.Board1;
            if (AnalyteName.ToUpper().Equals("PH")) return BoardAddress.Board2;
            return BoardAddress.NoBoard;
        }

        /// <summary>
        /// Reverses the channel order: 0 becomes 11 and 11 becomes 0.
        /// </summary>
        public virtual int MapChannelOnBoard(string AnalyteName, int channel)
        {
            return (int)(11 - channel);     // These boards are 12 channel. Always.
        }

        /// <summary>
        /// Row is ignored and the column is mapped as a channel, so Column 3 gives channel 8.
        /// </summary>
        public virtual int MapChannelOnBoard(string AnalyteName, int Row, int Column)
        {
            return MapChannelOnBoard(AnalyteName, Column);
        }

        /// <summary>
        /// Builds a new list on each call, so a caller can change it without affecting later calls.
        /// Its count sizes _LEDMask in InitArrays.
        /// </summary>
        public virtual List<string> GetAvailableAnalytes()
        {
            List<string> Result = new List<string>();
            Result.Add("O2");
            Result.Add("pH");
            return Result;
        }

        /// <summary>
        /// Returns an empty list unless a derived controller overrides it, as do ReadHighGains and
        /// ReadReferenceGains below.
        /// </summary>
        public virtual List<long> ReadLowGains(string AnalyteName)
        {
            return new List<long>();
        }

        public virtual List<long> ReadHighGains(string AnalyteName)
        {
            return new List<long>();
        }

        public virtual List<int> ReadReferenceGains(string AnalyteName)
        {
            return new List<int>();
        }

        public virtual void SynchronizeTimeEO(BoardAddress Board)
        {
        }

        #endregion
    }
}
