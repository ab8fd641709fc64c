/*
 * Names the commands an automation client can request as one enum; the first six values come from
 * declaration order.
 */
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
        Cancel,
        /// <summary>
        /// Cancel is implicitly 5, so numbering continues here at 6 and no two names share a value.
        /// </summary>
        CancelAssayRun = 6,
        Error = 7,
        InitializedState = 8,
        LoadTemplate = 9,
        OperatorActionRequired = 10,
        PuaseCancelClicked = 11,
        RequestSystemStatus = 12,
        RunningIndefinitely = 13,
        StartAssayRun = 14,
        Status = 15
    }
}
