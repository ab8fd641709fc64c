/*
 * Stands in for the instrument's LCD so callers can drive the display interface without hardware;
 * these overrides keep no state, so nothing written can be read back.
 */
using System;
using System.IO.Ports;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using ControllerBase;

namespace Controller.XFe_8Sim
{
    /// <summary>
    /// This class simulates the LCD controller in the XFE, it extends the ControllerLCDSimulationBase class.
    /// </summary>
    public class ControllerLCDXFe_8Sim:ControllerLCDSimulationBase
    {
        /// <summary>
        /// Stub display: getters return fixed values and every setter and drawing call does
        /// nothing.
        /// </summary>
        public ControllerLCDXFe_8Sim()
        {
        }

        #region Specialized Behaviors
        public override bool LCDTemperatureDisplayStatus
        {
            get
            {
                return false;
            }
            // The assigned value is dropped, so reading right after setting true still gives
            // false.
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
            // Cursor moves are discarded; a caller that sets X to 5 and reads it back gets 0.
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
        /// Row, Text and EraseFirst are all ignored, so the default of true for EraseFirst has no
        /// effect here.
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

        /// <summary>
        /// Action and Range are not kept, so EndProgressMode has nothing to undo.
        /// </summary>
        public override void StartProgressMode(string Action, int Range)
        {
        }

        public override void EndProgressMode()
        {
        }
        #endregion

    }

}
