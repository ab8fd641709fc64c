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
        // Names the instrument types (055, 060) use.
        PORT_A = A,
        PORT_B = B,
        PORT_C = C,
        PORT_D = D,
        PortA = A
    }
}
