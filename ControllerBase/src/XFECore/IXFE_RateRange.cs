/*
 * Declares a settable first and last tick span, with a validity flag and a read-only tick count.
 */
using MIRONO.Infrastructure.Interfaces;

namespace XFECore
{
    public interface IXFE_RateRange
    {
        int FirstTick { get; set; }
        int LastTick { get; set; }
        bool Valid { get; set; }
        int NumTicks { get; }
    }
}
