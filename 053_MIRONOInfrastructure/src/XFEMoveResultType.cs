using log4net;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure
{
    /// <summary>
    /// MoveOK is 2001, as in the other result enums. The codes run 2001 to 2016 without gaps, so a
    /// new member should take 2017.
    /// </summary>
    public enum XFEMoveResultType
    {
        MoveOK = 2001,
        MonitoringError = 2002,
        CartridgeCompatibilityError = 2003,
        PlateCompatibilityError = 2004,
        TwoCartridgesError = 2005,
        NoCommunicationError = 2006,
        UnknownError = 2007,
        MoveWasAborted = 2008,
        CartridgeTypeNotFound = 2009,
        PlateTypeNotFound = 2010,
        ZMotorStall = 2011,
        PlateAssayCompatibilityError = 2012,
        ZInterlockError = 2013,
        XMotorStall = 2014,
        XInterlockError = 2015,
        MustRetry = 2016
    }
}
