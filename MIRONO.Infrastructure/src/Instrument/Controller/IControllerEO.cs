/*
 * Declares control of the EO boards, each addressed by a BoardAddress. It covers LED on/off state,
 * drive value and gain per row and column, and PIN diode high-gain and reference readings with
 * their offsets and gains. It maps an analyte name to its board, channel and row/column position.
 * A rise-time test is exposed through settings, a start call, counters of samples left and
 * transferred, and a data fetch. The analyte-based calls let callers work by analyte while the
 * board-based calls take the board, channel, row and column directly.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Infrastructure.Instrument.Controller
{
    public interface IControllerEO
    {
        /// <summary>
        /// The per-analyte counts give the row, column and channel ranges to use with the
        /// analyte-based mapping calls below.
        /// </summary>
        int NumChannelsPerAnalyte { get; }
        int NumRowsPerAnalyte { get; }
        int NumColumnsPerAnalyte { get; }
        int NumWellsPerAnalyte { get; }
        int NumEOBoards { get; }
        double MinimumFirmware { get; set; }
        void AllLEDOff(string AnalyteName = "", bool ForceIt = false);
        long GetHighGainOffset(BoardAddress Board, int Channel);
        bool SetHighGainOffset(BoardAddress Board, int Channel, long Value);
        long GetHighGainPINDiodeData(BoardAddress Board, int Channel);
        void SetLEDStatus(BoardAddress Board, int Row, int Column, bool Status);
        bool SetLEDValue(BoardAddress Board, int Row, int Column, long Value);
        long GetLEDValue(BoardAddress Board, int Row, int Column);
        bool SetLEDGainValue(BoardAddress Board, int Row, int Column, int Value);
        int GetLEDGainValue(BoardAddress Board, int Row, int Column);
        void SetAcqRowLEDStatus(BoardAddress Board, int Acq, int Row, bool Status);
        void EnableLEDForAcquisition(BoardAddress Board, int Row, int Column, int Acquisition, bool Enable);
        void InitOffsets();
        /// <summary>
        /// Turns an analyte's row and column into a position on its board; MapBoard gives which
        /// board that analyte lives on.
        /// </summary>
        IXfePoint2D MapAnalyteOnBoard(string AnalyteName, int Row, int Column);
        BoardAddress MapBoard(string AnalyteName);
        /// <summary>
        /// There are two overloads, one taking an analyte channel index and one taking a row and
        /// column, and both return a channel number on the board.
        /// </summary>
        int MapChannelOnBoard(string AnalyteName, int channel);
        int MapChannelOnBoard(string AnalyteName, int Row, int Column);
        List<string> GetAvailableAnalytes();
        List<long> GetHighGainAndReferencePINDiodeData(BoardAddress Board, int Channel);
        int GetReferenceGain(BoardAddress Board, int Channel);
        /// <summary>
        /// saveToConfig defaults to true, so a call also records the gain in configuration unless
        /// the caller passes false.
        /// </summary>
        void SetReferenceGain(BoardAddress Board, int Channel, int Gain, bool saveToConfig = true);
        bool GetLEDStatus(BoardAddress Board, int Row, int Column);
        long GetReferencePINDiodeData(BoardAddress Board, int Channel);
        void AdjustHighGain(string AnalyteName, long Target);
        List<long> ReadLowGains(string AnalyteName);
        System.Collections.Generic.List<long> ReadHighGains(string AnalyteName);
        System.Collections.Generic.List<int> ReadReferenceGains(string AnalyteName);
        void SetRiseTimeTestDelta(BoardAddress Board, int Delta);
        void SetRiseTimeTestSampleSize(BoardAddress Board, int Delta);
        void StartRiseTimeTest(BoardAddress Board, int Ticks, int Channel);
        byte[] GetArgusBoardStatus(BoardAddress Board);
        int GetRiseTimeTestSamplesLeftToTransfer(BoardAddress Board);
        int GetRiseTimeTestSamplesTransfered(BoardAddress Board);
        /// <summary>
        /// NumDataToTransfer sets how many rise-time samples to fetch; the two counters above
        /// report how many are still waiting and how many have already moved.
        /// </summary>
        List<long> GetRiseTimeTestData(BoardAddress Board, int NumDataToTransfer);
        /// <summary>
        /// A string-keyed property bag per board, for settings that have no dedicated member here.
        /// </summary>
        object GetSpecialProperty(BoardAddress BA, string PropertyName);
        void SetSpecialProperty(BoardAddress BA, string PropertyName, object Value);
        void SynchronizeTimeEO(BoardAddress BA);
    }
}
