using log4net;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure
{
    /// <summary>
    /// Codes run 2001 to 2010. Only StripOK means success; every other value is a failure or an
    /// abort.
    /// </summary>
    public enum XFEStripCartridgeResultType
    {
        StripOK = 2001,
        MonitoringError = 2002,
        GripperReleaseError = 2003,
        TrayMovementError = 2004,
        ProbesMovementError = 2005,
        CartridgeDetectedError = 2006,
        NoCommunicationError = 2007,
        UnknownError = 2008,
        StripAborted = 2009,
        StallError = 2010
    }
}
