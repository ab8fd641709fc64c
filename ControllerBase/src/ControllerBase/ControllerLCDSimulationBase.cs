using System;
using System.Linq;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;

namespace ControllerBase
{
#pragma warning disable CS1591 // xml documentation warning
    public abstract class ControllerLCDSimulationBase : IControllerLCD
    {
        private Boolean _LCDTemperatureDisplayStatus;
        private Int32 _ProgressRange;
        private Int32 _ProgressPosition;
        private Boolean _ProgressMode;
        private String _Row1Text;
        private String _Row2Text;
        private Int32 _LCDCursorPositionY;
        private Int32 _LCDCursorPositionX;
        private IControllerMonitoring _controllerMonitoring;

        #region Constructor

        public ControllerLCDSimulationBase()
        {
            // Starts in the same state as the hardware driver: the temperature display is on and
            // both rows are empty.
            _LCDTemperatureDisplayStatus = true;
            _Row1Text = "";
            _Row2Text = "";
            _LCDCursorPositionY = 0;
            _LCDCursorPositionX = 0;
        }

        #endregion Constructor

        #region Row 1 and Row 2

        /// <remarks>
        /// Sets or gets the contents of the top row of the digital display
        /// </remarks>
        public String Row1Text
        {
            get
            {
                return _Row1Text;
            }
            set
            {
                LCDWrite(0, value, true);
            }
        }

        /// <remarks>
        /// Sets or gets the contents of the bottom row of the digital display
        /// </remarks>
        public String Row2Text
        {
            get
            {
                if (_LCDTemperatureDisplayStatus == true)
                {
                    // The same placeholder as the hardware driver, returned while the temperature
                    // display is on.
                    return "SP:XX.X⁰C XX.X⁰C";
                }
                else
                {
                    return _Row2Text;
                }
            }
            set
            {
                LCDWrite(1, value, true);
            }
        }

        #endregion Row 1 and Row 2

        #region Progress Bar

        /// <remarks>
        /// If changed will do a progress bar ony if progress bar is in progress mode
        /// </remarks>
        public Int32 ProgressPosition
        {

            get
            {
                return _ProgressPosition;
            }
            set
            {
                Int32 Star_Position = 0;

                // Same rule as the hardware driver. For example, position 20 of range 50 draws 6
                // stars.
                if (value > _ProgressRange)
                {
                    return;
                }

                _ProgressPosition = value;

                if (_ProgressMode == false)
                {
                    return;
                }

                if (_ProgressRange > 0)
                {
                    Star_Position = (int)(_ProgressPosition * 16.0 / _ProgressRange);
                    String Pound_Q = "";

                    for (int i = 0; i < Star_Position; i++)
                    {
                        Pound_Q += "*";
                    }

                    LCDWrite(1, Pound_Q, true);
                }
            }
        }

        #endregion Progress Bar

        #region LCD Driver Methods

        /// <summary>
        /// This is the command to stop Monitoring communication and display the temperatures on the digital display, this should block function aside from display of code.
        /// </summary>
        public virtual Boolean LCDTemperatureDisplayStatus
        {

            get
            {
                return _LCDTemperatureDisplayStatus;
            }
            set
            {
                if (value == false)
                {
                    // Row 2 is cleared before the flag changes, matching the hardware driver's
                    // order.
                    Row2Text = "";
                }

                _LCDTemperatureDisplayStatus = value;
            }
        }

        /// <summary>
        /// This command moves the X position of the cursor of the digital display ready for a write operation.
        /// </summary>
        public virtual Int32 LCDCursorPositionX
        {

            get
            {
                return _LCDCursorPositionX;
            }
            set
            {
                if ((value < 0) || (value > 16))
                {
                    return;
                }

                // The cursor exists only in these fields, so reading it back has no cost.
                _LCDCursorPositionX = value;

            }
        }

        /// <summary>
        /// This command moves the Y position of the cursor of the digital display ready for a write operation.
        /// </summary>
        public virtual Int32 LCDCursorPositionY
        {

            get
            {
                return _LCDCursorPositionY;
            }
            set
            {
                if ((value < 0) || (value > 1))
                {
                    return;
                }

                _LCDCursorPositionY = value;

            }
        }

        /// <summary>
        /// This command erases the portion of text after the cursor and before the end of the  16 character row.
        /// </summary>
        public virtual void LCDEraseToEnd()
        {
            if(LCDCursorPositionY ==0)
            {
                // The column is clamped to the text length, so a cursor past the end leaves the
                // text whole instead of throwing.
                _Row1Text = _Row1Text.Substring(0, Math.Min(LCDCursorPositionX, _Row1Text.Length));
            }
            if(LCDCursorPositionY ==1)
            {
                _Row2Text = _Row2Text.Substring(0, Math.Min(LCDCursorPositionX, _Row2Text.Length));
            }


        }

        /// <summary>
        /// This command erases the portion of text before the cursor and before the start of the  16 character row.
        /// </summary>
        public virtual void LCDEraseToStart()
        {
            if (LCDCursorPositionY == 0)
            {
                // Erases up to and including the cursor column. A cursor on or past the last
                // character clears the whole row.
                if (LCDCursorPositionX >= _Row1Text.Length - 1)
                {
                    _Row1Text = "";
                }
                else
                {
                    Int32 Row1_Width = _Row1Text.Length;
                    _Row1Text = _Row1Text.Substring(LCDCursorPositionX + 1, Row1_Width - LCDCursorPositionX - 1);
                    // Left padding keeps the remaining characters in their columns. "ABCDEF" with
                    // the cursor at 2 becomes "   DEF".
                    _Row1Text = _Row1Text.PadLeft(Row1_Width);
                }
            }

            if (LCDCursorPositionY == 1)
            {
                if (LCDCursorPositionX >= _Row2Text.Length - 1)
                {
                    _Row2Text = "";
                }
                else
                {
                    Int32 Row2_Width = _Row2Text.Length;
                    _Row2Text = _Row2Text.Substring(LCDCursorPositionX + 1, Row2_Width - LCDCursorPositionX - 1);
                    _Row2Text = _Row2Text.PadLeft(Row2_Width);
                }
            }

        }

        /// <summary>
        /// This command writes characters to the LCD from the current cursor position.
        /// </summary>
        public virtual void LCDWrite(Int32 Row, String Text, Boolean EraseFirst = true)
        {
            if ((Row < 0) || (Row > 1))
            {
                return;
            }

            // As on hardware, writing starts at column 0 and the cache is replaced. There is no
            // 3-character framing here.
            LCDCursorPositionY = Row;
            LCDCursorPositionX = 0;

            if (EraseFirst == true)
            {
                LCDEraseToEnd();
            }

            String Sel_String = Text;

            if (Text.Length > 16)
            {
                Sel_String = Text.Substring(0, 16);
            }
            if (Row == 0)
            {
                if (Text.Length > 16)
                {
                    _Row1Text = Sel_String;
                }
                else
                {
                    _Row1Text = Text;
                }
            }

            if (Row == 1)
            {
                if (Text.Length > 16)
                {
                    _Row2Text = Sel_String;
                }
                else
                {
                    _Row2Text = Text;
                }
            }
        }

        /// <summary>
        /// This command clears the contents of the LCD
        /// </summary>
        public virtual void LCDClear()
        {
            // Index 2 is not a valid row. The Y setter ignores it, so the cursor stays on its last
            // row and that row is erased again.
            for (int i = 0; i <= 2; i++)
            {
                LCDEraseRow(i);
            }
        }

        /// <summary>
        /// This command erases a row of the LCD, Row 1 or 2
        /// </summary>
        public virtual void LCDEraseRow(Int32 Row)
        {
            // There is no range check and no temperature-display skip here, unlike the hardware
            // driver. Invalid rows leave the cursor row unchanged.
            LCDCursorPositionY = Row;
            LCDCursorPositionX = 0;
            LCDEraseToEnd();
        }

        #endregion LCD Driver Methods

        #region Helper Methods

        /// <summary>
        /// This routine sets row 1 to action and, if range is not negative, prepares Row 2 for a progress bar.
        /// </summary>
        public virtual void StartProgressMode(String Action, Int32 Range)
        {
            LCDWrite(0, Action, true);
            if (Range >= 0)
            {
                // The flag is turned off first, matching the hardware order needed before row 1 is
                // erased.
                LCDTemperatureDisplayStatus = false;
                LCDEraseRow(1);
                _ProgressMode = true;
                _ProgressRange = Range;
                _ProgressPosition = 0;
            }
        }

        /// <summary>
        /// This routine exits progress bar mode and prints ready to row 1, the temperature display
        /// will restart on next monitoring update.
        /// </summary>
        public virtual void EndProgressMode()
        {
            LCDTemperatureDisplayStatus = true;
            LCDWrite(0, "Ready", true);
            _ProgressMode = false;
            _ProgressRange = 0;
            _ProgressPosition = 0;
        }

        #endregion Helper Methods
    }
#pragma warning restore CS1591 // xml documentation warning
}
