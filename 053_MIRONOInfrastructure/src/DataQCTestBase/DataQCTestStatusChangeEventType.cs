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
        ABORTED = 9,
        ALL_TESTS_COMPLETED = 10,
        AllTestsAborted = 11,
        AllTestsComplete = 12,
        ApplySelections = 13,
        COMPLETED = 14,
        CancelSelections = 15,
        Error = 16,
        Failed = 17,
        Finish = 18,
        Finished = 19,
        Passed = 20,
        RUNNING = 21,
        Running = 22
    }
}
