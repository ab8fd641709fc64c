/*
 * Presents an equilibration step whose duration lives on the wrapped command, so edits made here
 * change the protocol step itself.
 */
using System;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Runtime.ViewModel.Commands
{
    public class EquilibrateCommandViewModel : CommandViewModelBase
    {
        public EquilibrateCommandViewModel(InstrumentCommandBase command, IInstrumentType assayInstrument) : base(command, assayInstrument)
        {

        }

        public string CommandName => "Equilibrate";

        public string Icon => "Equilibrate_Icon_Dark";

        public bool DisplayDuration => true;

        public bool IsVisible => Duration.TotalSeconds > 0;


        /// <summary>
        /// A zero or negative duration shows only the name, while 90 seconds gives "Equilibrate for
        /// 00:01:30".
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

                // Description is derived from Duration, so both notifications are raised to keep
                // the displayed text current.
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }
    }
}
