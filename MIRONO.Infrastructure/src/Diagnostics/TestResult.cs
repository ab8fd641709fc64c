namespace MIRONO.Infrastructure.Diagnostics
{
    /// <summary>
    /// Represents the test result
    /// </summary>
    public enum TestResult
    {
        /// <summary>
        /// Unknown sits below Failed at -1, so default(TestResult) is Failed, not Unknown.
        /// </summary>
        Unknown = -1,
        Failed = 0,
        Passed,
        Aborted,
        NotStarted,
        // Set by the test base (048) when an abort comes after the test has already ended.
        Ready = 4,
        // The tests name the verdicts in several spellings; each stands for the same verdict.
        ABORT = Aborted,
        ABORTED = Aborted,
        Abort = Aborted,
        // A data-QC test (032) ends a run that went through as Completed: the data-QC base reads it as Passed.
        Completed = Passed,
        // The verdicts of a run that was stopped or never started, as the holding pressure (030),
        // gripper (028) and EO drift (021) tests read them.
        DEVICE_ABORTED = Aborted,
        DEVICE_NOT_STARTED = NotStarted,
        ERROR = 11,
        Error = 12,
        FAIL = Failed,
        FAILED = Failed,
        Fail = Failed,
        IN_PROGRESS = 16,
        Invalid = 17,
        NOTSTARTED = NotStarted,
        NOT_PERFORMED = 19,
        NOT_STARTED = NotStarted,
        NoStatus = 21,
        None = 22,
        NotTested = NotStarted,
        PASS = Passed,
        PASSED = Passed,
        Pass = Passed,
        RUNNING = 27,
        SUCCESS = Passed,
        TERM_ERROR = 29,
        UNKNOWN = 30,
        UNKNOWN_RESULT = 31,
        Undefined = 32,
        Waiting = NotStarted,
        // Names the diagnostic pages (063) read: an aborted test is a user cancel; an abort that
        // came after the test had ended (Ready) is a trace cancel.
        SSTSuccess = Passed,
        SSTFailed = Failed,
        SSTCanceledUser = Aborted,
        SSTCanceledTrace = Ready
    }

}
