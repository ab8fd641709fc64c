/*
 * Presents a mixing step whose duration is stored on the wrapped command, with bounds taken from
 * the instrument type's mix limits.
 */
using System;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Runtime.ViewModel.Commands
{
    public class MixCommandViewModel : CommandViewModelBase
    {
        public MixCommandViewModel(IInstrumentCommandBase command, IInstrumentType assayInstrument) : base(command, assayInstrument)
        {

        }

        public string CommandName => "Mix";

        public string Icon => "Mix_Icon_Dark";

        /// <summary>
        /// The item is hidden while the duration is zero or negative.
        /// </summary>
        public bool IsVisible => Duration.TotalSeconds > 0;
  
        public bool DisplayDuration => true;

        public TimeSpan MinTime => Instrument.MinMixTime;

        public TimeSpan MaxTime => Instrument.MaxMixTime;

        /// <summary>
        /// For example, 30 seconds gives "Mix for 00:00:30", and zero shows the name alone.
        /// </summary>
        public override string Description => Duration.TotalSeconds <= 0 ? CommandName : $"{CommandName} for {Duration}";

        public override TimeSpan Duration
        {
            get => Command.Duration;

            set
            {
                if (Command.Duration == value)
                    return;

                // Writing here changes the protocol step itself. The Description notification
                // follows because its text depends on Duration.
                Command.Duration = value;

                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }
    }
}
