/*
 * Declares four settable double coefficients, C1 through C4, for a curve.
 */
using MIRONO.Infrastructure.Interfaces;

namespace XFECore
{
    public interface IXFE_MasterCurve
    {
        double C1 { get; set; }
        double C2 { get; set; }
        double C3 { get; set; }
        double C4 { get; set; }

    }


}
