namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// Represents the different equipment states.
    /// </summary>
    public enum TestStatusChangeEventType
    {
        /// <summary>
        /// Default value, since it is first and therefore zero.
        /// </summary>
        Unknown,
        Started,
        Ended,
        Waiting,
        Aborted,
        MultiStarted,
        MultiEnd,
        NotStarted,
        Mixing,
        NewLoop,
        // Names the test base (048) publishes.
        Start = Started,
        Completed = Ended,
        UpdateLoop = NewLoop,
        Chilled = 10,
        AddingTestConsumable = 11,
        ConsumableNotAdded = 12,
        Done = 13,
        EndAllTests = 14,
        EndTests = 15,
        ProbeStop = 16,
        ProbeStopComplete = 17,
        StartTests = 18,
        Stopped = 19,
        TerminateAllTest = 20,
        TestAborted = 21,
        TestAllDone = 22,
        TestCanceled = 23,
        TestComplete = 24,
        TestCompleted = 25,
        TestCrash = 26,
        TestRunning = 27,
        TestStarted = 28,
        TestStartedRunning = 29,
        TestStop = 30,
        TestStopped = 31,
        TestStoppedWithoutAction = 32,
        TestWaitTime = 33,
        TestsComplete = 34,
        TestsStopping = 35
    }
}
