/*
 * Wraps an image command and writes duration edits straight to the command without checking the
 * assay total. It exposes the instrument's wait-time limits as MinTime and MaxTime. The base
 * receives a null assay.
 */
namespace Xfe.View.Base.ViewModel.Protocol.Commands
{
    public class ImageCommandViewModel : CommandViewModelBase
    {
        public ImageCommandViewModel(MIRONO.Infrastructure.Interfaces.IInstrumentCommandBase command, MIRONO.Infrastructure.Interfaces.IInstrumentType assayInstrument) : base(command, assayInstrument, null) { }

        public string CommandName { get { return "Image"; } }
        public string Icon { get { return "Wait_Icon_Dark"; } }
        public System.TimeSpan MinTime { get { return Instrument.MinWaitTime; } }
        public System.TimeSpan MaxTime { get { return Instrument.MaxWaitTime; } }

        public override string Description
        {
            get
            {
                if (Duration.TotalSeconds <= 0.0) return CommandName;
                // Any positive duration gives the fixed text "Take image" with no time shown. Zero
                // or less gives "Image".
                return $"Take image";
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
                // Description depends on Duration, so a change to either one notifies both.
                RaisePropertyChanged(() => Description);
            }
        }
    }
}
