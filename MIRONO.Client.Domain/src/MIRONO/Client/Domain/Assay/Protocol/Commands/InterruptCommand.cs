/*
 * Command with a flag that disables automatic door closing; the copy constructor carries that flag
 * along with the duration and index position.
 */
namespace MIRONO.Client.Domain.Assay.Protocol.Commands
{
    public class InterruptCommand : InstrumentCommandBase
    {

        public InterruptCommand(InterruptCommand Command)
        {
            Duration = Command.Duration;
            IndexPosition = Command.IndexPosition;
            DisableAutomaticDoorClosing = Command.DisableAutomaticDoorClosing;
        }

        public InterruptCommand()
        {
        }

        public bool DisableAutomaticDoorClosing { get; set; }
    }
}
