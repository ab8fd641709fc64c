namespace MIRONO.Infrastructure.Events.AutomationService
{
    /// <summary>
    /// Commands an automation client can request.
    /// </summary>
    public enum AutomationStateChangeEventType
    {
        Load,
        Run,
        TrayOut,
        TrayIn,
        RequestStatus,
        Cancel
    }
}
