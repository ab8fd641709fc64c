/*
 * Two tray positions, with Closed and Opened as aliases equal to In and Out.
 */
namespace MIRONO.Infrastructure.Events.AutomationService
{
    public enum TrayStatus
    {
        In, //IsLoaded
        Out, //IsUnloaded
        Closed = In,
        Opened = Out
    }
}
