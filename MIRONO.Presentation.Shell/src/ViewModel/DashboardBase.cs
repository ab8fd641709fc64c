/*
 * Base for dashboard view models: it turns each MEF-imported instrument type into an
 * InstrumentInfo in AvailableInstruments and calls the overridable Load hook once imports are
 * satisfied. In compliance mode it also subscribes to compliance connection events and calls Load
 * again on each Connected event, so Load can run more than once. Exceptions from Load are handled
 * in both paths and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using System.Collections.ObjectModel;
using MIRONO.Infrastructure.Events;


namespace MIRONO.Presentation.Shell.ViewModel
{
    public abstract class DashboardBase : ViewModelBase, IPartImportsSatisfiedNotification
    {
        private IEnumerable<IInstrumentType> _instruments;
        private IEnumerable<IKit> _kits;

        #region constructor

        protected DashboardBase()
        {
            AvailableInstruments = new ObservableCollection<InstrumentInfo>();
            // Compliance mode is read only once, at construction, and the subscription is made
            // only then.
            if (ConfigurationService.Get<bool>(ConfigurationSetting.IsComplianceMode))
            {
                EventAggregator.GetEvent<ComplianceServiceConnectionEvent>().Subscribe(DelayedLoad);   
            }
        }

        #endregion

        public ObservableCollection<InstrumentInfo> AvailableInstruments { get; private set; }

        #region IMPORTS   
        /// <summary>
        /// Load all instrument types
        /// </summary>
        [ImportMany(typeof(IInstrumentType))]
        public IEnumerable<IInstrumentType> Devices
        {
            get { return _instruments; }
            set
            {
                if (AvailableInstruments == null)
                {
                    AvailableInstruments = new ObservableCollection<InstrumentInfo>();
                }
                // One entry is appended per imported instrument type, and the collection is not
                // cleared first.
                _instruments = value;
                foreach (IInstrumentType instrument in _instruments)
                {

                    TraceHelper.WriteInfo("Devices; Set Adding Instruments - {0}", instrument.Name);
                    // Copies only display fields (id, name, description, icon and tooltip) from
                    // the imported type.
                    var instrumentInfo = new InstrumentInfo
                    {
                        Id = instrument.Id, InstrumentName = instrument.Name, Description = instrument.Description, DeviceIcon = instrument.DeviceIcon, Tooltip = instrument.Tooltip
                    };
                    AvailableInstruments.Add(instrumentInfo);
                }
            }
        }

        /// <summary>
        /// Kits imports
        /// </summary>
        [ImportMany(typeof(IKit))]
        public IEnumerable<IKit> Kits
        {
            get { return _kits; }
            set { _kits = value; }
        }

        /// <summary>
        /// Empty by default; derived classes put their loading here, and it runs once imports are
        /// set and on each compliance connect.
        /// </summary>
        protected virtual void Load()
        {

        }

        [Import]
        public IXfeFileManager FileManager { get; set; }

        /// <summary>
        /// Satisfy all imports
        /// </summary>
        public virtual void OnImportsSatisfied()
        {
            try
            {
                TraceHelper.WriteInfo("OnImportsSatisfied; Imports Satisfied");
                Load();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Ignores every event type other than Connected, so a disconnect never triggers a load.
        /// </summary>
        private void DelayedLoad(ComplianceConnectionEventData obj)
        {
            if (obj.EventType != ComplianceConnectionEventType.Connected)
            { return; }

            try
            {
                Load();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion
    }
}
