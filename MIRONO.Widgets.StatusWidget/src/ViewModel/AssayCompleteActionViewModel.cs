using System.ComponentModel.Composition;

using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    /// <summary>
    /// The assay is complete: the user chooses to open the tray or to close the lid. The status
    /// widget reads WantToOpen once the dialog closes and publishes the matching request.
    /// NonShared: MEF creates a new instance for every dialog.
    /// </summary>
    [Export(typeof(AssayCompleteActionViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class AssayCompleteActionViewModel : WidgetViewModelBase<IAssayCompleteActionWindow>
    {
        public AssayCompleteActionViewModel()
        {
            this.OpenTrayCommand = new RelayCommand(arg => this.Choose(true));
            this.CloseLidCommand = new RelayCommand(arg => this.Choose(false));
        }

        public override string Name
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// True when the user chose to open the tray; false (the default) closes the lid.
        /// </summary>
        public bool WantToOpen { get; private set; }

        public RelayCommand OpenTrayCommand { get; private set; }

        public RelayCommand CloseLidCommand { get; private set; }

        private void Choose(bool open)
        {
            this.WantToOpen = open;
            this.ExecuteCloseWidgetDialog(null);
        }
    }
}
