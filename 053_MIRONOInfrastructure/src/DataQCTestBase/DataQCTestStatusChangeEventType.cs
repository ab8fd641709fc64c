namespace DataQCTestBase
{
    /// <summary>
    /// Unknown is 0 and is the default. The others follow implicitly from Started at 1.
    /// </summary>
    public enum DataQCTestStatusChangeEventType
    {
        Unknown = 0,
        Started,
        Completed,
        Aborted,
        MultiStarted,
        MultiEnd,
        SaveSession,
        CancelSession,
        NeedRerun
    }
}
