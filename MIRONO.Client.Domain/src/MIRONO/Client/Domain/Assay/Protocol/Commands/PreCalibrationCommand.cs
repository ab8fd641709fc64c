/*
 * Command with no fields of its own; its copy constructor takes an EquilibrateCommand and copies
 * that command's duration and index position.
 */
namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    public class PreCalibrationCommand : InstrumentCommandBase
    {
        public PreCalibrationCommand(EquilibrateCommand Command)
        {
            Duration = Command.Duration;
            IndexPosition = Command.IndexPosition;
        }
        public PreCalibrationCommand()
        {
        }
    }
}
