using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Instruments.Xfe24Ph
{
    using MIRONO.Infrastructure;

    /// <summary>
    /// Defines an enum corresponding to each Device Settings option for the instrument
    /// </summary>
    public enum Xfe24PhSettings
    {
        /// <summary>
        /// Member names are used verbatim as configuration keys, so renaming or reordering them
        /// affects stored settings.
        /// </summary>
        MinimumSupportedOxygen24Ph,
        DefaultO2Percent24Ph,
        HypoxiaLoopCount24Ph,
        HypoxiaMixTime24Ph,
        HypoxiaWaitTime24Ph,
        HypoxiaMeasureTime24Ph,
    }
}
