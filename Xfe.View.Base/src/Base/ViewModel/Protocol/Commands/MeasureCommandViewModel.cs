/*
 * Wraps a measure step and enforces the instrument's total assay duration limit when the step is
 * lengthened. The setter passes the increase to the base's CanAddThisDuration. If that returns
 * false, it shows a warning naming AssayDurationLimitInHours and keeps the old duration. Shorter
 * durations are stored directly. The instrument's measure-time limits are exposed as MinTime and
 * MaxTime.
 */
namespace Xfe.View.Base.ViewModel.Protocol.Commands
{
    public class MeasureCommandViewModel : CommandViewModelBase
    {
        public MeasureCommandViewModel(MIRONO.Infrastructure.Interfaces.IInstrumentCommandBase command, MIRONO.Infrastructure.Interfaces.IInstrumentType assayInstrument, MIRONO.Infrastructure.Interfaces.IXfeAssay assay) : base(command, assayInstrument, assay) { }

        public string CommandName { get { return "Measure"; } }
        public string Icon { get { return "Measure_Icon_Dark"; } }
        public System.TimeSpan MinTime { get { return Instrument.MinMeasureTime; } }
        public System.TimeSpan MaxTime { get { return Instrument.MaxMeasureTime; } }

        /// <summary>
        /// Gets the text description for the command
        /// </summary>
        public override string Description
        {
            get
            {
                // For example, 90 seconds reads "Measure for 00:01:30", while zero shows just
                // "Measure".
                if (Duration.TotalSeconds <= 0.0) return CommandName;
                return $"{CommandName} for {Duration}";
            }
        }

        public string DurationErrorString
        {
            get
            {
                // This is read fresh for each message rather than cached.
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
                // Only the added time is validated. For example, moving from 3 to 4 minutes asks
                // whether 1 more minute fits.
                if (value > Command.Duration)
                {
                    System.TimeSpan deltaTime = new System.TimeSpan();
                    deltaTime += value - Command.Duration;
                    if (!CanAddThisDuration(deltaTime))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        // On refusal, the command keeps its previous duration and no change
                        // notification is raised.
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
