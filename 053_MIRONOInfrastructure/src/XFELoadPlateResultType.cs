using log4net;

namespace MIRONO.Infrastructure
{
    /// <summary>
    /// This enum shares the 2001 to 2017 range with the cartridge load results, but the meanings
    /// differ. For example, 2006 is NoCommunicationError here and InjectionCompatibilityError for
    /// cartridges, so convert between the two by name, not by number.
    /// </summary>
    public enum XFELoadPlateResultType
    {
        LoadOK = 2001,
        MonitoringError = 2002,
        NoBarcodeReaderError = 2003,
        NoBarcodeError = 2004,
        PlateCompatibilityError = 2005,       		//should never happen
        NoCommunicationError = 2006,
        UnknownError = 2007,
        UsageError = 2008,
        WrongPlate = 2009,
        LoadAborted = 2010,
        PlateTypeNotFound = 2011,
        PlateAssayCompatibilityError = 2012,	 	//should never happen
        MovementError = 2013,
        CartridgeAlreadyLoaded = 2014,
        NotSamePlate = 2015,
        NotSameOrientation = 2016,
        InvalidBarcode = 2017
    }
}
