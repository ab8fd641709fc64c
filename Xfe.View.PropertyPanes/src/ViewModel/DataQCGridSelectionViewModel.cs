/*
 * Holds the display state of one tab in the data QC grid selection: its caption, whether it is the
 * current tab and whether it is shown. Each property raises a change notification on every set,
 * even when the value is unchanged, so bindings refresh on repeated assignments too.
 */
using MIRONO.Infrastructure.Interfaces;
using Xfe.View.Base.ViewModel;
using MIRONO.Infrastructure.Diagnostics;

namespace Xfe.View.PropertyPanes.ViewModel
{
    public class DataQCGridSelectionViewModel : AssayBaseViewModel, IDataQCGridSelection
    {
        private string _tabName;
        private bool _isCurrent;
        private bool _tabVisible;
        /// <summary>
        /// Assigns through the properties, so three notifications fire during construction; a new
        /// tab starts with an empty caption, not current, and visible.
        /// </summary>
        public DataQCGridSelectionViewModel()
        {
            TabName = "";
            IsCurrent = false;
            TabVisible = true;
        }

        public string TabName
        {
            get
            {
                return _tabName;
            }
            set
            {
                if (_tabName != value)
                {
                    _tabName = value;
                }
                RaisePropertyChanged(() => TabName);
            }
        }

        public bool IsCurrent
        {
            get
            {
                return _isCurrent;
            }
            set
            {
                if (_isCurrent != value)
                {
                    _isCurrent = value;
                }
                RaisePropertyChanged(() => IsCurrent);
            }
        }

        public bool TabVisible
        {
            get
            {
                return _tabVisible;
            }
            set
            {
                if (_tabVisible != value)
                {
                    _tabVisible = value;
                }
                RaisePropertyChanged(() => TabVisible);
            }
        }
    }
}
