namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// Results are split by whether the system or the consumable caused them; the Cancel and
    /// Confirm entries steer test flow rather than report an outcome.
    /// </summary>
    public enum TestResultType
    {
        SystemSuccess,
        SystemFailure,
        SystemWarning,
        ConsumableSuccess,
        ConsumableFailure,
        ConsumableWarning,
        SystemConsumableWarning,
        CancelAllTests,
        CancelCurrentTest,
        ConfirmInjections,
        /// <summary>
        /// Fallback when no other result applies.
        /// </summary>
        Unknown
    }
}
