namespace MIRONO.Presentation.Controls.TestResult
{
    /// <summary>
    /// Idle is last, so it is not the default value of an unset field; Passed is.
    /// </summary>
    public enum TestStatus
    {
        Passed,
        Failed,
        Pending,
        Running,
        Canceled,
        Idle,
        // Names the diagnostic pages use for the same states: a queued test waits, a stopped one
        // counts as canceled.
        InProgress = Pending,
        Started = Pending,
        WAITING = Pending,
        Aborted = Canceled,
        Cancelled = Canceled
    }
}
