/*
 * Simulates the electro-optics boards of an instrument controller in memory, so callers of
 * IControllerEO get plausible values without any hardware. Each board has 96 LED slots laid out as
 * 8 rows by 12 columns and addressed by row * 12 + column. The board enum becomes an array row by
 * subtracting one from its integer value. LED status, values and gains are kept in per-board
 * arrays that the constructor sets up once. Simulated readings come from which LEDs are lit and
 * from the high-gain values written by AdjustHighGain. Virtual mapping methods place analytes on
 * boards, and reference gains are kept in the configuration service's list.
 */
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.Linq;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;

using System.Threading;

using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Instrument;

namespace ControllerBase
{
    /// <summary>
    /// Derived simulators mainly override the virtual mapping methods (MapBoard, MapAnalyteOnBoard,
    /// MapChannelOnBoard, GetAvailableAnalytes) to describe their own board layout.
    /// </summary>
    public abstract class ControllerEOSimulationBase : IControllerEO
    {
        #region class members
        #region configuration item locators
        /// <summary>
        /// Exposed through ControllerMonitoring; GetArgusBoardStatus checks its communication link
        /// before answering.
        /// </summary>
        private IControllerMonitoring _controllerMonitoring;
        private IConfigurationService _configurationService { get; set; }
        /// <summary>
        /// Re-read and cast on every access, so each use sees the service's current data; if the
        /// stored object is not XfeConfigurationData, the cast gives null and any ReferenceGains
        /// access throws.
        /// </summary>
        private XfeConfigurationData instrumentConfigurationData
        {
            get { return _configurationService.InstrumentConfigurationData as XfeConfigurationData; }
        }

        #endregion
        #region Class member data (private)

        private EventWaitHandle _waitHandle;

        /// <summary>
        /// Per-board arrays sized [boards, 96] in InitArrays; the second index is row * 12 +
        /// column, as computed by LedIndexFromRowAndColumn.
        /// </summary>
        private int[,] _GainValues = null;
        private Int64[,] _LEDValues = null;
        private Boolean[,] _LEDStatus = null;
        /// <summary>
        /// Indexed by acquisition number minus one, not by board, and sized by the count of
        /// available analytes, so acquisition numbers above that count fall outside the array.
        /// </summary>
        private Boolean[,] _LEDMask = null;
        /// <summary>
        /// Simulated high-gain reading per LED slot; it starts at 10000 and AdjustHighGain
        /// overwrites it with target + 1000.
        /// </summary>
        private Int64[,] _sHighGain = null;
        private int[,] _sRefGain = null;

        /// <summary>
        /// Sizes the first dimension of the per-board arrays, so a BoardAddress whose integer value
        /// minus one reaches this count indexes past them.
        /// </summary>
        private int _numEOBoards = 0;
        /// <summary>
        /// Rows and columns per analyte bound the loops in AnalyteOFF and AdjustHighGain; channels
        /// per analyte bounds the per-channel loops in InitOffsets and the Read methods.
        /// </summary>
        private int _numRowsPerAnalyte = 0;
        private int _numColumnsPerAnalyte = 0;
        private int _numChannelsPerAnalyte = 0;

        private double _minimumFirmware;
        #endregion

        #region Constructors
        /// <summary>
        /// All four counts are stored before Init runs, because InitArrays sizes and fills the
        /// arrays from them.
        /// </summary>
        public ControllerEOSimulationBase(
            int NumEOBoards,
            int NumRowsPerAnalyte,
            int NumColumnsPerAnalyte,
            int NumChannelsPerAnalyte,
            IControllerMonitoring InstMonitoring,
            IConfigurationService configurationService
            )
        {
            _controllerMonitoring = InstMonitoring;
            _configurationService = configurationService;

            _numEOBoards = NumEOBoards;
            _numRowsPerAnalyte = NumRowsPerAnalyte;
            _numColumnsPerAnalyte = NumColumnsPerAnalyte;
            _numChannelsPerAnalyte = NumChannelsPerAnalyte;

            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            // InitArrays calls the virtual GetAvailableAnalytes, so an override runs before any
            // derived constructor body and must not depend on fields set there.
            Init();
        }
        private void Init()
        {
            InitArrays();
        }
        #endregion
        private void InitArrays()
        {
            // Drops previous arrays so a repeated call starts from fresh allocations.
            if( _LEDMask != null ) { _LEDMask = null; }
            if( _LEDStatus != null ) { _LEDStatus = null; }
            if( _LEDMask != null ) { _LEDMask = null; }
            if( _sHighGain != null ) { _sHighGain = null; }
            if( _sRefGain != null ) { _sRefGain = null; }


            // Defaults: gain 1, LED value 3000, every LED off, simulated high gain 10000 per slot;
            // reference gains are 1 for each of 12 channels per board.
            _GainValues = new int[_numEOBoards, 96];
            _LEDValues = new Int64[_numEOBoards, 96];
            _LEDStatus = new Boolean[_numEOBoards, 96];
            int nA = GetAvailableAnalytes().Count;
            _LEDMask = new Boolean[nA, 96];
            _sHighGain = new Int64[_numEOBoards, 96];
            _sRefGain = new int[_numEOBoards, 12];
            for( int b = 0; b < _numEOBoards; b++ )
            {
                for( int n = 0; n < 96; n++ )
                {
                    _GainValues[b, n] = 1;
                    _LEDValues[b, n] = 3000;
                    _LEDStatus[b, n] = false;
                    _sHighGain[b, n] = 10000;
                }
            }
            for( int b = 0; b < _numEOBoards; b++ )
            {
                for( int c = 0; c < 12; c++ )
                {
                    _sRefGain[b, c] = 1;
                }
            }
            for( int n = 0; n < nA; n++ )
            {
                for( int ledi = 0; ledi < 96; ledi++ )
                {
                    _LEDMask[n, ledi] = false;
                }
            }
            TraceHelper.WriteInfo("InitArrays; Completed NumEOBoards = {0} NumAnalytes = {1}", _numEOBoards, nA);
        }

        /// <summary>
        /// For each analyte channel, reads the high-gain offset and writes the same value back.
        /// Channels go through MapChannelOnBoard, so under the default mapping analyte channel 0 is
        /// board channel 11.
        /// </summary>
        public void InitOffsets()
        {
            foreach( string analyte in GetAvailableAnalytes() )
            {
                BoardAddress board = MapBoard(analyte);
                for( int c = 0; c < _numChannelsPerAnalyte; c++ )
                {
                    Int64 value = GetHighGainOffset( board, MapChannelOnBoard( analyte, c ) );
                    SetHighGainOffset( board, MapChannelOnBoard( analyte, c ), value );
                }
            }
            TraceHelper.WriteInfo("InitOffsets; Completed");
        }

        public double MinimumFirmware
        {
            get { return _minimumFirmware; }
            set { _minimumFirmware = value; }
        }
        //
        //  Properties
        //      NumEOBoads
        //      NumChannelsPerAnalyte
        //      NumRowsPerAnalyte
        //      NumColumnsPerAnalyte
        //      NumWellsPerAnalyte
        #region NUM accessors
        public int NumEOBoards
        {
            get { return _numEOBoards; }
        }
        public int NumChannelsPerAnalyte
        {
            get { return _numChannelsPerAnalyte; }
        }
        public int NumRowsPerAnalyte
        {
            get { return _numRowsPerAnalyte; }
        }
        public int NumColumnsPerAnalyte
        {
            get { return _numColumnsPerAnalyte; }
        }
        /// <summary>
        /// Rows times columns; for example, 4 rows and 3 columns give 12 wells.
        /// </summary>
        public int NumWellsPerAnalyte
        {
            get { return _numRowsPerAnalyte * _numColumnsPerAnalyte; }
        }
        #endregion
        #region Instrument Controller accessors
        public IControllerMonitoring ControllerMonitoring
        {
            get { return _controllerMonitoring; }
        }
        #endregion
        //
        //  Methods
        //      GetEOBoardBusy
        //      GetHighGainPINDiodeData
        //      GetSimulationHighGain
        //      GetReferencePINDiodeData
        //      SetLEDValue
        //      GetLEDValue
        //      SetLEDGainValue
        //      AllLEDOff
        //      GetLEDStatus
        //      SetLEDStatus
        //      GetHighGainOffsetValue
        //      SetHighGainOffsetValue
        //      SetLEDColumnDAC
        //      GetEOLEDConfiguration
        //      GetEOConfiguration
        #region Emerging Optics Methods
        public Boolean GetEOBoardBusy(BoardAddress Board)
        {
            // Always reports idle, so WaitWhileBoardBusy and any polling caller proceed at once.
            return false;
        }
        /// <summary>
        /// Scans the column named by Channel from row 0 to row 7 (slots Channel, Channel+12 …
        /// Channel+84) and returns the stored high gain of the first lit LED. With none lit, it
        /// returns a dark value of 1000. Example: channel 3 with only row 2 lit reads _sHighGain at
        /// slot 27.
        /// </summary>
        public Int64 GetHighGainPINDiodeData(BoardAddress Board, int Channel)
        {
            // Channel doubles as the column index here, so only 0 to 11 pass.
            if( Channel < 0 || Channel > 11 )
            {
                throw new XFEApplicationException("Invalid Parameter (GetHighGainPINDiodeData)", XFEApplicationExceptionType.InvalidParameter);
            }
            //  Find first LED in column with non zero value
            int row = -1;
            for( int i = 0; i < 8; i++ )
            {
                if( _LEDStatus[(int)Board - 1, i * 12 + Channel] == true )
                {
                    row = i * 12 + Channel;
                    break;
                }
            }
            if( row == -1 )
            {
                return 1000;
            }
            return _sHighGain[(int)Board - 1, row];
        }
        /// <summary>
        /// Returns the value at slot Channel directly, which is row 0 of that column, whatever LEDs
        /// are lit.
        /// </summary>
        public Int64 GetSimulationHighGain(BoardAddress Board, int Channel)
        {
            if( Channel < 0 || Channel > 11 )
            {
                throw new XFEApplicationException("Invalid Parameter (GetHighGainPINDiodeData)", XFEApplicationExceptionType.InvalidParameter);
            }
            return _sHighGain[(int)Board - 1, Channel];
        }
        /// <summary>
        /// Uses the same column scan as GetHighGainPINDiodeData. A lit column yields its stored
        /// high gain with a reference of 1000; a dark column yields 1000 with a reference of 0.
        /// </summary>
        public List<Int64> GetHighGainAndReferencePINDiodeData(BoardAddress Board, int Channel)
        {
            List<Int64> returnValue = new List<Int64>();
            // Both slots are created first so the branches below can assign by index.
            returnValue.Add(0);
            returnValue.Add(0);
            // Only channels 0 to 11 pass this check. The result list is [high gain, reference].
            if( Channel < 0 || Channel > 11 )
            {
                throw new XFEApplicationException("Invalid Parameter (GetHighGainPINDiodeData)", XFEApplicationExceptionType.InvalidParameter);
            }
            //  Find first LED in column with non zero value
            int r = -1;
            for( int i = 0; i < 8; i++ )
            {
                if( _LEDStatus[(int)Board - 1, i * 12 + Channel] == true )
                {
                    r = i * 12 + Channel;
                    break;
                }
            }
            if( r == -1 )
            {
                returnValue[0] = 1000;
                returnValue[1] = 0;
                return returnValue;
            }
            returnValue[0] = _sHighGain[(int)Board - 1, r];
            returnValue[1] = 1000;
            return returnValue;
        }
        /// <summary>
        /// Returns 1000 when any LED in the column is lit and 0 otherwise, the same value as the
        /// second entry of GetHighGainAndReferencePINDiodeData.
        /// </summary>
        public Int64 GetReferencePINDiodeData(BoardAddress Board, int Channel)
        {
            if( Channel < 0 || Channel > 11 )
            {
                throw new XFEApplicationException("Invalid Parameter (GetReferencePINDiodeData)", XFEApplicationExceptionType.InvalidParameter);
            }
            Boolean bOn = false;
            for( int i = 0; i < 8; i++ )
            {
                if( _LEDStatus[(int)Board - 1, i * 12 + Channel] == true )
                {
                    bOn = true;
                    break;
                }
            }
            if( bOn == false )
            {
                return 0;
            }
            return 1000;
        }
        /// <summary>
        /// Row and column are range-checked but Board is not; its integer value minus one must stay
        /// below NumEOBoards.
        /// </summary>
        public Int64 GetLEDValue(BoardAddress Board, int Row, int Column)
        {
            if( Row < 0 || Row > 7 || Column < 0 || Column > 11 )
            {
                throw new XFEApplicationException("Invalid Parameter (GetLEDValue)", XFEApplicationExceptionType.InvalidParameter);
            }
            return _LEDValues[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)];
        }
        public int GetLEDGainValue(BoardAddress Board, int Row, int Column)
        {
            if( Row < 0 || Row > 7 || Column < 0 || Column > 11 )
            {
                throw new XFEApplicationException("Invalid Parameter (GetLEDGainValue)", XFEApplicationExceptionType.InvalidParameter);
            }
            return _GainValues[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)];
        }
        /// <summary>
        /// Stores the value before the simulated DAC calls, so GetLEDValue sees it even if those
        /// throw. Returns true only when a DAC call throws, so true means failure and false means
        /// success.
        /// </summary>
        public Boolean SetLEDValue(BoardAddress Board, int Row, int Column, Int64 Value)
        {
            if( Row < 0 || Row > 7 || Column < 0 || Column > 11 )
            {
                throw new XFEApplicationException("Invalid Parameter (SetLEDValue)", XFEApplicationExceptionType.InvalidParameter);
            }
            _LEDValues[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)] = Value;
            try
            {
                SetLED_DAC(Board, Row, Column, Value);
                if( _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)] )
                {
                    // Only a lit LED drives its column DAC, so changing an unlit LED's value
                    // leaves the column output alone.
                    SetLEDColumnDAC(Board, Column, _LEDValues[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)]);
                }
            }
            catch { return true; }
            return false;
        }
        /// <summary>
        /// Updates only the stored gain and always reports success (false).
        /// </summary>
        public Boolean SetLEDGainValue(BoardAddress Board, int Row, int Column, int Value)
        {
            if( Row < 0 || Row > 7 || Column < 0 || Column > 11 )
            {
                throw new XFEApplicationException("Invalid Parameter (SetLEDGainValue)", XFEApplicationExceptionType.InvalidParameter);
            }
            _GainValues[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)] = Value;
            return false;
        }
        /// <summary>
        /// Any exception from the DAC read is swallowed and reported as offset 0.
        /// </summary>
        public Int64 GetHighGainOffset(BoardAddress Board, int Channel)
        {
            if( Channel < 0 || Channel > 11 )
            {
                throw new XFEApplicationException("Invalid Parameter (GetHighGainOffset)", XFEApplicationExceptionType.InvalidParameter);
            }
            try
            {
                return GetHighGainOffset_DAC(Board, Channel);
            }
            catch { return 0; }
        }
        /// <summary>
        /// Follows the SetLEDValue convention: true when the DAC write throws, false otherwise.
        /// </summary>
        public Boolean SetHighGainOffset(BoardAddress Board, int Channel, Int64 Value)
        {
            if( Channel < 0 || Channel > 11 )
            {
                throw new XFEApplicationException("Invalid Parameter (SetHighGainOffset)", XFEApplicationExceptionType.InvalidParameter);
            }
            try { SetHighGainOffset_DAC(Board, Channel, Value); }
            catch { return true; }
            return false;
        }
        /// <summary>
        /// Checks the column only; the simulated column DAC keeps no state to update.
        /// </summary>
        public void SetLEDColumnDAC(BoardAddress Board, int Column, Int64 Value)
        {
            if( Column < 0 || Column > 11 )
            {
                throw new XFEApplicationException("Invalid Parameter (SetLEDColumnDAC)", XFEApplicationExceptionType.InvalidParameter);
            }

        }
        /// <summary>
        /// An empty name turns off every available analyte, and null throws at Length. A named
        /// analyte must match GetAvailableAnalytes exactly, since List.Contains is case-sensitive,
        /// so "PH" is rejected here although MapBoard accepts it. ForceIt also switches off LEDs
        /// already recorded as off.
        /// </summary>
        public void AllLEDOff(String AnalyteName = "", Boolean ForceIt = false)
        {
            if( AnalyteName.Length == 0 )
            {
                foreach( string analyte in GetAvailableAnalytes() )
                {
                    AnalyteOFF( analyte, ForceIt );
                }
            }
            else
            {
                if( !GetAvailableAnalytes().Contains( AnalyteName ) )
                {
                    throw new XFEApplicationException("Invalid Parameter (AllLEDOff)", XFEApplicationExceptionType.InvalidParameter);
                }
                AnalyteOFF( AnalyteName, ForceIt );
            }
        }

        public Boolean GetLEDStatus(BoardAddress Board, int Row, int Column)
        {
            if( Column < 0 || Column > 11 || Row < 0 || Row > 7 )
            {
                throw new XFEApplicationException("Invalid Parameter (GetLEDStatus)", XFEApplicationExceptionType.InvalidParameter);
            }
            return _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)];
        }
        /// <summary>
        /// Turning an LED on clears every row of its column first when that LED was off, so this
        /// path leaves at most one lit LED per column; the column DAC then gets that LED's stored
        /// value. Turning off writes 0 to the column DAC and clears only this LED. Example: with
        /// row 2 of column 5 lit, turning on row 6 clears column 5 and then marks row 6.
        /// </summary>
        public void SetLEDStatus(BoardAddress Board, int Row, int Column, Boolean Status)
        {
            if( Column < 0 || Column > 11 || Row < 0 || Row > 7 )
            {
                throw new XFEApplicationException("Invalid Parameter (SetLEDStatus)", XFEApplicationExceptionType.InvalidParameter);
            }
            if( Status )
            {
                Boolean boardChanged = false;
                // If the LED is already lit, the column keeps its state and only the DAC is
                // rewritten.
                if( !_LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)] )
                {
                    boardChanged = true;
                    for( int i = 0; i < 8; i++ )
                    {
                        _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(i, Column)] = false;
                    }
                }
                if( boardChanged )
                {
                    LEDStatusON(Board, Row, Column);
                }
                SetLEDColumnDAC(Board, Column, _LEDValues[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)]);
                _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)] = true;
            }
            else
            {
                SetLEDColumnDAC(Board, Column, 0);
                _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(Row, Column)] = false;
            }
        }
        /// <summary>
        /// When Status is true, lights all 12 LEDs of Row and clears every other row; when false,
        /// clears all rows. An out-of-range row returns silently, unlike the throwing setters. The
        /// masked pass for acquisition 1 that follows writes the same pattern into the masked
        /// slots.
        /// </summary>
        public void SetRowLEDStatus(BoardAddress Board, int Row, Boolean Status)
        {
            if( Row < 0 || Row > 7 )
            {
                return;
            }
            for( int row = 0; row < 8; row++ )
            {
                Boolean bBoardStatus = false;
                if( row == Row && Status == true ) bBoardStatus = true;
                for( int channel = 0; channel < 12; channel++ )
                {
                    _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(row, channel)] = bBoardStatus;
                }
            }
            SetAcqRowLEDStatus(Board, 1, Row, Status);
        }

        /// <summary>
        /// The configuration list is flat, indexed by (board value - 1) * 12 + channel; for
        /// example, board value 2 and channel 5 give index 17. Missing entries up to that index are
        /// padded with gain 1 before reading, so a read can grow the list.
        /// </summary>
        public int GetReferenceGain(BoardAddress Board, int Channel)
        {
            if( Channel < 0 || Channel > 11 )
            {
                throw new XFEApplicationException("Invalid Parameter (GetReferenceGain)", XFEApplicationExceptionType.InvalidParameter);
            }
            int gainIndex = ((int)Board - 1) * 12 + Channel;
            if( gainIndex >= instrumentConfigurationData.ReferenceGains.referenceGains.Count )
            {
                for( int i = instrumentConfigurationData.ReferenceGains.referenceGains.Count; i <= gainIndex; i++ )
                {
                    instrumentConfigurationData.ReferenceGains.referenceGains.Add( 1 );
                }
            }
            return instrumentConfigurationData.ReferenceGains.referenceGains[gainIndex];
        }
        /// <summary>
        /// Accepts only 0 and the powers of two from 1 to 64. Channel is not checked here. With
        /// SaveToConfig false nothing is stored; with true the list is padded as in
        /// GetReferenceGain, updated, and the whole configuration is saved through the service.
        /// </summary>
        public void SetReferenceGain(BoardAddress Board, int Channel, int Gain, Boolean SaveToConfig = true)
        {
            if( Gain != 0 && Gain != 1 && Gain != 2 && Gain != 4 && Gain != 8 && Gain != 16 && Gain != 32 && Gain != 64 )
            {
                throw new XFEApplicationException("Invalid Parameter (SetReferenceGain)", XFEApplicationExceptionType.InvalidParameter);
            }
            if( SaveToConfig )
            {
                int gainIndex = ((int)Board - 1) * 12 + Channel;
                if( gainIndex >= instrumentConfigurationData.ReferenceGains.referenceGains.Count )
                {
                    for( int i = instrumentConfigurationData.ReferenceGains.referenceGains.Count; i <= gainIndex; i++ )
                    {
                        instrumentConfigurationData.ReferenceGains.referenceGains.Add( 1 );
                    }
                }
                instrumentConfigurationData.ReferenceGains.referenceGains[gainIndex] = Gain;
                SaveReferenceGainsToService();
            }
        }

        /// <summary>
        /// Only sets mask entries: Enable false leaves an existing entry in place, and Board is
        /// ignored. The mask row is Acquisition - 1, so acquisitions count from 1. Row and column
        /// are not range-checked.
        /// </summary>
        public void EnableLEDForAcquisition(BoardAddress Board, int Row, int Column, int Acquisition, Boolean Enable)
        {
            if( Enable )
            {
                _LEDMask[Acquisition - 1, LedIndexFromRowAndColumn(Row, Column)] = true;
            }
        }
        /// <summary>
        /// For each slot masked for acquisition Acq, lights it if it lies in Row and Status is true
        /// and clears it otherwise. Unmasked slots keep their state.
        /// </summary>
        public void SetAcqRowLEDStatus(BoardAddress Board, int Acq, int Row, Boolean Status)
        {
            for( int row = 0; row < 8; row++ )
            {
                Boolean bBoardStatus = false;
                if( row == Row && Status == true ) bBoardStatus = true;
                for( int channel = 0; channel < 12; channel++ )
                {
                    if( _LEDMask[Acq - 1, LedIndexFromRowAndColumn(row, channel)] == true )
                    {
                        _LEDStatus[(int)Board - 1, LedIndexFromRowAndColumn(row, channel)] = bBoardStatus;
                    }
                }
            }
        }
        /// <summary>
        /// Every board reports the LED configuration, as does GetEOConfiguration.
        /// </summary>
        public EOConfiguration GetEOLEDConfiguration(BoardAddress Board)
        {
            return EOConfiguration.LED;
        }
        public EOConfiguration GetEOConfiguration (BoardAddress Board)
        {
            return EOConfiguration.LED;
        }
        /// <summary>
        /// Returns at once, matching GetEOBoardBusy always reporting idle.
        /// </summary>
        public void WaitWhileBoardBusy(BoardAddress Board)
        {
        }
        #region Private methods used by class member APIs
        /// <summary>
        /// Row-major over 12 columns: row 3, column 4 gives 40. There is no range check, so callers
        /// validate first.
        /// </summary>
        private int LedIndexFromRowAndColumn(int Row, int Column)
        {
            int LedIndex = Row * 12 + Column;
            return LedIndex;
        }
        /// <summary>
        /// Walks the analyte's rows by columns, maps each cell to a board position and switches it
        /// off through SetLEDStatus. That call also writes 0 to the column DAC, and applies to lit
        /// cells only unless ForceIt is set.
        /// </summary>
        private void AnalyteOFF(String AnalyteName, Boolean ForceIt = false)
        {
            BoardAddress board = MapBoard( AnalyteName );
            for( int r = 0; r < _numRowsPerAnalyte; r++ )
            {
                for( int c = 0; c < _numColumnsPerAnalyte; c++ )
                {
                    IXfePoint2D matrixIndex = MapAnalyteOnBoard( AnalyteName, r, c );
                    if( _LEDStatus[(int)board - 1, LedIndexFromRowAndColumn(matrixIndex.Row , matrixIndex.Column )] || ForceIt )
                    {
                        SetLEDStatus( board, matrixIndex.Row, matrixIndex.Column, false );
                    }
                }
            }
        }
        #endregion
        #region Simulated hardware access

        /// <summary>
        /// Simulated hardware hooks; they are private and empty, so derived classes cannot replace
        /// them.
        /// </summary>
        private void LEDStatusON(BoardAddress Board, int Row, int Column)
        {
        }
        private void SetLED_DAC(BoardAddress Board, int Row, int Column, Int64 Value)
        {
        }
        private void SetHighGainOffset_DAC(BoardAddress Board, int Channel, Int64 Value)
        {
        }
        /// <summary>
        /// Always reports an offset of 0, so GetHighGainOffset and InitOffsets see 0 for every
        /// channel.
        /// </summary>
        private Int64 GetHighGainOffset_DAC(BoardAddress Board, int Channel)
        {
            return 0;
        }
        #endregion
        #endregion
        /// <summary>
        /// First fills the reference-gain list with one entry of 1 per analyte channel; with two
        /// analytes and 12 channels that is 24 entries. It then sets O2 channels to 8, pH channels
        /// to 4 and any other analyte to 0. Each write goes through SetReferenceGain, which pads to
        /// (board - 1) * 12 + channel and saves once per call. The names are compared
        /// case-sensitively here, unlike in MapBoard.
        /// </summary>
        private void LoadReferenceGainsFromBoard()
        {
            instrumentConfigurationData.ReferenceGains.referenceGains.Clear();
            foreach( string analyte in GetAvailableAnalytes() )
            {
                for( int i = 0; i < NumChannelsPerAnalyte; i++ )
                {
                    instrumentConfigurationData.ReferenceGains.referenceGains.Add( 1 );
                }
            }
            foreach( string analyte in GetAvailableAnalytes() )
            {
                int referenceGain = 0;
                if( String.Equals( analyte, "O2" ) )
                {
                    referenceGain = 8;
                }
                else if( String.Equals( analyte, "pH" ) )
                {
                    referenceGain = 4;
                }
                BoardAddress board = MapBoard( analyte );
                for( int c = 0; c < NumChannelsPerAnalyte; c++ )
                {
                    int channel = MapChannelOnBoard( analyte, c );
                    SetReferenceGain( board, channel, referenceGain );
                }
            }
        }
        /// <summary>
        /// A list that is empty or holds 36 or more entries is rebuilt from the defaults and saved.
        /// Otherwise each analyte channel's stored gain is padded if missing and written back
        /// through SetReferenceGain, which saves again. Always returns false.
        /// </summary>
        private Boolean LoadReferenceGainsFromService()
        {
            if( instrumentConfigurationData.ReferenceGains.referenceGains.Count == 0 ||
                instrumentConfigurationData.ReferenceGains.referenceGains.Count >= 36 )
            {
                LoadReferenceGainsFromBoard();
                SaveReferenceGainsToService();
            }
            else
            {
                foreach( string analyte in GetAvailableAnalytes() )
                {
                    BoardAddress board = MapBoard( analyte );
                    for( int c = 0; c < NumChannelsPerAnalyte; c++ )
                    {
                        int channel = MapChannelOnBoard( analyte, c );
                        int gainIndex = ((int)board - 1) * 12 + channel;
                        if( gainIndex >= instrumentConfigurationData.ReferenceGains.referenceGains.Count )
                        {
                            for( int i = instrumentConfigurationData.ReferenceGains.referenceGains.Count; i <= gainIndex; i++ )
                            {
                                instrumentConfigurationData.ReferenceGains.referenceGains.Add( 1 );
                            }
                        }
                        int referenceGain = instrumentConfigurationData.ReferenceGains.referenceGains[gainIndex];
                        SetReferenceGain( board, channel, referenceGain );
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// A failed save is passed to ExceptionHelper instead of being thrown, so callers carry on
        /// with the in-memory values.
        /// </summary>
        private void SaveReferenceGainsToService()
        {
            try
            {
                _configurationService.SaveInstrumentConfigurationData();
            }
            catch( Exception ex )
            {
                ExceptionHelper.HandleException( ex );
            }
        }
        /// <summary>
        /// Sets the simulated high gain of every position of the analyte to Target + 1000, so later
        /// reads of a lit LED there return it; for example, Target 5000 gives 6000. The slot uses
        /// row * 12 + column, as LedIndexFromRowAndColumn does.
        /// </summary>
        virtual public void AdjustHighGain( String AnalyteName, Int64 Target)
        {
            int cRows = NumRowsPerAnalyte;
            int cCols = NumColumnsPerAnalyte;
            BoardAddress board = MapBoard( AnalyteName );
            for( int i = 0; i < cRows; i++ )
            {
                for( int j = 0; j < cCols; j++ )
                {
                    IXfePoint2D matrixIndex = MapAnalyteOnBoard( AnalyteName, i, j );
                    int r = matrixIndex.Row * 12 + matrixIndex.Column;
                    _sHighGain[(int)board - 1, r] = Target + 1000;
                }
            }
        }

        /// <summary>
        /// The default mapping mirrors the matrix: analyte row 0, column 0 lands on board row 7,
        /// column 11.
        /// </summary>
        virtual public IXfePoint2D MapAnalyteOnBoard( String AnalyteName, int Row, int Column )
        {
            return new XfePoint2D( 7 - Row, 11 - Column );
        }
        /// <summary>
        /// Compares case-insensitively; an unknown name gives NOT_VALID, and callers still subtract
        /// one from its integer value to index the arrays.
        /// </summary>
        virtual public BoardAddress MapBoard( String AnalyteName )
        {
            if( String.Equals( AnalyteName.ToUpper(), "O2" ) ) return BoardAddress.EO1;
            if( String.Equals( AnalyteName.ToUpper(), "PH" ) ) return BoardAddress.EO2;
            return BoardAddress.NOT_VALID;
        }
        /// <summary>
        /// Mirrors channels by default: 0 becomes 11 and 11 becomes 0.
        /// </summary>
        virtual public int MapChannelOnBoard( String AnalyteName, int channel)
        {
            return 11 - channel;
        }
        /// <summary>
        /// Row is ignored; the board channel depends only on the column.
        /// </summary>
        virtual public int MapChannelOnBoard( String AnalyteName, int Row, int Column)
        {
            return MapChannelOnBoard( AnalyteName, Column);
        }
        /// <summary>
        /// Builds a new list on each call; its count sizes the LED mask, and its order sets the
        /// order of every per-analyte loop.
        /// </summary>
        virtual public List<String> GetAvailableAnalytes()
        {
            return new List<string>{ "O2", "pH"};
        }
        /// <summary>
        /// Gives one reference reading per analyte channel after board and channel mapping: 1000
        /// for a lit column, 0 for a dark one.
        /// </summary>
        virtual public List<Int64> ReadLowGains( String AnalyteName )
        {
            List<Int64> returnValue = new List<Int64>();
            for( int i = 0; i < NumChannelsPerAnalyte; i++ )
            {
                returnValue.Add( GetReferencePINDiodeData( MapBoard( AnalyteName ), MapChannelOnBoard( AnalyteName, i ) ) );
            }
            return returnValue;
        }
        /// <summary>
        /// Entries follow analyte channel order, so under the default mapping the first entry comes
        /// from board channel 11.
        /// </summary>
        virtual public List<Int64> ReadHighGains( String AnalyteName )
        {
            List<Int64> returnValue = new List<Int64>();
            for( int i = 0; i < NumChannelsPerAnalyte; i++ )
            {
                returnValue.Add( GetHighGainPINDiodeData( MapBoard( AnalyteName ), MapChannelOnBoard( AnalyteName, i ) ) );
            }
            return returnValue;
        }
        /// <summary>
        /// Each read goes through GetReferenceGain, so it can pad the configuration list as a side
        /// effect.
        /// </summary>
        virtual public List<int> ReadReferenceGains( String AnalyteName )
        {
            List<int> returnValue = new List<int>();
            for( int i = 0; i < NumChannelsPerAnalyte; i++ )
            {
                returnValue.Add( GetReferenceGain( MapBoard( AnalyteName ), MapChannelOnBoard( AnalyteName, i ) ) );
            }
            return returnValue;
        }


        /// <summary>
        /// Rise-time test members do nothing in the simulation, and their counters report 0.
        /// </summary>
        public void SetRiseTimeTestDelta( BoardAddress Board, int Delta )
        {
        }
        #region RiseTime Test
        public void SetRiseTimeTestSampleSize( BoardAddress Board, int Size )
        {
        }
        public void StartRiseTimeTest( BoardAddress Board, int Ticks, int Channel )
        {
        }
        public int GetRiseTimeTestSamplesTransfered( BoardAddress Board )
        {
            return 0;
        }

        #endregion
        /// <summary>
        /// Throws when the monitoring link reports it is not connected; otherwise returns three
        /// zero bytes.
        /// </summary>
        public Byte[] GetArgusBoardStatus( BoardAddress Board )
        {
            if( !ControllerMonitoring.XFECommunication.Connected )
            {
                throw new XFEInstrumentControllerException("Lost communication (GetArgusBoardStatus)", XFEInstrumentControllerExceptionType.LostCommunication);
            }
            Byte[] status = new Byte[3];
            return status;
        }
        public int GetRiseTimeTestSamplesLeftToTransfer( BoardAddress Board )
        {
            return 0;
        }
        /// <summary>
        /// Returns NumDataToTransfer zeros; a count of zero or less gives an empty list.
        /// </summary>
        public List<Int64> GetRiseTimeTestData( BoardAddress Board, int NumDataToTransfer )
        {
            List<Int64> rtList = new List<Int64>();
            for( int i = 0; i < NumDataToTransfer; i++ )
            {
                rtList.Add( 0 );
            }
            return rtList;
        }
        /// <summary>
        ///   Get member data from a 75B board that does not have a specialized interface (like rise time test) defined.
        /// </summary>
        /// <param name="BA">Target EO board</param>
        /// <param name="PropertyName">Member data to query</param>
        /// <returns>Value of requested member data</returns>
        virtual public Object GetSpecialProperty( BoardAddress BA, String PropertyName )
        {
            // Returns a boxed integer 0 for any property name.
            return 0;
        }
        /// <summary>
        ///   Set member data m a 75B board that does not have a specialized interface (like rise time test) defined.
        /// </summary>
        /// <param name="BA">Target EO board</param>
        /// <param name="PropertyName">Member data to update</param>
        /// <param name="Value">Value of new member data</param>
        virtual public void SetSpecialProperty( BoardAddress BA, String PropertyName, Object Value )
        {
        }
        /// <summary>
        /// Does nothing in the simulation.
        /// </summary>
        virtual public void SynchronizeTimeEO(BoardAddress Board)
        {

        }
        #endregion
    }

}
