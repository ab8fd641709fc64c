namespace MIRONO.Infrastructure.Events.Cyclone
{
    /// <summary>
    /// NotStarted is zero, so a new status reads as plate present but not started.
    /// </summary>
    public enum PlateReadStatus
    {
        NotStarted, // Plate is present
        InProgress,
        Aborted,    // Plate is returned on stage
        Paused,     // not used yet
        Error,      // Estimated plate blockages
        Completed,  // plate is unloaded and post-run wash/standby is done
    }
}
