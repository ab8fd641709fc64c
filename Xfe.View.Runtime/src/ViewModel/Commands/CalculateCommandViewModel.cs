/*
 * Presents a calculation step of an assay protocol as an item with a fixed name and icon and no
 * shown duration. Its description is built from the id and data of the wrapped command.
 */
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Runtime.ViewModel.Commands
{
    public class CalculateCommandViewModel : CommandViewModelBase
    {
        public CalculateCommandViewModel(IInstrumentCommandBase command, IInstrumentType assayInstrument) : base(command, assayInstrument)
        {

        }

        /// <summary>
        /// This is null when Command is not a CalculationCommand, and Description dereferences it,
        /// so Description expects a CalculationCommand.
        /// </summary>
        public CalculationCommand CalculateCommand => Command as CalculationCommand;

        public string CommandName => "Calculation";

        public string Icon => "/XFE.Presentation.Styles;component/Images/calculator.png";

        public bool DisplayDuration => false;

        public override string Description => $"{CommandName}: {CalculateCommand.CommandId} {CalculateCommand.Data}";
    }
}
