/*
 * Declares a read-only event contract carrying one boolean busy status.
 */
namespace ControllerBase
{
    public interface IControllerBusyStatusChangedEvent
    {
        bool NewStatus { get; }
    }
}
