using System;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Describes the Base Station Type
    /// </summary>
    public enum BSSType
    {
        /// <summary>
        /// Infrastructure : Connects to an access point
        /// </summary>
        Infrastructure = 1,

        /// <summary>
        /// Independent: Ad hoc networks
        /// </summary>
        Independent = 2,

        /// <summary>
        /// Works on both infrastructure and ad hoc networks
        /// </summary>
        Any = 3,
    }
}
