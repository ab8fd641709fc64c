/*
 * Gives the XFe_8 instrument an LCD controller in which every member does nothing: the three
 * property getters return false or 0, their setters discard the value, and the write, erase, clear
 * and progress methods return at once, so code working through the base LCD type gets no display
 * effect.
 */
using ControllerBase;


namespace Controller.XFe_8
{
    public class ControllerLCDXFe_8 : ControllerLCDBase
    {
        #region Construction

        /// <summary>
        /// Hands the monitoring object to the base class only; this class keeps no LCD state of its
        /// own.
        /// </summary>
        public ControllerLCDXFe_8(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstrMon)
            : base(InstrMon)
        {
        }
        #endregion


        public override bool LCDTemperatureDisplayStatus
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public override int LCDCursorPositionX
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public override int LCDCursorPositionY
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public override void LCDEraseToEnd()
        {
        }

        public override void LCDEraseToStart()
        {
        }

        /// <summary>
        /// Row, Text and EraseFirst are accepted and ignored.
        /// </summary>
        public override void LCDWrite(int Row, string Text, bool EraseFirst = true)
        {
        }

        public override void LCDClear()
        {
        }

        public override void LCDEraseRow(int Row)
        {
        }

        public override void StartProgressMode(string Action, int Range)
        {
        }

        public override void EndProgressMode()
        {
        }
    }
}
