namespace MIRONO.Infrastructure.Interfaces.Assay
{
    /// <summary>
    /// Common interface to the Instruction class in the XFeDataClasses dll
    /// </summary>
    public interface IInstructionBase
    {
        /// <summary>
        /// Instruction index in the protocol, -1 if this is a cycle instruction defined at the testfile level
        /// </summary>
        int Ordinal { get; set; }
        /// <summary>
        /// Ordinal carries the protocol index, or -1 for a cycle instruction defined at the
        /// testfile level.
        /// </summary>
        string InstructionName { get; set; }
        int Position { get; set; }
        bool IsLocked { get; set; }
        bool IsEnabled { get; set; }
        bool IsHidden { get; set; }
    }
}
