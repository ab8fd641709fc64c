/*
 * Declares a read-only event contract carrying an injection time and a port number.
 */
namespace ControllerBase
{
    public interface IControllerNewInjectionEvent 
    {
        double InjectionTime { get; }
        int Port { get; }
    }
}
