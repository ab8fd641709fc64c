/*
 * Names the well layouts a plate or cartridge can have, one value each from 0 to 13.
 */
namespace MIRONO.Infrastructure
{
    /// <summary>
    /// None is 0, so default(WellConfiguration) is None.
    /// </summary>
    public enum WellConfiguration
    {
        None,
        XFe24,
        XFe96,
        XFe8,
        /// <summary>
        /// The explicit numbers carry on from the implicit 0 to 3 without a gap, so every stored
        /// number keeps its name.
        /// </summary>
        Coculture24 = 4,
        Format_24_Well = 5,
        Format_8_Well = 6,
        Format_96_Well = 7,
        MicroCoCulture8 = 8,
        Plate96 = 9,
        SparseFrame = 10,
        Standard = 11,
        Strip = 12,
        Unknown = 13
    }
}
