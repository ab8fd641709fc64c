/*
 * Declares a settable pairing of an injection time and a port number.
 */
using MIRONO.Infrastructure.Interfaces;

namespace XFECore
{
    public interface IXFE_InjectionInfo
    {
        double InjectionTime { get; set; }
        int Port { get; set; }
    }
}
