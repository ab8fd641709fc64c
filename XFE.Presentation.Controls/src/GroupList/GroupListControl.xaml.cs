/*
 * Base view model with two change-notifying flags, one for whether measurement details are shown
 * and one for whether that option is enabled; the enabled flag starts true.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Events;

namespace MIRONO.Presentation.Controls.GroupList
{
    public class GroupOptionsViewModelBase : Microsoft.Practices.Prism.ViewModel.NotificationObject
    {
        private bool _showMeasurmentDetails;

        private bool _isShowMeasurmentDetailsEnabled;

        public GroupOptionsViewModelBase()
        {
            // The assignment goes through the property setter, so a change notification from false
            // to true is raised during construction.
            IsShowMeasurmentDetailsEnabled = true;
        }

        public bool ShowMeasurmentDetails
        {
            get { return _showMeasurmentDetails; }
            set
            {
                // Assigning an equal value returns early, so bindings receive no redundant
                // PropertyChanged notifications.
                if (_showMeasurmentDetails == value)
                    return;

                _showMeasurmentDetails = value;
                this.RaisePropertyChanged(() => ShowMeasurmentDetails);
            }
        }

        public bool IsShowMeasurmentDetailsEnabled
        {
            get { return _isShowMeasurmentDetailsEnabled; }
            set
            {
                if (_isShowMeasurmentDetailsEnabled == value)
                    return;

                _isShowMeasurmentDetailsEnabled = value;
                this.RaisePropertyChanged(() => IsShowMeasurmentDetailsEnabled);
            }
        }
    }
}
