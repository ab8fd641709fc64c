/*
 * Wraps a mix step whose duration is checked against the instrument's total assay time limit when
 * it increases. The increase is passed to CanAddThisDuration in the base. A false result shows a
 * warning built from AssayDurationLimitInHours and discards the new value. Reductions bypass the
 * check. MinTime and MaxTime come from the instrument's mix-time limits.
 */
namespace Xfe.View.Base.ViewModel.Protocol.Commands
{
    public class MixCommandViewModel : CommandViewModelBase
    {
        public MixCommandViewModel(MIRONO.Infrastructure.Interfaces.IInstrumentCommandBase command, MIRONO.Infrastructure.Interfaces.IInstrumentType assayInstrument, MIRONO.Infrastructure.Interfaces.IXfeAssay assay) : base(command, assayInstrument, assay) { }

        public string CommandName { get { return "Mix"; } }
        public string Icon { get { return "Mix_Icon_Dark"; } }
        public System.TimeSpan MinTime { get { return Instrument.MinMixTime; } }
        public System.TimeSpan MaxTime { get { return Instrument.MaxMixTime; } }

        /// <summary>
        /// Gets the text description for the command
        /// </summary>
        public override string Description
        {
            get
            {
                // Zero or negative durations show only "Mix". For example, 30 seconds reads "Mix
                // for 00:00:30".
                if (Duration.TotalSeconds <= 0.0) return CommandName;
                return $"{CommandName} for {Duration}";
            }
        }

        public string DurationErrorString
        {
            get
            {
                // The hour limit is read on each call, so the text matches the current instrument
                // value.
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
                // Only lengthening is validated. For example, 1 to 3 minutes checks 2 added
                // minutes against the assay total.
                if (value > Command.Duration)
                {
                    System.TimeSpan deltaTime = new System.TimeSpan();
                    deltaTime += value - Command.Duration;
                    if (!CanAddThisDuration(deltaTime))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        // A refused change keeps Command.Duration as it was and raises no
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
