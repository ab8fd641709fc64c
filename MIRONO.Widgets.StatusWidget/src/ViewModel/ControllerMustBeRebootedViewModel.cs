using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    /// <summary>
    /// The controller has run too long since its last boot: the user reboots now or picks when to
    /// be reminded. The choice goes to the service proxy as a RebootRequestEvent.
    /// NonShared: MEF creates a new instance for every dialog.
    /// </summary>
    [Export(typeof(ControllerMustBeRebootedViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ControllerMustBeRebootedViewModel : WidgetViewModelBase<IControllerMustBeRebootedView>
    {
        /// <summary>
        /// The options offered, each with the reboot request the service proxy acts on.
        /// </summary>
        private static readonly Dictionary<string, RebootRequestType> RebootOptions = new Dictionary<string, RebootRequestType>
        {
            { "Reboot now", RebootRequestType.RebootNow },
            { "Remind me after the assay", RebootRequestType.AssayEnd },
            { "Remind me in 30 minutes", RebootRequestType.SnoozeSixHours },
            { "Remind me in 24 hours", RebootRequestType.Snooze24Hours },
            { "Remind me in one week", RebootRequestType.SnoozeOneWeek }
        };

        public ControllerMustBeRebootedViewModel()
        {
            this.AvailableRebootOptions = RebootOptions.Keys.ToList();
            this.ApplyCommand = new RelayCommand(this.ExecuteApplyCommand);
        }

        public override string Name
        {
            get { return string.Empty; }
        }

        public List<string> AvailableRebootOptions { get; private set; }

        private string _selectedRebootOption;
        public string SelectectedRebootOption
        {
            get { return _selectedRebootOption; }
            set
            {
                if (_selectedRebootOption == value)
                    return;

                _selectedRebootOption = value;
                RaisePropertyChanged(() => SelectectedRebootOption);
            }
        }

        public RelayCommand ApplyCommand { get; private set; }

        /// <summary>
        /// Sends the selected option and closes the dialog; with no option selected, nothing
        /// happens.
        /// </summary>
        public void ExecuteApplyCommand(object arg)
        {
            RebootRequestType type;
            if (SelectectedRebootOption == null || !RebootOptions.TryGetValue(SelectectedRebootOption, out type))
                return;

            EventAggregator.GetEvent<RebootRequestEvent>().Publish(new RebootRequestEventArgs(type, SelectectedRebootOption));
            ExecuteCloseWidgetDialog(null);
        }
    }
}
