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
        NewLoop
    }
}
