/*
 * Command type whose copy constructor carries over the id, data string, duration and index
 * position; HasOccured, IsActive and StartingTime start at their defaults.
 */
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    public class CalculationCommand : InstrumentCommandBase, IInstrumentCommandBase
    {
        public CalculationCommand(CalculationCommand Command)
        {
            CommandId = Command.CommandId;
            Data = Command.Data;
            Duration = Command.Duration;
            IndexPosition = Command.IndexPosition;
        }

        public CalculationCommand()
        {
        }
    }
}
