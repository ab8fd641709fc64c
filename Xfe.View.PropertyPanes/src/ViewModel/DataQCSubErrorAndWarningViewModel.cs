/*
 * Holds one subtest message shown under a QC test entry: its entry kind, message text, ignore flag
 * and expand state, with a collection of detail rows beneath it. Each setter raises a Prism change
 * notification only when the new value differs. Unlike the test-level view model, setting
 * EntryType here derives no error or warning flags.
 */
namespace Xfe.View.PropertyPanes.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using Microsoft.Practices.Prism.ViewModel;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Interfaces;

    public class DataQCSubErrorAndWarningViewModel : NotificationObject, IDataQCSubErrorAndWarningViewModel
    {
        #region Backing Fields

        private DataQCEntryType _entryType;
        private bool _ignored;
        private string _subTestError;
        private ObservableCollection<IDataQCSubErrorInfoViewModel> _subTestErrorInfoList;
        private bool _isExpanded;
        #endregion

        #region Constructors

        /// <summary>
        /// IsExpanded is set to false, which equals the field's default, so that assignment raises
        /// nothing. The detail collection is created last, and none of the setters before it reads
        /// it.
        /// </summary>
        public DataQCSubErrorAndWarningViewModel(DataQCEntryType entryType, string subTestError, bool ignored)
        {
            // Set the properties
            EntryType = entryType;
            SubTestError = subTestError;
            IsExpanded = false;
            Ignored = ignored;
            _subTestErrorInfoList = new ObservableCollection<IDataQCSubErrorInfoViewModel>();
        }
        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Empty body; it leaves the detail collection and its items as they are.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        #region Properties

        public DataQCEntryType EntryType
        {
            get
            {
                return _entryType;
            }

            set
            {
                if (_entryType != value)
                {
                    _entryType = value;

                    RaisePropertyChanged(() => EntryType);
                }
            }
        }


        public bool Ignored
        {
            get
            {
                return _ignored;
            }

            set
            {
                if (_ignored != value)
                {
                    _ignored = value;

                    RaisePropertyChanged(() => Ignored);
                }
            }
        }

        public string SubTestError
        {
            get
            {
                return _subTestError;
            }

            set
            {
                if (_subTestError != value)
                {
                    _subTestError = value;
                    RaisePropertyChanged(() => SubTestError);
                }
            }
        }

        /// <summary>
        /// Returns a read-only reference to the live collection. Adding or removing rows raises the
        /// collection's own change events, which is how a bound view sees them. The property itself
        /// never raises a notification, since the reference never changes.
        /// </summary>
        public ObservableCollection<IDataQCSubErrorInfoViewModel> SubTestErrorInfoList
        {
            get
            {
                return _subTestErrorInfoList;
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    RaisePropertyChanged(() => IsExpanded);
                }
            }
        }
        #endregion
    }
}
