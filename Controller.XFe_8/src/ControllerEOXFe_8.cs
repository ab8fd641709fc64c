/*
 * Controls the EO_1 board for two analytes, "O2" and "pH", which both map to that one board. The
 * Map methods turn an analyte name into a board, a channel and a grid point. The Read methods use
 * those maps in a loop of NumChannelsPerAnalyte steps, reading each value through base-class
 * getters. Reference gains live on the board: the O2ReferenceGain and pHReferenceGain properties
 * exchange four-byte commands through ControllerMonitoring.XFECommunication, and SetReferenceGain
 * and the special-property methods route into them. Each property or method here that sends a
 * command itself checks the connection first and rethrows a failed transfer as an
 * XFEApplicationException.
 */
using ControllerBase;
using System;
using System.Collections.Generic;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using Xfe.Instrument.Controller;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;

namespace Controller.XFe_8
{
    public class ControllerEOXFe_8 : ControllerBase.ControllerEOBase
    {
        public ControllerEOXFe_8(IControllerMonitoring InstrMon, MIRONO.Infrastructure.Interfaces.Services.IConfigurationService configurationService) : base(1, 8, 1, 1, InstrMon, configurationService)
        {
            // MinimumFirmware is set to 0.3 here, while the O2 reference-gain property separately
            // checks the EO_1 revision against 0.40 on every access.
            MinimumFirmware = 0.3;
        }
        #region Public Property
        /// <summary>
        /// The getter reads the LED state from the board of the first listed analyte ("O2", which
        /// maps to EO_1). The setter writes to the board of every listed analyte, so with both
        /// analytes on EO_1 that board receives the value twice. Both accessors throw before
        /// touching any board when the link is down.
        /// </summary>
        public bool HeartbeatLED
        {
            get
            {
                if (ControllerMonitoring.XFECommunication.Connected == false)
                    throw new XFEInstrumentControllerException("Lost communication (AllLEDOff)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);
                BoardAddress Board = MapBoard(GetAvailableAnalytes()[0]);
                return GetHeartbeatLED(Board);
            }
            set
            {
                if (ControllerMonitoring.XFECommunication.Connected == false)
                    throw new XFEInstrumentControllerException("Lost communication (AllLEDOff)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);

                foreach (string analyte in GetAvailableAnalytes())
                {
                    BoardAddress Board = MapBoard(analyte);
                    SetHeartbeatLED(Board, value);
                }
            }
        }
        public bool GetHeartbeatLED(BoardAddress Board)
        {
            return false;
        }
        public void SetHeartbeatLED(BoardAddress Board, bool status)
        {
        }


        #endregion
        #region Public methods
        /// <summary>
        /// Row passes through unchanged and the Column argument is not used. The column comes from
        /// the analyte name compared through ToUpper, so "pH" from GetAvailableAnalytes gives 1,
        /// "O2" gives 0, and any other name also gives 0. Example: ("pH", 3, 7) returns the point
        /// (3, 1). A null name throws NullReferenceException at ToUpper.
        /// </summary>
        public override IXfePoint2D MapAnalyteOnBoard(string AnalyteName, int Row, int Column)
        {
            int R = Row;
            int C = 0;
            if (string.Equals(AnalyteName.ToUpper(), "O2"))
            {
                C = 0;
            }
            else if (string.Equals(AnalyteName.ToUpper(), "PH"))
            {
                C = 1;
            }
            return new XfePoint2D(R, C);
        }

        /// <summary>
        /// Every analyte name, known or not, maps to EO_1.
        /// </summary>
        public override BoardAddress MapBoard(string AnalyteName)
        {
            return BoardAddress.EO_1;
        }

        /// <summary>
        /// The channel argument is ignored: "O2" maps to board channel 0 and "pH" in any letter
        /// case maps to 1. Unknown names fall back to 0, the same as O2.
        /// </summary>
        public override int MapChannelOnBoard(string AnalyteName, int channel)
        {
            if (string.Equals(AnalyteName.ToUpper(), "O2"))
            {
                return 0;
            }
            else if (string.Equals(AnalyteName.ToUpper(), "PH"))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Passes Column as the channel, which the two-argument overload ignores, so the result
        /// depends only on the analyte name.
        /// </summary>
        public override int MapChannelOnBoard(string AnalyteName, int Row, int Column)
        {
            return MapChannelOnBoard(AnalyteName, Column);
        }


        /// <summary>
        /// Builds a new list on each call, so callers can change it without affecting later calls.
        /// O2 comes first, and the HeartbeatLED getter reads index 0.
        /// </summary>
        public override List<string> GetAvailableAnalytes()
        {
            List<string> analyteNames = new List<string> { "O2", "pH" };
            return analyteNames;

        }
        /// <summary>
        /// Collects NumChannelsPerAnalyte values from GetReferencePINDiodeData on the analyte's
        /// board. MapChannelOnBoard ignores the loop index, so every entry comes from the same
        /// channel. For example, "pH" reads EO_1 channel 1 on each iteration.
        /// </summary>
        public override List<long> ReadLowGains(string AnalyteName)
        {
            BoardAddress Board = MapBoard(AnalyteName);
            long Data;
            List<long> result = new List<long>();
            for (int i = 0; i < NumChannelsPerAnalyte; i++)
            {
                int Channel = MapChannelOnBoard(AnalyteName, i);
                Data = GetReferencePINDiodeData(Board, Channel);
                result.Add(Data);
            }
            return result;
        }
        /// <summary>
        /// Uses the same loop as ReadLowGains but calls GetHighGainPINDiodeData, so every iteration
        /// again reads the single channel chosen by the analyte name.
        /// </summary>
        public override List<long> ReadHighGains(string AnalyteName)
        {
            BoardAddress Board = MapBoard(AnalyteName);
            long Data;
            List<long> result = new List<long>();
            for (int i = 0; i < NumChannelsPerAnalyte; i++)
            {
                int Channel = MapChannelOnBoard(AnalyteName, i);
                Data = GetHighGainPINDiodeData(Board, Channel);
                result.Add(Data);
            }
            return result;
        }
        /// <summary>
        /// Uses the same loop shape and calls the GetReferenceGain override below. That override
        /// defers to the base class rather than to the board-side gain properties.
        /// </summary>
        public override List<int> ReadReferenceGains(string AnalyteName)
        {
            BoardAddress Board = MapBoard(AnalyteName);
            int Data;
            List<int> result = new List<int>();
            for (int i = 0; i < NumChannelsPerAnalyte; i++)
            {
                int Channel = MapChannelOnBoard(AnalyteName, i);
                Data = GetReferenceGain(Board, Channel);
                result.Add(Data);
            }
            return result;
        }

        /// <summary>
        /// Sends command 0x25 with the duration in byte 1, after a connection check that throws
        /// when the link is down. The duration is clamped into a byte: negative values become 1,
        /// values above 255 become 255, and 0 is sent as 0, so 300 sends 0xFF. Any send failure is
        /// rethrown as XFEApplicationException.
        /// </summary>
        public void GoOffline(BoardAddress Board, int duration)
        {
            TraceHelper.WriteInfo("GoOffline; EO go offline {0}", duration);
            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (MotorBoardRevision)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);

            if (duration < 0)
                duration = 1;

            if (duration > 255)
                duration = 255;

            byte[] Data = new byte[]{ 0x25, (byte)duration, 0x00, 0x00 };

            try
            {
                ControllerMonitoring.XFECommunication.Send(Board, Data);
            }
           catch
            {
                throw new XFEApplicationException("Communication Error (GoOffline)", XFEApplicationExceptionType.KeyNotFound);
            }
         }

       
        #endregion

       #region Special Property
        /// <summary>
        /// Matches PropertyName case-insensitively. The two gain entries read the board-side
        /// properties, which always address EO_1 whatever BA is. Unknown names return a boxed int 0
        /// instead of throwing.
        /// </summary>
        public override object GetSpecialProperty(BoardAddress BA, string PropertyName)
        {
            switch (PropertyName.ToLower())
            {
                case "heartbeatled": return GetHeartbeatLED(BA);
                case "o2referencegain":return O2ReferenceGain;
                case "phreferencegain":return pHReferenceGain;
                default: return 0;
            }
        }

        /// <summary>
        /// Value is unboxed directly, so it must already be a bool for "heartbeatled" and an int
        /// for the gain names; any other type throws InvalidCastException. Unknown names are
        /// ignored. A gain written here goes straight to the board and skips the base
        /// SetReferenceGain.
        /// </summary>
        public override void SetSpecialProperty(BoardAddress BA, string PropertyName, object Value)
        {
            switch (PropertyName.ToLower())
            {
                case "heartbeatled":
                    SetHeartbeatLED(BA, (bool)Value);
                    break;
                case "o2referencegain":
                    O2ReferenceGain = (int)Value;
                    break;
                case "phreferencegain":
                    pHReferenceGain = (int)Value;
                    break;
            }
        }
        #endregion
        #region Specific Get/Set

        public override int GetReferenceGain(BoardAddress Board, int Channel)
        {
            return base.GetReferenceGain(Board, Channel);
        }
        /// <summary>
        /// Stores the gain through the base class first, then mirrors it onto the board. Channel 0
        /// goes to O2ReferenceGain and any other channel goes to pHReferenceGain. If Gain is not a
        /// value the properties accept, the base call has already run by the time the property
        /// throws.
        /// </summary>
        public override void SetReferenceGain(BoardAddress Board, int Channel, int Gain, bool SaveToConfig = true)
        {
            base.SetReferenceGain(Board, Channel, Gain, SaveToConfig);
            if (Channel == 0){
                O2ReferenceGain = Gain ;
            }
            else{
                pHReferenceGain =  Gain ;
            }
         }
        #endregion
        #region Specific Property
        /// <summary>
        /// The getter returns 0 without querying the board when the EO_1 firmware revision is below
        /// 0.40. Otherwise it sends read command 0x46 with byte 3 = 0, where the pH getter sends 1.
        /// It returns byte 3 of the four-byte reply, so the result lies between 0 and 255.
        /// </summary>
        public int O2ReferenceGain
        {
            get
            {
                if (ControllerMonitoring.XFECommunication.Connected == false)
                    throw new XFEInstrumentControllerException("Lost communication (Get O2ReferenceGain)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);
                if (ControllerMonitoring.XFECommunication.GetEOFirmwareRevision(BoardAddress.EO_1) < 0.40) return 0;

                byte[] szCommand = new byte[] { 0x46, 0x00, 0x00, 0x00 };
                byte[] iReturn = new byte[4];
                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.EO_1, szCommand, iReturn, true);
                }
                catch
                {
                    throw new XFEApplicationException("Communication Error ( get O2ReferenceGain)", XFEApplicationExceptionType.KeyNotFound);
                }
                return iReturn[3];
            }
            set
            {
                if (ControllerMonitoring.XFECommunication.Connected == false)
                    throw new XFEInstrumentControllerException("Lost communication (set O2tReferenceGain)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);
                // Below firmware 0.40 the write is skipped without an error.
                if (ControllerMonitoring.XFECommunication.GetEOFirmwareRevision(BoardAddress.EO_1) < 0.40) return;
                // Only 0 or a power of two from 1 to 64 is accepted, so the later cast to byte
                // never truncates. The value goes in byte 3 of write command 0x45, with byte 2 = 0
                // where the pH setter uses 1.
                if ((value != 0) && (value != 1) && (value != 2) && (value != 4) && (value != 8) && (value != 16) && (value != 32) && (value != 64)) throw new XFEApplicationException("Invalid Parameter (set O2ReferenceGain 1)", XFEApplicationExceptionType.KeyFieldEmpty);
                byte[] szCommand = new byte[] { 0x45, 0x00, 0x00, 0x00 };
                szCommand[3] = (byte)value;
                try
                {
                    ControllerMonitoring.XFECommunication.Send(BoardAddress.EO_1, szCommand);
                }
                catch
                {
                    throw new XFEApplicationException("Communication Error (set O2ReferenceGain 2)", XFEApplicationExceptionType.KeyNotFound);
                }
            }
        }

        /// <summary>
        /// Performs the same read as the O2 getter with byte 3 = 1, but has no firmware revision
        /// check, so it always queries EO_1 when connected.
        /// </summary>
        public int pHReferenceGain
        {
            get
            {
                if (ControllerMonitoring.XFECommunication.Connected == false)
                    throw new XFEInstrumentControllerException("Lost communication (Get pHReferenceGain)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);

                byte[] szCommand = new byte[] { 0x46, 0x00, 0x00, 0x01 };
                byte[] iReturn = new byte[4];
                try
                {
                    ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.EO_1, szCommand, iReturn, true);
                }
                catch
                {
                    throw new XFEApplicationException("Communication Error ( get pHReferenceGain)", XFEApplicationExceptionType.KeyNotFound);
                }
                return iReturn[3];
            }
            set
            {
                 if (ControllerMonitoring.XFECommunication.Connected == false)
                    throw new XFEInstrumentControllerException("Lost communication (set pHReferenceGain)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);
                 // Accepts the same gain set as the O2 setter, again with no firmware check.
                 if ((value != 0) && (value != 1) && (value != 2) && (value != 4 ) && (value != 8 ) && (value != 16) && (value != 32) && (value != 64)) throw new XFEApplicationException("Invalid Parameter (set pHReferenceGain)", XFEApplicationExceptionType.KeyFieldEmpty);
                byte[] szCommand = new byte[] { 0x45, 0x00, 0x01, 0x00 };
                szCommand[3] = (byte)value;
                try
                {
                    ControllerMonitoring.XFECommunication.Send(BoardAddress.EO_1, szCommand);
                }
                catch
                {
                    throw new XFEApplicationException("Communication Error (Set pHReferenceGain)", XFEApplicationExceptionType.KeyNotFound);
                }
            }
        }


        /// <summary>
        /// Returns a two-item list holding high-gain data at index 0 and reference data at index 1,
        /// both starting at 0. Channel must be 0 or 1. Each read has its own catch, so the
        /// exception message says which read failed. A failure in the second read discards the
        /// first result.
        /// </summary>
        public override List<long> GetHighGainAndReferencePINDiodeData(BoardAddress Board, int Channel)
        {
            List<long> Res = new List<long>();
            Res.Add(0);
            Res.Add(0);

            if (ControllerMonitoring.XFECommunication.Connected == false)
                throw new XFEInstrumentControllerException("Lost communication (GetHighGainAndReferencePINDiodeData)", XFEInstrumentControllerExceptionType.InstrumentIsNotConnected);
            if ((Channel < 0) || (Channel > 1)) throw new XFEApplicationException("Invalid Parameter (GetHighGainPINDiodeData)", XFEApplicationExceptionType.KeyFieldEmpty);
            try
            {
                Res[0]= GetHighGainPINDiodeData(Board, Channel);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetHighGainAndReferencePINDiodeData HighGain)", XFEApplicationExceptionType.KeyNotFound);
            }
               

            try
            {
                Res[1] = GetReferencePINDiodeData(Board, Channel);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetHighGainAndReferencePINDiodeData Reference)", XFEApplicationExceptionType.KeyNotFound);
            }
            return Res;

        }

        #endregion
    }
}
