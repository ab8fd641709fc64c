/*
 * Wraps a pre-calibration command for display, reusing the equilibrate icon. Duration edits go
 * straight to the command with no assay-total check, and the base receives a null assay.
 */
namespace Xfe.View.Base.ViewModel.Protocol.Commands
{
    public class PreCalibrationCommandViewModel : CommandViewModelBase
    {
        public PreCalibrationCommandViewModel(MIRONO.Client.Domain.Assay.Protocol.Commands.InstrumentCommandBase command, MIRONO.Infrastructure.Interfaces.IInstrumentType assayInstrument) : base(command, assayInstrument, null) { }

        public string CommandName { get { return "Pre-Calibration"; } }
        public string Icon { get { return "Equilibrate_Icon_Dark"; } }

        public override string Description
        {
            get
            {
                if (Duration.TotalSeconds <= 0.0) return CommandName;
                // A duration of zero or less shows only the name. For example, 2 minutes gives
                // "Pre-Calibration for 00:02:00".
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
                // Description is built from Duration, so both are re-announced.
                RaisePropertyChanged(() => Description);
            }
        }
    }
}
