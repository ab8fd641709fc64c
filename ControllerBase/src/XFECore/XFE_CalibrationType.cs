/*
 * Enumerates calibration types, numbered implicitly from zero through four.
 */
namespace XFECore
{
    public enum XFE_CalibrationType
    {
        CALIB_O2 = 0,
        CALIB_PH,
        CALIB_BOTH,
        CALIB_CO2,
        CALIB_ALL
    }
}
