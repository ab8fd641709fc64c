/*
 * A span of tick indexes from FirstTick through LastTick inclusive, with a validity flag. NumTicks
 * counts both ends, so FirstTick 3 and LastTick 5 give 3, and the default of -1 and -1 gives 1.
 */
using XFECore;

namespace XFECore
{
    public class CXFERateRange: IXFE_RateRange
    {
        int     _FirstTick;
        int     _LastTick;
        bool    _Valid;

        public CXFERateRange(int FirstTick = -1, int LastTick = -1, bool Valid = true)
        {
            _FirstTick = FirstTick;
            _LastTick = LastTick;
            _Valid = Valid;
        }

        public int FirstTick
        {
            get { return _FirstTick; }
            set { _FirstTick = value; }
        }

        public int LastTick
        {
            get { return _LastTick; }
            set { _LastTick = value; }
        }

        public bool Valid
        {
            get { return _Valid; }
            set { _Valid = value; }
        }

        public int NumTicks
        {
            get { return (_LastTick - FirstTick + 1); }
        }
    }
}
