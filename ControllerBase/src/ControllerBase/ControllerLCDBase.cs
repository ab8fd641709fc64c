/*
 * Drives a two-row, 16-column character display over the monitoring object's XFECommunication link
 * and keeps a local copy of each row's text. Text reaches the device only through LCDWrite, which
 * moves the cursor to column 0 of the row, can erase to the end, and sends the text three
 * characters per message. Row1Text, Row2Text and the progress bar all go through LCDWrite. Cursor
 * and display-mode properties are request/reply wrappers around four-byte commands to
 * BoardAddress.LCD. StartProgressMode and EndProgressMode switch row 1 between the mode set by
 * LCDTemperatureDisplayStatus and a star bar drawn by ProgressPosition.
 */
using System;
using System.Linq;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Client.Domain;
using System.Threading;

namespace ControllerBase
{
#pragma warning disable CS1591 // xml documentation warning

    /// <summary>
    /// This is the base directional driver for a 2 row LCD display
    /// </summary>
    public abstract class ControllerLCDBase : MIRONO.Infrastructure.Instrument.Controller.IControllerLCD
    {
        /// <summary>
        /// Cached flag for whether the device-driven row mode is on. It starts true, the
        /// LCDTemperatureDisplayStatus getter refreshes it from the device, and it is the only
        /// thing the Row2Text getter checks.
        /// </summary>
        private bool _LCDTemperatureDisplayStatus;
        /// <summary>
        /// _ProgressRange is the value that maps to a full 16-star bar, and _ProgressMode decides
        /// whether anything is drawn. Only StartProgressMode and EndProgressMode set these two
        /// fields.
        /// </summary>
        private Int32 _ProgressRange;
        private Int32 _ProgressPosition;
        private Boolean _ProgressMode;
        /// <summary>
        /// Local copies of each row's text, never read back from the device. LCDWrite limits them
        /// to 16 characters and LCDEraseToEnd trims them.
        /// </summary>
        private String _Row1Text;
        private String _Row2Text;
        private Int32 _LCDCursorPositionY;
        private Int32 _LCDCursorPositionX;
        /// <summary>
        /// Supplies the XFECommunication link used for every device exchange in this class.
        /// </summary>
        private MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring _controllerMonitoring;

        #region Constructor

        /// <summary>
        /// Only stores the monitoring object and seeds the caches; nothing is sent to the display
        /// here. The flag starts true, so Row2Text returns the fixed string until the flag is
        /// turned off.
        /// </summary>
        public ControllerLCDBase(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstMonitoring)
        {
            _controllerMonitoring = InstMonitoring;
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
                // Writes row 0 with erase-first through LCDWrite, so the getter afterwards returns
                // the text cut to 16 characters.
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
                // While the cached flag is on, the row-1 cache is bypassed and a fixed string is
                // returned; no device query happens here.
                if (_LCDTemperatureDisplayStatus == true)
                {
                    return "SP:XX.X⁰C XX.X⁰C";
                }
                else
                {
                    return _Row2Text;
                }
            }
            set
            {
                // Row 1 can be written while the flag is on. The cache updates, but the getter
                // keeps returning the fixed string until the flag goes false.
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

                // Values above the range are dropped without being stored. Values at or below it,
                // negatives included, are stored even when progress mode is off.
                if (value > _ProgressRange)
                {
                    return;
                }

                _ProgressPosition = value;

                // Outside progress mode the position is only remembered and nothing is drawn.
                if (_ProgressMode == false)
                {
                    return;
                }

                // A zero range never draws, which also keeps the division below from dividing by
                // zero.
                if (_ProgressRange > 0)
                {
                    // Scales the position to 16 columns and truncates. With range 40, position 10
                    // gives 10*16/40 = 4 stars, and position 39 gives 15.6, so 15 stars. A
                    // negative position gives a count below one, so the loop adds no stars.
                    Star_Position = (int)(_ProgressPosition * 16.0 / _ProgressRange);
                    String Pound_Q = "";

                    for (int i = 0; i < Star_Position; i++)
                    {
                        Pound_Q += "*";
                    }

                    // Rewrites the whole row with erase-first, so stars left from a longer earlier
                    // bar are cleared. An empty bar sends no character messages.
                    LCDWrite(1, Pound_Q, true);
                }
            }
        }

        #endregion Progress Bar

        #region LCD Driver Methods

        /// <summary>
        /// This is the command to stop Monitoring communication and display the temperatures on the digital display, this should block function aside from display of code.
        ///</summary>
        public virtual Boolean LCDTemperatureDisplayStatus
        {
            get
            {
                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get LCDTemperatureDisplayStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }

                // Query command 0xA1. A zero in results[1] means off and any other value means on;
                // the answer replaces the cached flag.
                Byte[] buffer = { 0xE1, 0xA1, 0x00, 0x00 };
                Byte[] results = new Byte[4];

                try
                {
                    _controllerMonitoring.XFECommunication.SendAndGet(BoardAddress.LCD, buffer, results, true);

                    if (results[1] == 0)
                    {
                        _LCDTemperatureDisplayStatus = false;
                    }
                    else
                    {
                        _LCDTemperatureDisplayStatus = true;
                    }
                }
                catch
                {
                    // Any failure inside the try surfaces as this communication-error exception,
                    // and the cached flag keeps its previous value.
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (Get LCDTemperatureDisplayStatus)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CommunicationError);
                }

                return _LCDTemperatureDisplayStatus;
            }
            set
            {
                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set LCDTemperatureDisplayStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }

                // Set command 0xA0, with the on/off flag carried in byte 3.
                Byte[] buffer = { 0xE1, 0xA0, 0x00, 0x00 };
                Byte[] results = new Byte[4];

                if (value == true)
                {
                    buffer[3] = 1;
                }
                else
                {
                    buffer[3] = 0;
                    // Turning the mode off first clears row 1 through LCDWrite (cursor to column
                    // 0, then erase to end) before the off command is sent.
                    Row2Text = "";
                }

                try
                {
                    _controllerMonitoring.XFECommunication.SendAndGet(BoardAddress.LCD, buffer, results, true);
                }
                catch
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (Set LCDTemperatureDisplayStatus)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CommunicationError);
                }

                // The cache is updated only after the send succeeds, so a thrown exception leaves
                // the old value in place.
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
                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get LCDCursorPositionX)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }

                // Command 0xA3 returns both cursor coordinates: results[1] is the row and
                // results[2] the column. The Y getter sends the same command.
                Byte[] buffer = { 0xE1, 0xA3, 0x00, 0x00 };
                Byte[] results = new Byte[4];

                try
                {
                    _controllerMonitoring.XFECommunication.SendAndGet(BoardAddress.LCD, buffer, results, true);

                    return (Int32)results[2];
                }
                catch
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (Get LCDCursorPositionX)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CommunicationError);
                }
            }
            set
            {
                // Columns 0 to 16 are accepted. Any other value is dropped silently, with no
                // exception and no device traffic.
                if ((value < 0) || (value > 16))
                {
                    return;
                }

                // The column is stored before the connection check, so a lost-communication
                // exception still leaves the new column cached.
                _LCDCursorPositionX = value;

                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set LCDCursorPositionX)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }

                Byte[] buffer = { 0xE1, 0xA2, 0x00, 0x00 };
                Byte[] results = new Byte[4];

                // Set command 0xA2 carries both coordinates, with the row in byte 2 and the column
                // in byte 3. The current row is first read back from the device, which costs an
                // extra round trip.
                buffer[2] = (Byte)LCDCursorPositionY;
                buffer[3] = (Byte)value;

                try
                {
                    _controllerMonitoring.XFECommunication.SendAndGet(BoardAddress.LCD, buffer, results, true);
                }
                catch
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (Set LCDCursorPositionX)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CommunicationError);
                }
            }
        }

        /// <summary>
        /// This command moves the Y position of the cursor of the digital display ready for a write operation.
        /// </summary>
        public virtual Int32 LCDCursorPositionY
        {
            get
            {
                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get LCDCursorPositionY)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }

                Byte[] buffer = { 0xE1, 0xA3, 0x00, 0x00 };
                Byte[] results = new Byte[4];

                try
                {
                    _controllerMonitoring.XFECommunication.SendAndGet(BoardAddress.LCD, buffer, results, true);

                    return (Int32)results[1];
                }
                catch
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (Get LCDCursorPositionY)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CommunicationError);
                }
            }
            set
            {
                // Only rows 0 and 1 exist; any other value returns silently.
                if ((value < 0) || (value > 1))
                {
                    return;
                }

                _LCDCursorPositionY = value;

                if (_controllerMonitoring.XFECommunication.Connected == false)
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set LCDCursorPositionY)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }

                Byte[] buffer = { 0xE1, 0xA2, 0x00, 0x00 };
                Byte[] results = new Byte[4];

                // Same 0xA2 command as the X setter. The current column is read from the device so
                // it is kept while the row changes.
                buffer[3] = (Byte)LCDCursorPositionX;
                buffer[2] = (Byte)value;

                try
                {
                    _controllerMonitoring.XFECommunication.SendAndGet(BoardAddress.LCD, buffer, results, true);
                }
                catch
                {
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (Set LCDCursorPositionY)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CommunicationError);
                }
            }
        }

        /// <summary>
        /// This command erases the portion of text after the cursor and before the end of the  16 character row.
        /// </summary>
        public virtual void LCDEraseToEnd()
        {
            if (_controllerMonitoring.XFECommunication.Connected == false)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (LCDEraseToEnd)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // Cursor row and column are read from the device here. A column past the cached text
            // length keeps the whole cached text. LCDWrite and LCDEraseRow set the
            // column to 0 before calling this.
            if (LCDCursorPositionY == 0)
            {
                _Row1Text = _Row1Text.Substring(0, Math.Min(LCDCursorPositionX, _Row1Text.Length));
            }

            if (LCDCursorPositionY == 1)
            {
                _Row2Text = _Row2Text.Substring(0, Math.Min(LCDCursorPositionX, _Row2Text.Length));
            }

            // Command 0xA4 is sent after the cache is trimmed, so if the send fails the cache
            // already shows the erase.
            Byte[] buffer = { 0xE1, 0xA4, 0x00, 0x00 };
            Byte[] results = new Byte[4];

            try
            {
                _controllerMonitoring.XFECommunication.SendAndGet(BoardAddress.LCD, buffer, results, true);
            }
            catch
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (LCDEraseToEnd)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CommunicationError);
            }
        }

        /// <summary>
        /// This command erases the portion of text before the cursor and before the start of the  16 character row.
        /// </summary>
        public virtual void LCDEraseToStart()
        {
            if (_controllerMonitoring.XFECommunication.Connected == false)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (LCDEraseToStart)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // Only sends command 0xA5; the cached row text is left as it was.
            Byte[] buffer = { 0xE1, 0xA5, 0x00, 0x00 };
            Byte[] results = new Byte[4];

            try
            {
                _controllerMonitoring.XFECommunication.SendAndGet(BoardAddress.LCD, buffer, results, true);
            }
            catch
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (LCDEraseToStart)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CommunicationError);
            }
        }

        /// <summary>
        /// This command writes characters to the LCD from the current cursor position.
        /// </summary>
        public virtual void LCDWrite(Int32 Row, String Text, Boolean EraseFirst = true)
        {
            // Rows outside 0 and 1 return without touching the device or the cache.
            if ((Row < 0) || (Row > 1))
            {
                return;
            }

            if (_controllerMonitoring.XFECommunication.Connected == false)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (LCDWrite)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // The MarkEntryExit object, labelled with the calling thread's id, stays alive for the
            // whole cursor, erase and character sequence. It is disposed on every exit, including
            // exceptions.
            using (ControllerCommunication.MarkEntryExit Mark = new ControllerCommunication.MarkEntryExit(String.Format("LCDWrite ThreadId {0}", Thread.CurrentThread.ManagedThreadId)))
            {
                // The row must be set before the column. The X setter reads the row back from the
                // device and sends it with column 0, so the cursor ends at the start of the
                // requested row.
                LCDCursorPositionY = Row;
                LCDCursorPositionX = 0;

                if (EraseFirst == true)
                {
                    // Erasing trims the cached row to the device column, which is 0 here, and
                    // blanks the device row. Without it, a shorter text would leave characters of
                    // the old text after it.
                    LCDEraseToEnd();
                }

                String Sel_String = Text;
                Int32 Counter = Text.Length;

                // Text beyond 16 characters is dropped. Counter holds the number of characters
                // still to send.
                if (Counter > 16)
                {
                    Sel_String = Text.Substring(0, 16);
                    Counter = 16;
                }

                Int32 ch_count = 0;  //What offset are we at?

                // Each message is command 0xE2 followed by up to three character bytes.
                // MakeMessage builds the framed message into Buffer2.
                Byte[] Buffer = { 0xE2, 0x00, 0x00, 0x00 };
                Byte[] Buffer2 = new Byte[10];
                Byte[] results = new Byte[4];

                // Three characters go out per pass, and a missing character is sent as zero. For
                // "Hello", Counter starts at 5; the first message H e l leaves it at 2, and the
                // second message l o 0 leaves it at -1, which ends the loop. Empty text sends
                // nothing and leaves the cache as LCDEraseToEnd left it.
                while (Counter > 0)
                {
                    Char Sel_Char = Sel_String[ch_count];
                    // The char is cast straight to a byte, so only its low eight bits reach the
                    // display.
                    Buffer[1] = (Byte)Sel_Char;
                    Counter = Counter - 1;
                    ch_count = ch_count + 1;

                    if (Counter > 0)
                    {
                        Sel_Char = Sel_String[ch_count];
                        Buffer[2] = (Byte)Sel_Char;
                    }
                    else
                    {
                        Buffer[2] = (Byte)0;
                    }

                    Counter = Counter - 1;
                    ch_count = ch_count + 1;

                    if (Counter > 0)
                    {
                        Sel_Char = Sel_String[ch_count];
                        Buffer[3] = (Byte)Sel_Char;
                    }
                    else
                    {
                        Buffer[3] = (Byte)0;
                    }

                    Counter = Counter - 1;
                    ch_count = ch_count + 1;

                    // The cache is set inside the loop, once per message, always to the same
                    // 16-character cut of Text.
                    if (Row == 0)
                    {
                        if (Text.Length > 16)
                        {
                            _Row1Text = Text.Substring(0, 16);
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
                            _Row2Text = Text.Substring(0, 16);
                        }
                        else
                        {
                            _Row2Text = Text;
                        }
                    }

                    //we want to bypass the receive check

                    try
                    {
                        // The message is framed, sent and its reply read in three separate calls
                        // instead of SendAndGet. A true result from ReceiveMessage is treated as a
                        // failure.
                        _controllerMonitoring.XFECommunication.MakeMessage(BoardAddress.LCD, Buffer, Buffer2);
                        _controllerMonitoring.XFECommunication.SendMessage(Buffer2, true);
                        if (_controllerMonitoring.XFECommunication.ReceiveMessage(results, true, true) == true)
                        {
                            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (LCDWrite)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CommunicationError);
                        }
                    }
                    catch
                    {
                        // Every exception from the three calls, including the one thrown just
                        // above, becomes this same communication-error exception. Messages already
                        // sent stay on the display.
                        throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error (LCDWrite)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CommunicationError);
                    }
                }
            }
        }

        /// <summary>
        /// This command clears the contents of the LCD
        /// </summary>
        public virtual void LCDClear()
        {
            if (_controllerMonitoring.XFECommunication.Connected == false)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (LCDClear)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // Passes indices 0, 1 and 2; LCDEraseRow returns without action for any row outside 0
            // and 1.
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
            if (_controllerMonitoring.XFECommunication.Connected == false)
            {
                throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (LCDEraseRow)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
            }

            // The connection check comes before the range check, so an out-of-range row still
            // throws when disconnected.
            if ((Row < 0) || (Row > 1))
            {
                return;
            }

            // Row 1 is left alone while the mode is on. The flag comes from the device through the
            // property, not from the cache.
            if ((Row == 1) && (LCDTemperatureDisplayStatus == true))
            {
                return;
            }

            // Moves the cursor to the start of the row and erases to the end, which blanks the
            // device row and empties the cached text.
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
            // Row 0 is always rewritten with Action. A negative Range leaves progress mode and row
            // 1 untouched.
            LCDWrite(0, Action, true);
            if (Range >= 0)
            {
                // Turning the mode off clears row 1, and LCDEraseRow erases it again. Progress
                // mode is armed with position 0 only afterwards, so nothing is drawn until
                // ProgressPosition is set. A Range of 0 arms the mode but never draws.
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
            // The mode goes back on before Ready is written, so Row2Text returns the fixed string
            // again. After the reset only positions up to 0 are stored, and none are drawn.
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
