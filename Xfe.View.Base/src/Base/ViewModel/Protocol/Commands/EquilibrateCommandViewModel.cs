/*
 * Wraps an equilibrate command for display and writes duration edits straight to the command, with
 * no assay-total check. The base receives a null assay.
 */
namespace Xfe.View.Base.ViewModel.Protocol.Commands
{
    public class EquilibrateCommandViewModel : CommandViewModelBase
    {
        public EquilibrateCommandViewModel(MIRONO.Client.Domain.Assay.Protocol.Commands.InstrumentCommandBase command, MIRONO.Infrastructure.Interfaces.IInstrumentType assayInstrument) : base(command, assayInstrument, null) { }

        public string CommandName { get { return "Equilibrate"; } }
        public string Icon { get { return "Equilibrate_Icon_Dark"; } }

        public override string Description
        {
            get
            {
                // A duration of zero or less shows only the name. For example, 5 minutes gives
                // "Equilibrate for 00:05:00" in TimeSpan's default format.
                if (Duration.TotalSeconds <= 0.0) return CommandName;
                return $"{CommandName} for {Duration}";
            }
        }

        public override System.TimeSpan Duration
        {
            get { return Command.Duration; }
            set
            {
                if (Command.Duration == value) return;
                Command.Duration = value;
                RaisePropertyChanged(() => Duration);
                // Description is derived from Duration, so both are announced.
                RaisePropertyChanged(() => Description);
            }
        }
    }
}
