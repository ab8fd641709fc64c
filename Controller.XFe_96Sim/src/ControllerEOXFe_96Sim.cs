/*
 * Simulates the optical reader for two analytes, O2 and pH, each on its own board. A low- or
 * high-gain read maps the analyte to a board and requests an ADC type with DoArgusADC. It then
 * waits on the board, and GetADC fills a 12-slot array according to the stored type. The results
 * are reordered through the reversed channel map. The stored ADC type is the only state these
 * calls share, so DoArgusADC must run before GetADC.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces.Services;
using Microsoft.Practices.Prism.Events;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Commands;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;
using System.IO.Ports;
using MIRONO.Infrastructure.Instrument.Controller;
using Xfe.Instrument.Controller.Enums;
using System.Security.Cryptography;
using ControllerBase;

namespace Controller.XFe_96Sim
{
    public class ControllerEOXFe_96Sim:ControllerEOSimulationBase
    {
        
        private ADCType _sADCType;

        public ControllerEOXFe_96Sim(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(2, 8, 12,12, InstrMon, configurationService)
        {
            MinimumFirmware = 0.3;
        }

        /// <summary>
        /// Mirrors both coordinates and ignores the analyte name: row 0, column 0 becomes (7, 11),
        /// and row 7, column 11 becomes (0, 0).
        /// </summary>
        public override MIRONO.Infrastructure.Interfaces.IXfePoint2D MapAnalyteOnBoard(String AnalyteName, Int32 Row, Int32 Column)
        {
            
            return new XfePoint2D(7 - Row, 11 - Column);
        }

        public override MIRONO.Client.Domain.BoardAddress MapBoard(String AnalyteName)
        {

            // The name is upper-cased before comparing, so "o2" and "Ph" also match. Any other
            // name yields BoardAddressUnknown, and a null name throws.
            if (String.Equals(AnalyteName.ToUpper(), "O2"))
                return MIRONO.Client.Domain.BoardAddress.BoardAddress1;
            if (String.Equals(AnalyteName.ToUpper(), "PH"))
                return MIRONO.Client.Domain.BoardAddress.BoardAddress2;
            return MIRONO.Client.Domain.BoardAddress.BoardAddressUnknown;
        }

        public override Int32 MapChannelOnBoard(String AnalyteName, Int32 channel)
        {
            // Reverses channel order, so channel 0 maps to 11 and 11 maps to 0. Inputs outside 0
            // to 11 give indexes outside the 12-slot arrays used by the read methods.
            return (11 - channel);
        }

        public override Int32 MapChannelOnBoard(String AnalyteName, Int32 Row, Int32 Column)
        {
            // Only the column picks the channel; the row is ignored.
            return (MapChannelOnBoard(AnalyteName, Column));
        }

        public override List<String> GetAvailableAnalytes()
        {
            return new List<String>() { "O2", "pH" };
        }

        public void DoArgusADC(BoardAddress Board, ADCType Type)
        {
            _sADCType = Type;
        }

        public void GetADC(BoardAddress Board, Int64[] Data)
        {
            // Walks every slot from 11 down to 0, so Data needs at least 12 entries. An ADC type
            // other than Reference or HighGain leaves the slots as they were.
            for (int chan = 11; chan >= 0; chan--)
            {
                switch (_sADCType)
                {
                    case ADCType.Reference:
                        Data[chan] = GetReferencePINDiodeData(Board, chan);
                        break;
                    case ADCType.HighGain:
                        Data[chan] = GetHighGainPINDiodeData(Board, chan);
                        break;


                }
            }

        }

        public override List<Int64> ReadLowGains(String AnalyteName)
        {

            long[] ChannelData = new Int64[12];
            MIRONO.Client.Domain.BoardAddress Address = MapBoard(AnalyteName);

            DoArgusADC(Address, ADCType.Reference);
            WaitWhileBoardBusy(Address);

            GetADC(Address, ChannelData);

            List<Int64> AnalyteData = new List<Int64>();

            // Output position ii holds board channel 11 - ii; for example, position 0 reads
            // ChannelData[11].
            for (int ii = 0; ii < NumChannelsPerAnalyte; ii++)
            {
                int channel = MapChannelOnBoard(AnalyteName, ii);
                AnalyteData.Add(ChannelData[channel]);
            }

            return AnalyteData;
        }

        public virtual List<Int64> ReadHighGains(String AnalyteName)
        {
            long[] ChannelData = new Int64[12];
            MIRONO.Client.Domain.BoardAddress Address = MapBoard(AnalyteName);

            // Same sequence as ReadLowGains, but requests the high-gain ADC type.
            DoArgusADC(Address, ADCType.HighGain);
            WaitWhileBoardBusy(Address);

            GetADC(Address, ChannelData);
            List<Int64> AnalyteData = new List<Int64>();

            for (int ii = 0; ii < NumChannelsPerAnalyte; ii++)
            {
                int channel = MapChannelOnBoard(AnalyteName, ii);
                AnalyteData.Add(ChannelData[channel]);
            }

            return AnalyteData;
        }

        public virtual List<Int32> ReadReferenceGains(String AnalyteName)
        {
            MIRONO.Client.Domain.BoardAddress Address = MapBoard(AnalyteName);
            List<Int32> AnalyteData = new List<Int32>();

            for (int ii = 0; ii < NumChannelsPerAnalyte; ii++)
            {
                int channel = MapChannelOnBoard(AnalyteName, ii);
                // Reference gains come straight from GetReferenceGain for each channel, with no
                // ADC request or wait step.
                Int32 DataOut = GetReferenceGain(Address, channel);
                AnalyteData.Add(DataOut);
            }

            return AnalyteData;
        }
    }
}
