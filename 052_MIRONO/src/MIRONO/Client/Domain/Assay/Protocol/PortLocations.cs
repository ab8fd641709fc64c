namespace MIRONO.Client.Domain.Assay.Protocol
{
    /// <summary>
    /// None is the zero value, so a default PortLocations means no port.
    /// </summary>
    public enum PortLocations
    {
        None,
        A,
        B,
        C,
        D,
        // Names the controller base (007) uses.
        LeftPort = A,
        LowerShortPort = B,
        MiddleShortPort = C,
        Port1 = A,
        Port2 = B,
        Port3 = C,
        Port4 = D,
        RightPort = D,
        PORT_A = 5,
        PORT_B = 6,
        PORT_C = 7,
        PORT_D = 8,
        PortA = 9
    }
}
