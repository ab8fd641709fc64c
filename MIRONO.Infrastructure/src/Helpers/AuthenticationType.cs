using System;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Marked as flags but holding sequential codes, so bitwise combinations give another member,
    /// for example WPA combined with WPA_PSK gives RSNA_PSK; compare values for equality instead.
    /// </summary>
    [Flags]
    public enum AuthenticationType : uint
    {
        /// <summary>
        ///  Open authentication
        /// </summary>
        Open = 0x00000001,
        /// <summary>
        /// Shared key
        /// </summary>
        SharedKey = 0x00000002,
        /// <summary>
        /// WPA authentication
        /// </summary>
        WPA = 0x00000003,
        /// <summary>
        /// WPA-PSK authentication
        /// </summary>
        WPA_PSK = 0x00000004,
        /// <summary>
        /// WPA None authentication
        /// </summary>
        WPA_None = 0x00000005,
        /// <summary>
        /// RSNA authentication
        /// </summary>
        RSNA = 0x00000006,
        /// <summary>
        /// RSNA PSK
        /// </summary>
        RSNA_PSK = 0x00000007,

        /// <summary>
        /// Start of IHV specific values
        /// </summary>
        IHV_Start = 0x80000000,

        /// <summary>
        /// End of the IHV specific values
        /// </summary>
        IHV_End = 0xffffffff,
    }

}
