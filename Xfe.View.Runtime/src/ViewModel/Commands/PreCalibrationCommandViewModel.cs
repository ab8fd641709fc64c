/*
 * Presents a pre-calibration step that reuses the equilibrate icon. Its duration is kept on the
 * wrapped command and edited in place.
 */
using System;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Runtime.ViewModel.Commands
{
    public class PreCalibrationCommandViewModel : CommandViewModelBase
    {


        /// <summary>
        /// Takes the concrete command class rather than the interface that the base constructor
        /// accepts.
        /// </summary>
        public PreCalibrationCommandViewModel(InstrumentCommandBase command, IInstrumentType assayInstrument) : base(command, assayInstrument)
        {

        }

        public string CommandName => "Pre-Calibration";

        public string Icon => "Equilibrate_Icon_Dark";

        public bool DisplayDuration => true;
        
        public bool IsVisible => Duration.TotalSeconds > 0;


        /// <summary>
        /// Two minutes gives "Pre-Calibration for 00:02:00", and a non-positive duration shows the
        /// name alone.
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

                // Both notifications are needed because Description is computed from Duration.
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }
    }
}
