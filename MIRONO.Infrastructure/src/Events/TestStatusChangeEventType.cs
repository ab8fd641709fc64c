/*
 * Test lifecycle events, with seventeen distinct values and many alias names that map onto them.
 */
namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// Represents the different equipment states.
    /// </summary>
    public enum TestStatusChangeEventType
    {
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
        // Names the screens read for the events the test base (048) publishes.
        Done = Ended,
        EndAllTests = MultiEnd,
        EndTests = MultiEnd,
        ProbeStop = 16,
        ProbeStopComplete = 17,
        StartTests = MultiStarted,
        Stopped = MultiEnd,
        TerminateAllTest = MultiStarted,
        TestAborted = Aborted,
        TestAllDone = MultiEnd,
        TestCanceled = Aborted,
        TestComplete = Ended,
        TestCompleted = Ended,
        TestCrash = 26,
        TestRunning = Started,
        TestStarted = Started,
        TestStartedRunning = Started,
        TestStop = 30,
        TestStopped = Ended,
        /// <summary>
        /// TestStoppedWithoutAction shares 10 with Chilled, and TerminateAllTest and TestsStopping
        /// share 5 with MultiStarted, so at run time these names can't be told apart from those
        /// values.
        /// </summary>
        TestStoppedWithoutAction = Chilled,
        TestWaitTime = Waiting,
        TestsComplete = MultiEnd,
        TestsStopping = MultiStarted
    }
}
