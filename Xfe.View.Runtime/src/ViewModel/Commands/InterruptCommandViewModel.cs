/*
 * Presents a pause point in the protocol as an always-visible item with a fixed name and icon and
 * no shown duration.
 */
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Runtime.ViewModel.Commands
{
    public class InterruptCommandViewModel : CommandViewModelBase
    {
        public InterruptCommandViewModel(IInstrumentCommandBase command, IInstrumentType assayInstrument) : base(command, assayInstrument)
        {

        }

        /// <summary>
        /// This is null when the wrapped command is not an InterruptCommand, and nothing in this
        /// class reads it.
        /// </summary>
        public InterruptCommand InterruptCommand => Command as InterruptCommand;

        public string CommandName => "Pause...";

        public bool IsVisible => true;

        public bool DisplayDuration => false;

        public string Icon { get { return "Pause_Icon_Dark"; } }


        public override string Description => $"{CommandName}";
    }
}
