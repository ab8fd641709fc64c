/*
 * Provides two bindable option flags for a group pane: whether measurement details are shown, and
 * whether that option is enabled. Both setters raise a Prism change notification only on an actual
 * change.
 */
namespace Xfe.View.PropertyPanes.ViewModel
{
    using Microsoft.Practices.Prism.ViewModel;

    public class GroupOptionsViewModelBase : NotificationObject
    {
        #region Backing Fields

        private bool _showMeasurmentDetails;
        private bool _isShowMeasurmentDetailsEnabled;

        #endregion

        #region Constructors

        /// <summary>
        /// The enabled flag starts true, while ShowMeasurmentDetails keeps its default of false.
        /// The option therefore starts available but off.
        /// </summary>
        public GroupOptionsViewModelBase()
        {
            IsShowMeasurmentDetailsEnabled = true;
        }
        #endregion

        #region Properties

        public bool ShowMeasurmentDetails
        {
            get
            {
                return _showMeasurmentDetails;
            }

            set
            {
                if (_showMeasurmentDetails != value)
                {
                    _showMeasurmentDetails = value;
                    RaisePropertyChanged(() => ShowMeasurmentDetails);
                }
            }
        }

        public bool IsShowMeasurmentDetailsEnabled
        {
            get
            {
                return _isShowMeasurmentDetailsEnabled;
            }

            set
            {
                if (_isShowMeasurmentDetailsEnabled != value)
                {
                    _isShowMeasurmentDetailsEnabled = value;
                    RaisePropertyChanged(() => IsShowMeasurmentDetailsEnabled);
                }
            }
        }

        #endregion
    }
}
