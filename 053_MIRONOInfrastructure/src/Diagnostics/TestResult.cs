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
        NotStarted
    }

}
