/*
 * Backs the service log window. Once MEF has satisfied its imports, it loads every entry from
 * MetricsLogService into an observable list of ServiceEntryViewModel, sets the default date order
 * and selects the stored next-service interval. ServiceLogEntries re-sorts that same list in place
 * on every read according to the order flags, and the toggle methods change those flags and raise
 * a change so bound views read it again. Adding an entry writes it through the log service,
 * updates the last service date, publishes a background attention event and records an audit
 * entry; exports and interval changes are audited too.
 */
using Microsoft.Practices.Prism.ViewModel;
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    /// <summary>
    /// NonShared gives each importer its own instance, so the list and order flags are not shared
    /// between importers.
    /// </summary>
    [Export(typeof(ServiceLogWindowViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ServiceLogWindowViewModel : WidgetViewModelBase<IServiceLogWindow>, IPartImportsSatisfiedNotification
    {
        #region Properties

        private ObservableCollection<IServiceEntryViewModel> _list;
        private string _fse;
        private string _fse2;
        private List<string> _availableNextServiceOptions;
        private string _selectedNextServiceOption;
        private bool _serviceIsRequired;
        private string _serviceRequiredText;
        private string _lastServiceDate;
        private bool _orderedByDateDown;
        private bool _orderedByDateUp;
        private bool _orderedByFSEDown;
        private bool _orderedByFSEUp;
        private string _serviceDescription;

        public override string Name
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// MEF sets this before calling OnImportsSatisfied, so Initialize can read from it.
        /// </summary>
        [Import]
        public IXfeMetricsLogService MetricsLogService { get; set; }

        public ObservableCollection<IServiceEntryViewModel> ServiceLogEntries
        {
            get
            {
                // With no order flag set, the list comes back in whatever order the last sort left
                // it.
                if (!OrderedByDateDown && !OrderedByDateUp && !OrderedByFSEDown && !OrderedByFSEUp)
                {
                    return _list;
                }

                // Sort the service log entries
                var unsortedEntries = new List<IServiceEntryViewModel>();
                foreach (var entry in _list)
                {
                    unsortedEntries.Add(entry);
                }

                List<IServiceEntryViewModel> sortedList = null;
                // The flags are tested in this order, so if several are set the first wins;
                // Initialize and the toggles leave exactly one set. "Down" sorts ascending (oldest
                // date or lowest FSE first) and "Up" sorts descending.
                if (OrderedByDateDown)
                {
                    sortedList = unsortedEntries.OrderBy(t => t.EntryDate).ToList();
                }
                else if (OrderedByDateUp)
                {
                    sortedList = unsortedEntries.OrderByDescending(t => t.EntryDate).ToList();
                }
                else if (OrderedByFSEDown)
                {
                    sortedList = unsortedEntries.OrderBy(t => t.FSE).ToList();
                }
                else
                {
                    sortedList = unsortedEntries.OrderByDescending(t => t.FSE).ToList();
                }

                _list.Clear();
                foreach (var entry in sortedList)
                {
                    _list.Add(entry);
                }
              
                return _list;
            }
        }

        public string FSE
        {
            get
            {
                return _fse;
            }

            set
            {
                if (_fse == value)
                    return;

                _fse = value;

                RaisePropertyChanged(() => FSE);
            }
        }

        public string FSE2
        {
            get
            {
                return _fse2;
            }

            set
            {
                if (_fse2 == value)
                    return;

                _fse2 = value;

                RaisePropertyChanged(() => FSE2);
            }
        }

        public List<string> AvailableNextServiceOptions
        {
            get
            {
                return _availableNextServiceOptions;
            }

            set
            {
                if (_availableNextServiceOptions == value)
                    return;

                _availableNextServiceOptions = value;

                RaisePropertyChanged(() => AvailableNextServiceOptions);
            }
        }

        public string SelectectedNextServiceOption
        {
            get
            {
                return _selectedNextServiceOption;
            }

            set
            {
                if (_selectedNextServiceOption == value)
                    return;

                _selectedNextServiceOption = value;

                RaisePropertyChanged(() => SelectectedNextServiceOption);
            }
        }

        public bool ServiceRequired
        {
            get
            {
                return _serviceIsRequired;
            }

            set
            {
                if (_serviceIsRequired == value)
                    return;

                _serviceIsRequired = value;

                RaisePropertyChanged(() => ServiceRequired);

                // This setter refreshes the text only when the flag changes to true; setting it to
                // false leaves the previous text in place.
                if (_serviceIsRequired)
                {
                    ServiceRequiredText = "It has been " + ServiceNotificationDelay + " months since the last service.";
                }
            }
        }

        public string ServiceRequiredText
        {
            get { return _serviceRequiredText; }
            set
            {
                _serviceRequiredText = value;
                RaisePropertyChanged(() => ServiceRequiredText);
            }
        }

        public string ServiceNotificationDelay
        {
            get
            {
                var timeSinceLastService = MetricsLogService.TimeSinceLastService;
                // The cast applies to TotalDays before the division, so the month count is
                // truncated integer division: 400.7 days becomes 400 / 30 = 13.
                var months = (int)timeSinceLastService.TotalDays / 30;
                return months.ToString();
            }
        }

        public string LastServiceDate
        {
            get { return _lastServiceDate; }
            set
            {
                if (_lastServiceDate != value)
                {
                    _lastServiceDate = value;
                    RaisePropertyChanged(() => LastServiceDate);
                }
            }
        }

        public bool OrderedByDateDown
        {
            get
            {
                return _orderedByDateDown;
            }

            set
            {
                if (_orderedByDateDown == value)
                    return;

                _orderedByDateDown = value;

                RaisePropertyChanged(() => OrderedByDateDown);
            }
        }

        public bool OrderedByDateUp
        {
            get { return _orderedByDateUp; }

            set
            {
                if (_orderedByDateUp == value)
                    return;

                _orderedByDateUp = value;

                RaisePropertyChanged(() => OrderedByDateUp);
            }
        }

        public bool OrderedByFSEDown
        {
            get
            {
                return _orderedByFSEDown;
            }

            set
            {
                if (_orderedByFSEDown == value)
                    return;

                _orderedByFSEDown = value;

                RaisePropertyChanged(() => OrderedByFSEDown);
            }
        }

        public bool OrderedByFSEUp
        {
            get { return _orderedByFSEUp; }

            set
            {
                if (_orderedByFSEUp == value)
                    return;

                _orderedByFSEUp = value;

                RaisePropertyChanged(() => OrderedByFSEUp);
            }
        }

        public void SetNextService()
        {
            // Set the time period for service
            int nextPeriod = 6; 
            // Any other selection, including "6 months" and null, stores 6. The value is saved as
            // an invariant-culture string, which Initialize reads back through Get<int>.
            if (SelectectedNextServiceOption == "12 months")
                nextPeriod = 12;
            else if (SelectectedNextServiceOption == "3 months")
                nextPeriod = 3;
            ConfigurationService.Set(ConfigurationSetting.MIRONOWidget_StatusWidget_ServiceLog_Interval, nextPeriod.ToString(CultureInfo.InvariantCulture), "");

            // Log it
            var loggingService = ComplianceService.Get<IProvideAuditTrail>();
            loggingService?.AddAuditTrailEntry("User has set the next service interval to "+SelectectedNextServiceOption, "");
        }

        public string ServiceDescription
        {
            get
            {
                return _serviceDescription;
            }

            set
            {
                if (_serviceDescription == value)
                    return;

                _serviceDescription = value;

                RaisePropertyChanged(() => ServiceDescription);
            }
        }
        #endregion

        #region CancelCommand

        public RelayCommand CancelCommand { get; private set; }

        public bool CanCancel(object arg)
        {
            return true;
        }

        public void ExecuteCancelCommand(object arg)
        {
            ExecuteCloseWidgetDialog(null);
        }
        #endregion

        #region AddServiceEntryCommand

        public RelayCommand AddServiceEntryCommand { get; private set; }

        public bool CanAddServiceEntry(object arg)
        {
            // Only the empty string blocks the command, so a null field counts as filled.
            // Initialize sets all three fields to empty, so the command starts out unable to run.
            if (_fse != string.Empty && _serviceDescription != string.Empty && _fse2 != string.Empty)
                return true;

            return false;
        }

        /// <summary>
        /// Entries are written as MM/dd/yyyy with the invariant culture. ServiceEntryViewModel parses
        /// dates as MM/dd/yyyy, so this format has to agree with that parser.
        /// </summary>
        public void ExecuteAddServiceEntry(object arg)
        {
            // Create a service log entry
            var serviceEntry = new ServiceLogEntry();
            serviceEntry.Date = DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            // Both FSE fields are stored as one string joined by ", ", and sorting and display see
            // only that combined value.
            serviceEntry.FSE = FSE + ", " + FSE2;
            serviceEntry.Service = ServiceDescription;

            // Add the entry to the log
            MetricsLogService.WriteFSEEntry(serviceEntry);

            // Clear the fields
            FSE = string.Empty;
            // These setters raise change notifications, so bound inputs clear and
            // CanAddServiceEntry returns false until new text arrives.
            FSE2 = string.Empty;
            ServiceDescription = string.Empty;

            // Update the display
            ServiceLogEntries.Add(new ServiceEntryViewModel(serviceEntry));
            RaisePropertyChanged(() => ServiceLogEntries);

            // Set the last service date time
            MetricsLogService.LastServiceDate = DateTime.Now;

            // Fire an event to refresh the status in the background
            ClientAttentionRequestedEventArgs serviceRequiredArgs = new ClientAttentionRequestedEventArgs(
                                        ClientAttentionRequest.ServiceRequired,
                                        "Service No longer needed", false, false, null);
            EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(serviceRequiredArgs);

            // Log it
            var loggingService = ComplianceService.Get<IProvideAuditTrail>();
            loggingService?.AddAuditTrailEntry("User has created a Service Log Entry", "");
        }
        #endregion

        #region ExportLog

        public RelayCommand ExportLogCommand { get; private set; }

        public bool CanExportLog(object arg)
        {
            return true;
        }

        public void ExecuteExportLog(object arg)
        {
            // Get the file name
            var filter = "Excel files (*.xlsx)|*.xlsx";
            // A cancelled dialog gives no filename, and then nothing is exported.
            var filename = DialogService.GetSaveFileName("Export Service Log", filter, "", true);
            if (string.IsNullOrEmpty(filename))
                return;

            // Extract the service entries to write out
            var exportEntries = new List<ServiceLogEntry>();
            // Reading ServiceLogEntries applies the current sort, so the file follows the order
            // shown on screen. OriginalService is used because Service may be collapsed to its
            // first line plus "...".
            foreach (var item in ServiceLogEntries)
            {
                // Create a service log entry
                var serviceEntry = new ServiceLogEntry();
                serviceEntry.Service = item.OriginalService;
                serviceEntry.Date = item.Date;
                serviceEntry.FSE = item.FSE;
                exportEntries.Add(serviceEntry);
            }

            // Write the entries out
            MetricsLogService.ExportServiceLog(filename, exportEntries);

            // Log it
            var loggingService = ComplianceService.Get<IProvideAuditTrail>();
            loggingService?.AddAuditTrailEntry("User has exported the Service Log", "");
        }

        #endregion

        /// <summary>
        /// Runs from OnImportsSatisfied. UpdateCommands dereferences the commands created here, so
        /// calling it before Initialize throws.
        /// </summary>
        private void Initialize()
        {
            // Wire up the commands
            CancelCommand = new RelayCommand(ExecuteCancelCommand, CanCancel);
            AddServiceEntryCommand = new RelayCommand(ExecuteAddServiceEntry, CanAddServiceEntry);
            ExportLogCommand = new RelayCommand(ExecuteExportLog, CanExportLog);

            // Get the service log entries
            var entries = MetricsLogService.ReadAllServiceEntries();
            _list = new ObservableCollection<IServiceEntryViewModel>();
            foreach (var item in entries)
            {
                // Each entry's date is parsed in the ServiceEntryViewModel constructor, so a
                // stored date in an unexpected layout makes Initialize throw.
                _list.Add(new ServiceEntryViewModel(item));
            }

            // Clear text entry fields
            ServiceDescription = string.Empty;
            FSE = string.Empty;
            FSE2 = string.Empty;
            OrderedByDateDown = false;
            // OrderedByDateUp selects the descending date sort, so the newest entries are listed
            // first.
            OrderedByDateUp = true;
            OrderedByFSEDown = false;
            OrderedByFSEUp = false;

            // Create the next service options
            var nextService = new List<string>();
            nextService.Add("3 months");
            nextService.Add("6 months");
            nextService.Add("12 months");
            AvailableNextServiceOptions = nextService;

            // A stored 3 or 6 selects the matching option, and 12 or any other value falls to "12
            // months". SetNextService instead falls back to 6.
            var period = ConfigurationService.Get<int>(ConfigurationSetting.MIRONOWidget_StatusWidget_ServiceLog_Interval);
            if (period == 3)
                SelectectedNextServiceOption = nextService[0];
            else if (period == 6)
                SelectectedNextServiceOption = nextService[1];
            else
                SelectectedNextServiceOption = nextService[2];
        }

        protected override void UpdateCommands()
        {
            base.UpdateCommands();

            // Force the command to update
            CancelCommand.OnCanExecuteChanged();
            ExportLogCommand.OnCanExecuteChanged();
            AddServiceEntryCommand.OnCanExecuteChanged();
        }

        public void OnImportsSatisfied()
        {
            Initialize();
        }

        public void RefreshList()
        {
            RaisePropertyChanged(() => ServiceLogEntries);
        }

        /// <summary>
        /// Date order alternates between ascending and descending. From the initial state
        /// (OrderedByDateUp) the first call switches to ascending. Clearing the FSE flags lets the
        /// getter reach its date branches.
        /// </summary>
        public void ToggleOrderedByDate()
        {
            // Clear the Reason Ordered
            OrderedByFSEDown = false;
            OrderedByFSEUp = false;

            // Toggle at will...
            if (OrderedByDateDown)
            {
                OrderedByDateDown = false;
                OrderedByDateUp = true;
            }
            else
            {
                OrderedByDateDown = true;
                OrderedByDateUp = false;
            }

            RaisePropertyChanged(() => ServiceLogEntries);
        }

        /// <summary>
        /// Same pattern for FSE: the first call after a date sort gives ascending, the next gives
        /// descending.
        /// </summary>
        public void ToggleOrderedByFSE()
        {
            // Clear the Date ordered property
            OrderedByDateUp = false;
            OrderedByDateDown = false;

            // Toggle at will...
            if (OrderedByFSEDown)
            {
                OrderedByFSEDown = false;
                OrderedByFSEUp = true;
            }
            else
            {
                OrderedByFSEDown = true;
                OrderedByFSEUp = false;
            }

            RaisePropertyChanged(() => ServiceLogEntries);
        }

        /// <summary>
        /// Writes the backing fields directly, so no PropertyChanged is raised for FSE, FSE2 or
        /// ServiceDescription, and only command availability is refreshed. "FirstName" maps to FSE
        /// and "LastName" to FSE2; an unknown name changes nothing but still refreshes the
        /// commands.
        /// </summary>
        public void RefreshServiceDescription(string FieldName, string text)
        {
            switch (FieldName)
            {
                case "FirstName":
                    _fse = text;
                    break;
                case "LastName":
                    _fse2 = text;
                    break;
                case "Description":
                    _serviceDescription = text;
                    break;
            }

            UpdateCommands();
        }

        public void SetIsExpanded(int index, bool status)
        {
            // The index is applied after the getter's sort, so it refers to the position in the
            // current order; an index outside the list throws ArgumentOutOfRangeException.
            ServiceLogEntries[index].IsExpanded = status;
        }

        public void InitializeInfo()
        {
            // Determine if it has been past a year since last service
            var daysQueried = 365.0;
            // Service is due once 365 days or more have passed. Exactly 365.0 days gives "12
            // months" in the text, since 365 / 30 = 12. Because the setter returns early when the
            // value is unchanged, a repeat call while service is already due does not refresh the
            // month count.
            if (MetricsLogService.TimeSinceLastService.TotalDays >= daysQueried)
                ServiceRequired = true;
            else
                ServiceRequired = false;

            // Set the last service date time
            LastServiceDate = MetricsLogService.LastServiceDate.ToShortDateString();
        }
    }
}
