namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// The numeric values are fixed because they may be stored; append new models instead of
    /// renumbering.
    /// </summary>
    public enum InstrumentTypeID
    {
        Xf24 = 0,
        Xf96 = 1,
        Xf24H = 2,
        Xf96H = 3,
        Xf8 = 4,
        Xf8H = 5,
        Xf96P = 6,
        Xf96PH = 7,
        Xf8E = 8,
        Xf24P = 9,
        Xf24PH = 10,
        // Names the controller base (007) uses.
        X24 = 11,
        X24e = 12,
        X24flex = 13,
        X8 = 14,
        X96 = 15,
        X96p = 16,
        XF24P = 17,
        XFE_24 = 18,
        XFE_24_TRIO = 19,
        XFP_24_3 = 20,
        XFP_24_TRIO = 21,
        XFP_96_3 = 22,
        XFSTAT = 23,
        XFSTAT_M = 24,
        XF_TRIO = 25,
    }
}
