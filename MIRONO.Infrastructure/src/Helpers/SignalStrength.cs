namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// This is the quality scale used by NDIS defined in MSDN under the NDIS_802_11_RSSI, descibed here
    /// http://msdn.microsoft.com/en-us/library/ms710725(VS.85).aspx
    /// </summary>
    public enum SignalStrength
    {
        /// <summary>
        /// Activity detected over the medium, but the 802.11 packet cannot be decoded,
        /// there is too much interference.
        /// </summary>
        Poor = 0,
        
        /// <summary>
        /// The 802.11 packet can be decoded, but there is less than 20% chance of receiving the data
        /// correctly.
        /// </summary>
        Fair = 1,

        /// <summary>
        /// There is a 60% to 80% chance that data will be received succesfully
        /// </summary>
        Good = 2,

        /// <summary>
        /// There is a 100% chance to get the data at this speed.
        /// </summary>
        Strong = 3,

        /// <summary>
        /// Note: this level was introduced to Vista, and is not available (yet) in Windows XP
        /// 
        /// Exceeds the speed at which the current link was established.
        /// Data transfer will be faster at this level.  The speed is now
        /// link speed limited.
        /// </summary>
        Excellent = 4
    }

}
