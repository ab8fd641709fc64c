namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Describes the current 802.11 connection state
    /// </summary>
    public enum InterfaceState
    {
        /// <summary>
        /// The interface is in an unknown state
        /// </summary>
        Unknown,
        /// <summary>
        /// The interface is disconnected
        /// </summary>
        Disconnected,

        /// <summary>
        /// The interface is attempting to discover wireless networks.
        /// This is a transition state
        /// </summary>
        Connecting,
        
        /// <summary>
        /// The interface is in the process of associating with an 802.11 network.
        /// This is a transition state
        /// </summary>
        Associating,
        
        /// <summary>
        /// The interface is on a network.  This is a transition state
        /// </summary>
        Associated,
        
        /// <summary>
        /// The interface is in the process of authenticating against an 802.11 network
        /// This is a transition state
        /// </summary>
        Authenticating,

        /// <summary>
        /// The wireless device is connected to a wireless network
        /// </summary>
        Connected,
        
        /// <summary>
        /// The device is in the process of disconnecting
        /// This is a transition state
        /// </summary>
        Disconnecting,
        
        /// <summary>
        /// The device failed to associate with the desired wireless network
        /// </summary>
        FailedConnect,
        Failed = 9
    }

}
