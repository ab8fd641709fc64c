/*
 * Declares a read-only event contract carrying one integer TimeLeft value.
 */
namespace ControllerBase
{
    public interface IAutomaticDoorCloseEvent
    {
        int TimeLeft { get; }
    }
}
