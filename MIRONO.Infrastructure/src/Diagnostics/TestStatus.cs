namespace MIRONO.Infrastructure.Diagnostics
{
    /// <summary>
    /// The values are explicit. default(TestStatus) is Ready.
    /// </summary>
    public enum TestStatus
    {
        Ready = 0,
        Running = 1,
        Error = 2,
        // The test base (048) sets Busy; the tests read Running.
        Busy = Running,
    }
}
