/*
 * Command with no fields of its own; the copy constructor copies only the duration and index
 * position.
 */
namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    public class MeasureCommand : InstrumentCommandBase
    {

        public MeasureCommand(MeasureCommand Command)
        {
            Duration = Command.Duration;
            IndexPosition = Command.IndexPosition;
        }

        public MeasureCommand()
        {
        }

    }
}
