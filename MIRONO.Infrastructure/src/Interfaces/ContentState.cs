namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// State of a deployable content package.
    /// </summary>
    public enum ContentState
    {
        /// <summary>
        /// Ranges from a missing package through up-to-date to critically needed or obsolete.
        /// </summary>
        None = 0,
        NotPresent = 1,
        UpToDate = 2,
        UpdateNeeded = 3,
        UpdateCriticallyNeeded = 4,
        Obsolete = 5,
        ReadyToUpdate = 6,
        Available = 7,
        CanUpdate = 8,
        New = 9
    }
}
