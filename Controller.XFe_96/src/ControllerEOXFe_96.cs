/*
 * Reads electro-optical counts for the O2 and pH analytes, each on its own main board. MapBoard
 * picks the board by name, and the mapping methods reverse row, column and channel order. A gain
 * read is a fixed sequence: DoArgusADC starts a conversion, the base WaitWhileBoardBusy waits, and
 * GetADC fetches twelve counts that the Read methods reorder. Hardware calls throw a
 * lost-communication exception when the link is down or a send fails.
 */
using ControllerBase;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;

namespace Controller.XFe_96
{
    public class ControllerEOXFe_96 : ControllerEOBase
    {

        /// <summary>
        /// Sets this controller's minimum firmware value to 0.52; the four leading numbers go to
        /// the base unchanged.
        /// </summary>
        public ControllerEOXFe_96(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(2, 8, 12, 12, InstrMon, configurationService)
        {
            MinimumFirmware = 0.52;
        }

        /// <summary>
        /// Ignores the analyte and mirrors both axes: row 0, column 0 gives (7, 11), and row 7,
        /// column 11 gives (0, 0).
        /// </summary>
        public override IXfePoint2D MapAnalyteOnBoard(string AnalyteName, int Row, int Column)
        {
            return new XfePoint2D(7 - Row, 11 - Column);
        }

        /// <summary>
        /// Compares the upper-cased name, so "o2" or "O2" gives Mainboard1 and "ph" or "pH" gives
        /// MainboardBoard2. Any other name gives Invalid, and a null name throws from ToUpper.
        /// </summary>
        public override BoardAddress MapBoard(string AnalyteName)
        {
            if (string.Equals(AnalyteName.ToUpper(), "O2"))
            {
                return BoardAddress.Mainboard1;
            }
            else if (string.Equals(AnalyteName.ToUpper(), "PH"))
            {
                return BoardAddress.MainboardBoard2;
            }
            else
                return BoardAddress.Invalid;
        }

        /// <summary>
        /// Channel 0 becomes 11 and channel 11 becomes 0, whatever the analyte.
        /// </summary>
        public override int MapChannelOnBoard(string AnalyteName, int channel)
        {
            return 11 - channel;
        }

        /// <summary>
        /// The row is dropped; only the column is reversed.
        /// </summary>
        public override int MapChannelOnBoard(string AnalyteName, int Row, int Column)
        {
            return MapChannelOnBoard(AnalyteName, Column);
        }

        public override List<string> GetAvailableAnalytes()
        {
            return new List<string>() { "O2", "pH" };
        }

        /// <summary>
        /// Only starts the conversion and returns no data. Byte 3 is 0x10 for Low and 0 for any
        /// other type. A send failure is rethrown as XFEApplicationException, and the original
        /// exception is dropped.
        /// </summary>
        public void DoArgusADC(BoardAddress Board, ADCType Type)
        {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (DoArgusADC)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            byte[] CMD_GET_AD_COUNTS = { 35, 0, 0, 0 };
            //value
            if (Type == ADCType.Low)
            {
                CMD_GET_AD_COUNTS[3] = 0x10;
            }
            else
            {
                CMD_GET_AD_COUNTS[3] = 0;
            }
            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, CMD_GET_AD_COUNTS);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (DoArgusADC)", XFEApplicationExceptionType.LostCommunication);
            }
        }

        /// <summary>
        /// Channel n combines reply bytes 2n+1 and 2n, in that argument order, through MakeLong.
        /// Data needs at least 12 elements. Because the loop sits inside the try, a short array
        /// surfaces as the same communication error as a failed transfer.
        /// </summary>
        public void GetADC(BoardAddress Board, long[] Data)
        {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (GetADC)", XFEInstrumentControllerExceptionType.LostCommunication);
            }

            byte[] started = { 36, 0, 0, 0 };
            byte[] reply_AD_Cnts = new byte[2 * 12];

            long Channel;

            try
            {
                ControllerMonitoring.XFECommunication.SendAndGetLong(Board, started, reply_AD_Cnts);
                for (Channel = 11; Channel >= 0; Channel--)
                {
                    Data[Channel] = ElvaVio.Util.BitHelper.MakeLong(reply_AD_Cnts[Channel * 2 + 1], reply_AD_Cnts[Channel * 2]);
                }
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetADC)", XFEApplicationExceptionType.LostCommunication);
            }
        }

        /// <summary>
        /// Returns NumChannelsPerAnalyte counts in reversed order, so item 0 is board channel 11.
        /// That count must not exceed 12, since channel 12 would map to index -1.
        /// </summary>
        public override List<long> ReadLowGains(string AnalyteName)
        {
            long[] Low_Gain_Cnts = new long[12];

            BoardAddress Board = MapBoard(AnalyteName);

            DoArgusADC(Board, ADCType.Low);
            WaitWhileBoardBusy(Board);
            GetADC(Board, Low_Gain_Cnts);

            List<long> dataRequired = new List<long>();
            for (int channelCounter = 0; channelCounter < NumChannelsPerAnalyte; channelCounter++)
            {
                int ReadChannel = MapChannelOnBoard(AnalyteName, channelCounter); //only one row so channel counters are 1:1
                dataRequired.Add(Low_Gain_Cnts[ReadChannel]);
            }
            return dataRequired;
        }

        /// <summary>
        /// Same sequence and ordering as ReadLowGains, using the high-gain command byte.
        /// </summary>
        public override List<long> ReadHighGains(string AnalyteName)
        {
            long[] High_Gain_Cnts = new long[12];
            BoardAddress Board = MapBoard(AnalyteName);

            DoArgusADC(Board, ADCType.High);
            WaitWhileBoardBusy(Board);
            GetADC(Board, High_Gain_Cnts);

            List<long> dataRequired = new List<long>();
            for (int channelCounter = 0; channelCounter < NumChannelsPerAnalyte; channelCounter++)
            {
                int ReadChannel = MapChannelOnBoard(AnalyteName, channelCounter); //only one row so channel counters are 1:1
                dataRequired.Add(High_Gain_Cnts[ReadChannel]);
            }
            return dataRequired;
        }

        /// <summary>
        /// Runs no conversion; it asks the base GetReferenceGain for each reversed channel, so item
        /// 0 is again board channel 11.
        /// </summary>
        public override List<int> ReadReferenceGains(string AnalyteName)
        {
            BoardAddress Board = MapBoard(AnalyteName);
            List<int> dataRequired = new List<int>();

            for (int channelCounter = 0; channelCounter < NumChannelsPerAnalyte; channelCounter++)
            {
                int ReadChannel = MapChannelOnBoard(AnalyteName, channelCounter); //only one row so channel counters are 1:1
                // this takes board / channel since this is used to setup ADC.
                int value = GetReferenceGain(Board, ReadChannel);
                dataRequired.Add(value);
            }
            return dataRequired;
        }
    }
}
