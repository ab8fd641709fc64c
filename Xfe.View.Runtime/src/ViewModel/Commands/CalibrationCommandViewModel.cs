/*
 * Presents a calibration step as a fixed item: its name, icon and description are constants, and
 * its duration is pinned at zero.
 */
using System;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Runtime.ViewModel.Commands
{
    public class CalibrationCommandViewModel : CommandViewModelBase
    {
        public CalibrationCommandViewModel(IInstrumentCommandBase command, IInstrumentType assayInstrument) : base(command, assayInstrument)
        {

        }

        public string CommandName => "Calibration";

        /// <summary>
        /// Duration is fixed at zero below, so this evaluates false.
        /// </summary>
        public bool IsVisible => Duration.TotalSeconds > 0;

        public bool DisplayDuration => true;

        public string Icon { get { return "Calibrate_Icon_Dark"; } }

        public override TimeSpan Duration { get { return TimeSpan.FromSeconds(0); } }
        

        public override string Description => "Calibration Command";
    }
}
