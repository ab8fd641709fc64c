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
        Idle
    }
}
