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
        NeedRerun,
        // The names the provider, the tests and the screens use for the same events.
        ABORTED = Aborted,
        ALL_TESTS_COMPLETED = MultiEnd,
        AllTestsAborted = 11,
        AllTestsComplete = MultiEnd,
        ApplySelections = 13,
        COMPLETED = Completed,
        CancelSelections = 15,
        Error = 16,
        Failed = Error,
        Finish = Completed,
        Finished = Completed,
        Passed = Completed,
        RUNNING = MultiStarted,
        Running = Started
    }
}
