/*
 * Simulates the electro-optics controller for a board carrying two analytes, O2 and pH. It maps
 * each analyte and sensor position onto one board and onto slots of a 12-entry ADC buffer. A gain
 * read first records the ADC type with DoArgusADC, then waits on the board. GetADC then fills the
 * buffer according to the recorded type, and the analyte's entries are picked out by channel
 * mapping. The _sADCType field is the only state carried between these calls, so their order
 * matters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using ControllerBase;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Controller.XFe_24Sim
{
    public class ControllerEOXFe_24Sim : ControllerEOSimulationBase
    {
        public ControllerEOXFe_24Sim(IControllerMonitoring InstrMon, IConfigurationService configurationService) 
            : base(1, 4, 6, 4, InstrMon, configurationService)
        {
            MinimumFirmware = 0.52;
        }

        /// <summary>
        /// x counts columns down from 7, and y interleaves the analytes with a stride of 3: pH at
        /// 3*Row, O2 at 3*Row+2. For Row 1, Column 2 this gives x 5, with y 3 for pH or 5 for O2.
        /// Matching ignores case, and any other analyte yields (-1, -1).
        /// </summary>
        public override IXfePoint2D MapAnalyteOnBoard(string AnalyteName, int Row, int Column)
        {
            int x = 7 - Column;
            if (string.Equals(AnalyteName, "pH", StringComparison.OrdinalIgnoreCase))
            {
                int y = 0 + (Row * 3);
                return new XfePoint2D(x, y);
            }
            if (string.Equals(AnalyteName, "O2", StringComparison.OrdinalIgnoreCase))
            {
                int y = 2 + (Row * 3);
                return new XfePoint2D(x, y);
            }
            return new XfePoint2D(-1, -1);
        }
        /// <summary>
        /// Both analytes sit on Board3, and any other name returns the enum cast from -1. ToUpper
        /// on a null name throws.
        /// </summary>
        public override BoardAddress MapBoard(string AnalyteName)
        {
            if (AnalyteName.ToUpper() == "O2")
                return BoardAddress.Board3;
            if (AnalyteName.ToUpper() == "PH")
                return BoardAddress.Board3;
            return (BoardAddress)(-1);
        }
        /// <summary>
        /// Matching here is exact and case-sensitive, so "PH" gives -1. Example: channel 3 maps to
        /// 9 for pH and to 11 for O2, which is the last slot of the 12-entry buffer used by the
        /// read methods.
        /// </summary>
        public override int MapChannelOnBoard(string AnalyteName, int channel)
        {

            if (AnalyteName == "pH")
            {
                return 0 + (channel * 3);
            }
            if (AnalyteName == "O2")
            {
                return 2 + (channel * 3);
            }
            return -1;
        }
        /// <summary>
        /// Column is ignored; only Row picks the channel.
        /// </summary>
        public override int MapChannelOnBoard(string AnalyteName, int Row, int Column)
        {
            return MapChannelOnBoard(AnalyteName, Row);
        }
        public override List<string> GetAvailableAnalytes()
        {
            return new List < string > { "O2", "pH" };
        }
        /// <summary>
        /// Set by DoArgusADC and read by GetADC, so it holds whichever type was requested last.
        /// </summary>
        private ADCType _sADCType;
        /// <summary>
        /// Only records the type; Board is not used.
        /// </summary>
        public void DoArgusADC(BoardAddress Board, ADCType Type)
        {
            _sADCType = Type;

        }
        /// <summary>
        /// Fills indexes 11 down to 0 from the base-class diode data for the recorded type, so Data
        /// needs at least 12 entries. For any type other than LowGain or HighGain, the array is
        /// left as passed.
        /// </summary>
        public void GetADC(BoardAddress Board, long[] Data)
        {
            int i;

            for (i = 11; i >= 0; i--)
            {
                switch (_sADCType)
                {
                    case ADCType.LowGain:
                        Data[i] = GetReferencePINDiodeData(Board, i);
                        break;
                    case ADCType.HighGain:
                        Data[i] = GetHighGainPINDiodeData(Board, i);
                        break;
                }
            }
        }
        /// <summary>
        /// The mapped index must stay below 12. With a stride of 3, pH and O2 channels up to 3 fit,
        /// while channel 4 would index past the buffer. The result has one entry per channel, in
        /// channel order.
        /// </summary>
        public override List<long> ReadLowGains(string AnalyteName)
        {
            long[] _longBuffertoRead = new long[12];
            var board = MapBoard(AnalyteName);
            // Must come before GetADC, which reads the type stored here.
            DoArgusADC(board, ADCType.LowGain);
            WaitWhileBoardBusy(board);
            GetADC(board, _longBuffertoRead);
            List<long> res = new List<long>();
            for (int index = 0, numChannels = NumChannelsPerAnalyte; index < numChannels; index++)
            {
                int channel = MapChannelOnBoard(AnalyteName, index);
                res.Add(_longBuffertoRead[channel]);
            }
            return res;
        }
        /// <summary>
        /// Same sequence as ReadLowGains, but with the high-gain diode data.
        /// </summary>
        public virtual List<long> ReadHighGains(string AnalyteName)
        {
            long[] _longBuffertoRead = new long[12];
            BoardAddress board = MapBoard(AnalyteName);
            DoArgusADC(board, ADCType.HighGain);
            WaitWhileBoardBusy(board);
            GetADC(board, _longBuffertoRead);
            List<long> res = new List<long>();
            for (int index = 0, numChannels = NumChannelsPerAnalyte; index < numChannels; index++)
            {
                int channel = MapChannelOnBoard(AnalyteName, index);
                res.Add(_longBuffertoRead[channel]);
            }
            return res;
        }
        /// <summary>
        /// Needs no ADC step: each reference gain is fetched straight from the base class at the
        /// mapped board channel.
        /// </summary>
        public override List<int> ReadReferenceGains(string AnalyteName)
        {
            var board = MapBoard(AnalyteName);
            List<int> res = new List<int>();
            for (int index = 0, numChannels = NumChannelsPerAnalyte; index < numChannels; index++)
            {
                int channel = MapChannelOnBoard(AnalyteName, index);
                int gain = GetReferenceGain(board, channel);
                res.Add(gain);
            }
            return res;
        }
    }
}
