/*
 * Wraps a wait step whose duration can be increased only if the assay remains within the
 * instrument's total duration limit. The setter takes the difference between the new and current
 * durations and passes it to the base's CanAddThisDuration. On failure, it shows a warning naming
 * AssayDurationLimitInHours and keeps the old value. Shorter waits are stored without a check.
 * MinTime and MaxTime use the instrument's wait-time limits.
 */
namespace Xfe.View.Base.ViewModel.Protocol.Commands
{
    public class WaitCommandViewModel : CommandViewModelBase
    {
        public WaitCommandViewModel(MIRONO.Infrastructure.Interfaces.IInstrumentCommandBase command, MIRONO.Infrastructure.Interfaces.IInstrumentType assayInstrument, MIRONO.Infrastructure.Interfaces.IXfeAssay assay) : base(command, assayInstrument, assay) { }

        public string CommandName { get { return "Wait"; } }
        public string Icon { get { return "Wait_Icon_Dark"; } }
        public System.TimeSpan MinTime { get { return Instrument.MinWaitTime; } }
        public System.TimeSpan MaxTime { get { return Instrument.MaxWaitTime; } }

        /// <summary>
        /// Gets the text description for the command
        /// </summary>
        public override string Description
        {
            get
            {
                // For example, 10 minutes reads "Wait for 00:10:00". Zero shows just "Wait".
                if (Duration.TotalSeconds <= 0.0) return CommandName;
                return $"{CommandName} for {Duration}";
            }
        }

        public string DurationErrorString
        {
            get
            {
                // The limit is fetched on each read, so the message reflects the instrument's
                // current value.
                int limitInHours = assayInstrument.AssayDurationLimitInHours;
                return "This step cannot be added to the Instrument Protocol. The maximum total time for an assay is " + limitInHours.ToString() + " hours.";
            }
        }

        public override System.TimeSpan Duration
        {
            get { return Command.Duration; }
            set
            {
                if (Command.Duration == value) return;
                // Only growth is validated. For example, going from 5 to 8 minutes checks 3 extra
                // minutes.
                if (value > Command.Duration)
                {
                    System.TimeSpan deltaTime = new System.TimeSpan();
                    deltaTime += value - Command.Duration;
                    if (!CanAddThisDuration(deltaTime))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        // A refused value leaves the command untouched and sends no notification.
                        return;
                    }
                }


                Command.Duration = value;
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }
    }
}
