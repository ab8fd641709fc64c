/*
 * Presents a timed wait step whose duration is held by the wrapped command, with allowed bounds
 * from the instrument type's wait limits.
 */
using System;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Runtime.ViewModel.Commands
{
    public class WaitCommandViewModel : CommandViewModelBase
    {
        public WaitCommandViewModel(IInstrumentCommandBase command, IInstrumentType assayInstrument) : base(command, assayInstrument)
        {

        }


        public string CommandName => "Wait";

        public string Icon => "Wait_Icon_Dark";

        public bool IsVisible => Duration.TotalSeconds > 0;

        public bool DisplayDuration => true;

        public TimeSpan MinTime => Instrument.MinWaitTime;

        public TimeSpan MaxTime => Instrument.MaxWaitTime;

        /// <summary>
        /// For example, 10 seconds gives "Wait for 00:00:10", and zero shows just "Wait".
        /// </summary>
        public override string Description => Duration.TotalSeconds <= 0 ? CommandName : $"{CommandName} for {Duration}";

        public override TimeSpan Duration
        {
            get => Command.Duration;

            set
            {
                // Equal values return early, so an unchanged duration raises no notification.
                if (Command.Duration == value)
                    return;

                Command.Duration = value;

                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }
    }
}
