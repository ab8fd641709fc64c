using System;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace MIRONO.Client.Domain.Assay
{
    /// <summary>An instruction's run time, as the protocol views ask it of the instruction itself.</summary>
    public static class InstructionDurationExtensions
    {
        public static TimeSpan GetTotalDuration(this IInstructionBase instruction)
        {
            return AssayHelper.GetTotalDuration(instruction);
        }
    }
}
