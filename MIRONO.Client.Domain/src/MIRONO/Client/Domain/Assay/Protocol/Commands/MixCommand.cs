namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    /// <summary>
    /// Mix command that is performed at some point in an AnalyteCalibration or InstrumentCalibration Instruction
    /// </summary>
    public class MixCommand : InstrumentCommandBase
    {
        /// <summary>
        /// Copies only Duration and IndexPosition; run state is not carried over.
        /// </summary>
        public MixCommand(MixCommand Command)
        {
            Duration = Command.Duration;
            IndexPosition = Command.IndexPosition;
        }
        
        public MixCommand()
        {
        }

    }
}
