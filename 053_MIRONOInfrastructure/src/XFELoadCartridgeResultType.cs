using log4net;

namespace MIRONO.Infrastructure
{
    /// <summary>
    /// Result codes start at 2001 with LoadOK and run to 2019 with no gaps. The other result enums
    /// reuse the same 2001-based numbers, so a raw integer only has meaning together with its enum
    /// type.
    /// </summary>
    public enum XFELoadCartridgeResultType
    {
        LoadOK = 2001,
        MonitoringError = 2002,
        NoBarcodeReaderError = 2003,
        NoBarcodeError = 2004,
        /// <summary>
        /// Both compatibility codes stay defined so that the numbers after them keep their values.
        /// </summary>
        CartridgeCompatibilityError = 2005,   	  //should never happen
        InjectionCompatibilityError = 2006, 	  //should never happen
        GripperReleaseError = 2007,
        GripperEngageError = 2008,
        MovementError = 2009,
        NoCartridgeDetectedError = 2010,
        NoCommunicationError = 2011,
        UnknownError = 2012,
        LoadAborted = 2013,
        WrongUsage = 2014,
        CartridgeTypeNotFound = 2015,
        CartridgeAlreadyLoaded = 2016,
        InvalidPlateForLoad = 2017,
        CartridgeTooOldError = 2018,
        InvalidBarcode = 2019
    }
}
