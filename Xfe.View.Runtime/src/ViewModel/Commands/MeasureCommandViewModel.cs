/*
 * Presents a measurement step whose duration is read from and written to the wrapped command,
 * while the instrument type supplies the allowed minimum and maximum.
 */
using System;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Runtime.ViewModel.Commands
{
    public class MeasureCommandViewModel : CommandViewModelBase
    {
        public MeasureCommandViewModel(IInstrumentCommandBase command, IInstrumentType assayInstrument) : base(command, assayInstrument)
        {

        }

        public string CommandName => "Measure";

        public string Icon => "Measure_Icon_Dark";

        public bool IsVisible => Duration.TotalSeconds > 0;

        public bool DisplayDuration => true;

        /// <summary>
        /// The limits are only exposed here, and the Duration setter does not clamp to them.
        /// </summary>
        public TimeSpan MinTime => Instrument.MinMeasureTime;

        public TimeSpan MaxTime => Instrument.MaxMeasureTime;


        /// <summary>
        /// For example, 45 seconds reads "Measure for 00:00:45", and zero shows just "Measure".
        /// </summary>
        public override string Description => Duration.TotalSeconds <= 0 ? CommandName : $"{CommandName} for {Duration}";

        public override TimeSpan Duration
        {
            get => Command.Duration;

            set
            {
                if (Command.Duration == value)
                    return;

                Command.Duration = value;

                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }
    }
}
