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
    }
}
