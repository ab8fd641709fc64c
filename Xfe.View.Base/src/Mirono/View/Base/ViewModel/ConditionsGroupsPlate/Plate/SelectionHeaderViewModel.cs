/*
 * Holds a header's index and display text for data binding, raising Prism property-change
 * notifications only when a newly set value differs from the stored one.
 */
using Microsoft.Practices.Prism.ViewModel;

namespace Mirono.View.Base.ViewModel.ConditionsGroupsPlate.Plate
{
    public class SelectionHeaderViewModel : NotificationObject
    {
        private int _headerIndex;
        private string _displayValue;

        public int HeaderIndex
        {
            get => _headerIndex;
            set
            {
                if (_headerIndex == value) return;
                _headerIndex = value;
                RaisePropertyChanged(() => HeaderIndex);
            }
        }

        public string DisplayValue
        {
            get => _displayValue;
            set
            {
                // String equality compares content, so assigning equal text, or null over null,
                // raises no notification.
                if (_displayValue == value) return;
                _displayValue = value;
                RaisePropertyChanged(() => DisplayValue);
            }
        }
    }
}
