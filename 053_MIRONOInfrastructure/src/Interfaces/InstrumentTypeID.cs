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
        Xf24PH = 10
    }
}
