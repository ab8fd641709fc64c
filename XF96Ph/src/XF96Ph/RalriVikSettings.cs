namespace XF96Ph
{
    /// <summary>
    /// The names of these members are the configuration keys, read through ToString(); renaming a
    /// member changes the key it reads and writes.
    /// </summary>
    public enum RalriVikSettings
    {
        /// <summary>
        /// Gets the minimum oxygen level
        /// </summary>
        MinimumSupportedOxygen96Ph,

        /// <summary>
        /// Gets the default oxygen percentage
        /// </summary>
        DefaultO2Percent96Ph,

        /// <summary>
        /// Gets the hypoxia loop count
        /// </summary>
        HypoxiaLoopCount96Ph,

        /// <summary>
        /// Gets the hypoxia mix time
        /// </summary>
        HypoxiaMixTime96Ph,

        /// <summary>
        /// Gets the hypoxia wait time
        /// </summary>
        HypoxiaWaitTime96Ph,

        /// <summary>
        /// Gets the hypoxia measure time
        /// </summary>
        HypoxiaMeasureTime96Ph
    }
}
