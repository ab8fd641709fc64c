/*
 * Wraps a pause step whose duration may grow only while the assay stays within the instrument's
 * total duration limit. The setter computes the increase over the current command duration and
 * asks the base's CanAddThisDuration. A refusal shows a warning built from
 * AssayDurationLimitInHours and leaves the command unchanged. Decreases are written without any
 * check. MinTime and MaxTime reuse the instrument's measure-time limits.
 */
namespace Xfe.View.Base.ViewModel.Protocol.Commands
{
    public class InterruptCommandViewModel : CommandViewModelBase
    {
        public InterruptCommandViewModel(MIRONO.Infrastructure.Interfaces.IInstrumentCommandBase command, MIRONO.Infrastructure.Interfaces.IInstrumentType assayInstrument, MIRONO.Infrastructure.Interfaces.IXfeAssay assay) : base(command, assayInstrument, assay) { }

        public string CommandName { get { return "Pause..."; } }
        public string Icon { get { return "Pause_Icon_Dark"; } }
        public System.TimeSpan MinTime { get { return Instrument.MinMeasureTime; } }
        public System.TimeSpan MaxTime { get { return Instrument.MaxMeasureTime; } }

        /// <summary>
        /// Gets the text description for the command
        /// </summary>
        public override string Description
        {
            get
            {
                if (Duration.TotalSeconds <= 0.0) return CommandName;
                return $"{CommandName} for {Duration}";
            }
        }

        public string DurationErrorString
        {
            get
            {
                // The limit is read on each access, so the message follows the instrument's
                // current setting.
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
                // Only increases are checked, because shortening a step cannot push the assay over
                // its limit. For example, going from 2 to 5 minutes checks a delta of 3 minutes.
                if (value > Command.Duration)
                {
                    System.TimeSpan deltaTime = new System.TimeSpan();
                    deltaTime += value - Command.Duration;
                    if (!CanAddThisDuration(deltaTime))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        // Returning here leaves Command.Duration unchanged and raises no
                        // notification.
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
