namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Action that can be applied to a well during data QC.
    /// </summary>
    public enum DataQCWellAction
    {
        /// <summary>
        /// Unflag, Reassign and Use reverse Flag, Unassign and Ignore.
        /// </summary>
        None = 0,
        Flag = 1,
        Unassign = 2,
        Ignore = 3,
        Unflag = 4,
        Reassign = 5,
        Use = 6,
        FlagWell = 7,
        IgnoreWell = 8,
        ReassignWell = 9,
        ReenableWell = 10,
        UnFlagWell = 11,
        UnassignWell = 12
    }
}
