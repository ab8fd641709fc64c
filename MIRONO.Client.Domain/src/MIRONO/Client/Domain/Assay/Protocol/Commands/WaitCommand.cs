namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    /// <summary>
    /// Wait command that is performed at some point in an AnalyteCalibration and InstrumentCalibration Instruction
    /// </summary>
    public class WaitCommand : InstrumentCommandBase
    {
        /// <summary>
        /// Copies only Duration and IndexPosition; run state is not carried over.
        /// </summary>
        public WaitCommand(WaitCommand Command)
        {
            Duration = Command.Duration;
            IndexPosition = Command.IndexPosition;
        }
        
        public WaitCommand()
        {
        }

    }
}
