/*
 * Declares control of a two-row LCD: text per row, cursor position, erasing and clearing, a
 * temperature display toggle, and a progress mode started with an action and range.
 */
using System;

namespace MIRONO.Infrastructure.Instrument.Controller
{
    public interface IControllerLCD
    {
        string Row1Text { get; set; }
        string Row2Text { get; set; }
        int ProgressPosition { get; set; }
        bool LCDTemperatureDisplayStatus { get; set; }
        int LCDCursorPositionX { get; set; }
        int LCDCursorPositionY { get; set; }
        void LCDEraseToEnd();
        void LCDEraseToStart();
        void LCDWrite(int Row, string Text, bool EraseFirst = true);
        void LCDClear();
        void LCDEraseRow(int Row);
        void StartProgressMode(string Action, int Range);
        void EndProgressMode();
    }
}
