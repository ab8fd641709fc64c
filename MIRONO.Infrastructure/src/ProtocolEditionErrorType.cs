// <summary>
// An enumaration representing the error returned when mutating a ProtocolEdition or its instructions
// </summary>
public enum ProtocolEditionErrorType
{
    Accepted,
    InstructionIndexTooSmall,
    InstructionIndexTooHigh,
    InstructionIndexSmallerThanCurrent
}
