/*
 * Instrument model codes with fixed numeric values 0 through 3.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public enum InstrumentTypes
    {
        TwentyFour = 0,
        TwentyFourPlus = 1,
        NinetySix = 2,
        XFe96 = 3
    }
}
