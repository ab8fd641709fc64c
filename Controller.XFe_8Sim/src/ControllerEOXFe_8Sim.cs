/*
 * Simulates a single electro-optical board that measures the two analytes O2 and pH. Every analyte
 * maps to the one board, and each analyte is pinned to one board channel (O2 to 0, pH to 1), which
 * the mapping overrides return case-insensitively. The gain-reading helpers rely on those mappings
 * to choose which base-class reading to take. A small set of named "special properties" exposes
 * the heartbeat flag and the two reference-gain values through loosely typed get/set calls.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces;

namespace Controller.XFe_8Sim
{
    public class ControllerEOXFe_8Sim : ControllerEOSimulationBase
    {
        #region Member Variables
        // The single EO board; the simulation base indexes its board arrays from 1.
        private const BoardAddress EO_BOARD = BoardAddress.BA_1;
        /// <summary>
        /// One heartbeat flag for the whole simulator; the property and the board-addressed
        /// accessors below all read and write this same field.
        /// </summary>
        private bool _heartbeat = true;
        /// <summary>
        /// Starts at 1 and changes only through the O2ReferenceGain property or the
        /// "o2referencegain" special property.
        /// </summary>
        private int _O2ReferenceGain = 1;
        private int _pHReferenceGain = 1;
        #region Instrument Requirements
        #endregion
        #endregion
        #region Properties
        public bool HeartbeatLED
        {
            get { return _heartbeat; }
            set { _heartbeat = value; }
        }
        #region Instrument Requirements

        #endregion
        #endregion
        #region Methods

        #region XMember additions
        /// <summary>
        /// The board address is ignored because there is only one simulated board; every address
        /// sees the same flag.
        /// </summary>
        public bool GetHeartbeatLED(BoardAddress BA) { return _heartbeat;}
        public void SetHeartbeatLED(BoardAddress BA, bool Value) { _heartbeat = Value;}
        #endregion
        #endregion

        /// <summary>
        /// MinimumFirmware is set after the base constructor runs, so the base sees its own default
        /// while it is being constructed.
        /// </summary>
        public ControllerEOXFe_8Sim(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(1, 8, 1, 1, InstrMon, configurationService)
        {
            base.MinimumFirmware = 0.3;
        }

        /// <summary>
        /// Keeps the row and chooses the column from the analyte: O2 gives 0, pH gives 1, and any
        /// other name falls back to 0. The Column argument is not used. For example ("pH", 5, 3)
        /// gives point (5, 1).
        /// </summary>
        public override MIRONO.Infrastructure.Interfaces.IXfePoint2D MapAnalyteOnBoard(string AnalyteName, int Row, int Column)
        {
            int R,C;
            R = Row;
            if (string.Equals(AnalyteName.ToUpper(), "O2")) C = 0;
            else if (string.Equals(AnalyteName.ToUpper(), "PH")) C = 1;
            else C = 0;
            return new XfePoint2D(R,C);

        }
        public override BoardAddress MapBoard(string AnalyteName)
        {
            // Every analyte, including unknown names, resolves to the single board.
            return EO_BOARD;
        }
        /// <summary>
        /// The channel index is ignored; only the analyte decides the result, so every channel of
        /// an analyte maps to the same board channel.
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
        public override int MapChannelOnBoard(string AnalyteName, int Row, int Column)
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
        /// The names match the mapping methods case-insensitively, so "pH" here maps to board
        /// channel 1.
        /// </summary>
        public override List<string> GetAvailableAnalytes()
        {
            return new List<string> { "O2", "pH" };
        }
        #region Specialized behaviors
        /// <summary>
        /// Loops NumChannelsPerAnalyte times and reads the reference PIN diode value for each
        /// mapped channel. Because MapChannelOnBoard ignores the loop index, every entry reads the
        /// same board channel; for "O2" each reading comes from channel 0.
        /// </summary>
        public override List<long> ReadLowGains(string AnalyteName)
        {
            MIRONO.Client.Domain.BoardAddress BA = MapBoard(AnalyteName);
            long reading;
            List<long> Info = new List<long>();
            for (int AnalyteChannel = 0; AnalyteChannel < NumChannelsPerAnalyte; AnalyteChannel++)
            {
                int ch = MapChannelOnBoard(AnalyteName, AnalyteChannel);
                reading= this.GetReferencePINDiodeData(BA, ch);
                Info.Add(reading);
            }
            return Info;
        }
        /// <summary>
        /// Same loop as ReadLowGains, but it collects high-gain PIN diode data from the base class.
        /// </summary>
        public virtual List<long> ReadHighGains(string AnalyteName)
        {
            MIRONO.Client.Domain.BoardAddress BA = MapBoard(AnalyteName);
            long reading;
            List<long> Info = new List<long>();
            for (int AnalyteChannel = 0; AnalyteChannel < NumChannelsPerAnalyte; AnalyteChannel++)
            {
                int ch = MapChannelOnBoard(AnalyteName, AnalyteChannel);
                reading = GetHighGainPINDiodeData(BA, ch);
                Info.Add(reading);
            }
            return Info;
        }
        /// <summary>
        /// Collects the base class's reference gain for each mapped channel; this does not read the
        /// O2ReferenceGain or pHReferenceGain properties.
        /// </summary>
        public virtual List<int> ReadReferenceGains(string AnalyteName)
        {
            MIRONO.Client.Domain.BoardAddress BA = MapBoard(AnalyteName);
            int reading;
            List<int> Info = new List<int>();
            for (int AnalyteChannel = 0; AnalyteChannel < NumChannelsPerAnalyte; AnalyteChannel++)
            {
                int ch = MapChannelOnBoard(AnalyteName, AnalyteChannel);
                reading = GetReferenceGain(BA, ch);
                Info.Add(reading);
            }
            return Info;
        }
        /// <summary>
        /// Does nothing in the simulator; the board and duration are ignored.
        /// </summary>
        public void GoOffline(MIRONO.Client.Domain.BoardAddress Board, int duration)
        {
        }
        public int O2ReferenceGain
        {
            get { return _O2ReferenceGain; }
            set { _O2ReferenceGain = value; }
        }
        public int pHReferenceGain
        {
            get { return _pHReferenceGain; }
            set { _pHReferenceGain = value; }
        }
        /// <summary>
        /// Matches the lower-cased name, so any casing works. Unknown names return a boxed int 0,
        /// and a null name throws from ToLower.
        /// </summary>
        public virtual object GetSpecialProperty(BoardAddress BA, string PropertyName)
        {
            switch (PropertyName.ToLower())
            {
                case "heartbeatled":
                    return GetHeartbeatLED(BA);
                case "o2referencegain":
                    return O2ReferenceGain;
                case "phreferencegain":
                    return pHReferenceGain;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The value is unboxed by cast, so it must be a bool for "heartbeatled" and an int for the
        /// gains, otherwise InvalidCastException is thrown. Unknown names are ignored without
        /// error.
        /// </summary>
        public virtual void SetSpecialProperty(BoardAddress BA, string PropertyName, object Value)
        {
            switch (PropertyName.ToLower())
            {
                case "heartbeatled":
                    this.SetHeartbeatLED(BA, (bool)Value);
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
    }
}
