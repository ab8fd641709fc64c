namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// This radio state describes whether or not the radio transmitter
    /// is turned on or off.
    /// </summary>
    public enum RadioState
    {
        /// <summary>
        /// Unknown is zero and so is the default.
        /// </summary>
        Unknown,
        On,
        Off
    }
}
