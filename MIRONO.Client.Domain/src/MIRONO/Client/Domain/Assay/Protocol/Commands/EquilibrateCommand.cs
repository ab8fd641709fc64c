namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    /// <summary>
    /// Equilibrate command that is performed at some point in an Equilibrate Instruction
    /// </summary>
    public class EquilibrateCommand : InstrumentCommandBase
    {
        /// <summary>
        /// Copies only Duration and IndexPosition; run state such as HasOccured is not carried
        /// over.
        /// </summary>
        public EquilibrateCommand(EquilibrateCommand Command)
        {
            Duration = Command.Duration;
            IndexPosition = Command.IndexPosition;
        }
        public EquilibrateCommand()
        {
        }
    }
}
