/*
 * Presents the options pages that MEF supplies as one shared view model and decides when the
 * preferences area may be used. The imported option parts are sorted by their metadata ID, and the
 * ones that are not hidden are copied into an observable list. The view model counts as dirty when
 * any of those parts reports changes. Enabled is built from three things: connection state, a
 * ready flag, and whether tests are running. System-status and test-status events update these
 * values and raise change notifications for Enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Practices.Prism.Commands;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Options;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;

namespace MIRONO.Modules.Preferences.ViewModel
{
    [Export(typeof(PreferencesRootViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [ExportOrderMap("3")]
    public class PreferencesRootViewModel : ViewModelBase
    {
        #region Import & Properties

        [Import] private ITestServiceProvider _testServiceProvider = null;
        private bool _readyToBeUsed = false;

        IEnumerable<Lazy<IXfeOptionsPart, IExportOrderMap>> optionsParts = null;

        [ImportMany]
        public IEnumerable<Lazy<IXfeOptionsPart, IExportOrderMap>> LazyOptionsParts
        {
            set
            {
                optionsParts = value;

                var parts =
                    from s in optionsParts
                    orderby s.Metadata.ID
                    select s;

                // Options is cleared and refilled in place, so a view bound to this same
                // collection instance sees the new list. Reading Value creates every lazy part,
                // hidden ones included.
                Options.Clear();
                foreach (var part in parts)
                {
                    if (!part.Value.IsHidden)
                        Options.Add(part.Value);
                }
            }
        }

        ObservableCollection<IXfeOptionsPart> options = new ObservableCollection<IXfeOptionsPart>();
        public ObservableCollection<IXfeOptionsPart> Options
        {
            get { return options; }
            set { options = value; }
        }

        #endregion

        #region Constructor

        public PreferencesRootViewModel()
        {
            Name = "Options";
            IsConnected = false;

            EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged, true);

            // When not running on a device, the view model is usable at once and does not wait for
            // Connecting or ReadyToBeUsed status events.
            if(!XfeSettings.IsRunningOnDevice)
            {
                IsConnected = true;
                _readyToBeUsed = true;
            }
        }

        protected override void InitializeEvents()
        { 
            base.InitializeEvents();
            EventAggregator.GetEvent<TestStatusChangedEventBackground>()
                .Subscribe(OnTestStatusChange, Microsoft.Practices.Prism.Events.ThreadOption.UIThread);

        }


        bool _isConnected;
        public bool IsConnected
        {
            get
            {

                return _isConnected;
            }
            set
            {
                _isConnected = value;
                RaisePropertyChanged(() => this.IsConnected);
                // Enabled depends on IsConnected, so its change is announced as well.
                RaisePropertyChanged(() => this.Enabled);
            }
        }

        public override bool IsDirty
        {
            get
            {

                // Only parts that derive from ViewModelBase can report changes; any other part
                // counts as clean, and an empty list gives false.
                return options.Any(part => (part is ViewModelBase && ((ViewModelBase)part).IsDirty));
            }
        }

        public override bool Enabled
        {
            get
            {



                // The result is true only when connected, ready and no tests are running. A
                // missing test service provider is treated as no tests running.
                if (IsConnected == false)
                    return false;

                bool ret = true;

                if (_testServiceProvider != null && _testServiceProvider.RunningTests)
                    ret = false;

                if (_readyToBeUsed == false)
                    ret = false;

                return ret;



            }
        }

        #endregion

        #region Private methods

        void OnTestStatusChange(TestStatusChange testStatusChange)
        {
            // When called off the UI thread, this queues itself on the dispatcher and re-enters
            // there.
            if (NeedInvoke)
            {
                BeginInvoke(() => { OnTestStatusChange(testStatusChange); });
                return;
            }

            // Other test statuses cannot change Enabled, so no notification is raised for them.
            if (testStatusChange.Status == TestStatusChangeEventType.TestStarted ||
            testStatusChange.Status == TestStatusChangeEventType.TestCompleted)
                RaisePropertyChanged(() => this.Enabled);
        }

        void OnSystemStatusChanged(SystemStatusChange e)
        {


            // Connecting already counts as connected. The ready flag is only ever set, never
            // cleared, so it stays true after a Disconnected. Any other status is ignored.
            if (e.Status == SystemStatusChangeEventType.Connecting)
            {
                IsConnected = true;
            }
            else if (e.Status == SystemStatusChangeEventType.Disconnected)
            {
                IsConnected = false;
            }
            else if (e.Status == SystemStatusChangeEventType.ReadyToBeUsed)
            {
                _readyToBeUsed = true;
                RaisePropertyChanged(() => this.Enabled);
            }
        }
        #endregion
    }
}
