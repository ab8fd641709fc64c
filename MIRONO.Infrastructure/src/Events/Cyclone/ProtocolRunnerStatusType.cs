namespace MIRONO.Infrastructure.Events.Cyclone
{
    /// <summary>
    /// Aborted is reported when the plate reader was busy.
    /// </summary>
    public enum ProtocolRunnerStatusType
    {
        None,       // Not Started
        Finished,   // Protocol ran to its end.
        Starting,
        Running,
        Aborted     // PlateReader was busy
    }
}
