/*
 * Command carrying a heater on/off flag and a target value; the copy constructor copies both along
 * with the duration and index position.
 */
namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    public class TemperatureCommand : InstrumentCommandBase
    {
        public TemperatureCommand(TemperatureCommand Command)
        {
            Duration = Command.Duration;
            HeaterStatus = Command.HeaterStatus;
            IndexPosition = Command.IndexPosition;
            Target = Command.Target;
        }

        public TemperatureCommand()
        {
        }

        public bool HeaterStatus { get; set; }
        public double Target { get; set; }
    }
}
