/*
 * Acts as the Instrument page of an options dialog, gathering every imported
 * IInstrumentOptionsPart into the collection the view shows, with SelectedIndex tracking the
 * chosen part. MEF supplies the parts through LazyInstrumentsOptionsParts, which creates them in
 * metadata ID order. The page counts as dirty when any of those parts is dirty. While the
 * automation service is running, the page is disabled, cannot be selected and shows a different
 * icon. A status event refreshes those bindings once the dashboard is ready, and cancelling
 * changes reinitializes the page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Collections.ObjectModel;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Options;
using System.Windows;
using MIRONO.Presentation.Controls;

namespace MIRONO.Modules.Preferences.ViewModel
{
    [Export(typeof(IXfeOptionsPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("2")]
    public class InstrumentOptionsViewModel : XfeOptionsViewModelBase, IXfeOptionsPart
    {
        /// <summary>
        /// Dependency property behind SelectedIndex, defaulting to 0 and registered without a
        /// change callback.
        /// </summary>
        public static readonly DependencyProperty selectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int), typeof(InstrumentOptionsViewModel), new PropertyMetadata(0));

        ObservableCollection<IInstrumentOptionsPart> instrumentsOptions = new ObservableCollection<IInstrumentOptionsPart>();

        IEnumerable<Lazy<IInstrumentOptionsPart, IExportOrderMap>> instrumentsOptionsParts;

        /// <summary>
        /// Set by MEF on composition: sorts the lazy exports by their ID metadata, clears the
        /// existing collection in place so bound views keep the same instance, then reads each
        /// Value, which creates that part.
        /// </summary>
        [ImportMany]
        public IEnumerable<Lazy<IInstrumentOptionsPart, IExportOrderMap>> LazyInstrumentsOptionsParts
        {
            set
            {
                this.instrumentsOptionsParts = value;
                var instParts = this.instrumentsOptionsParts.OrderBy(s => s.Metadata.ID);

                this.instrumentsOptions.Clear();
                foreach (var part in instParts)
                {
                    this.instrumentsOptions.Add(part.Value);
                }
            }
        }

        /// <summary>
        /// Assigning here replaces the collection instance without raising a change notification; a
        /// later LazyInstrumentsOptionsParts assignment clears and refills the replacement.
        /// </summary>
        public ObservableCollection<IInstrumentOptionsPart> InstrumentsOptions
        {
            set
            {
                this.instrumentsOptions = value;
            }
            get
            {
                return this.instrumentsOptions;
            }
        }

        public int SelectedIndex
        {
            get
            {
                return (int)GetValue(selectedIndexProperty);
            }
            set
            {
                SetValue(selectedIndexProperty, value);
            }
        }

        /// <summary>
        /// Parts that do not implement IViewModel never count, and an empty collection yields
        /// false.
        /// </summary>
        public override bool IsDirty
        {
            get
            {
                // IsDirty when any of sub parts is Dirty
                return instrumentsOptions.Any(part => part is IViewModel && ((IViewModel)part).IsDirty == true);
            }
        }

        #region IMironoOptionsPart Members
        /// <summary>
        /// While automation runs, the page is disabled and Selected reads false, but _selected
        /// keeps its value and is returned again once automation stops.
        /// </summary>
        public string Icon
        {
            get { return (this.AutomationService.IsRunning) ? "D_Instruments_Icon_48px" : "Instruments_Icon_48px"; }
        }

        public bool Enabled
        {
            get { return !this.AutomationService.IsRunning; }
        }

        private bool _selected = false;
        public bool Selected
        {
            get { return (this.AutomationService.IsRunning) ? false : _selected; }
            set { _selected = value; }
        }

        public string Header
        {
            get
            {
                return "Instrument";
            }
        }

        public string Header2
        {
            get
            {
                return String.Empty;
            }
        }

        public bool HasSecondHeaderLine
        {
            get
            {
                return false;
            }
        }
        #endregion

        public InstrumentOptionsViewModel()
        {
            // listen to SSC
            this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(this.OnSystemStatusChanged);

            this.Selected = false;
        }

        /// <summary>
        /// Exceptions from base disposal are caught and discarded, so Dispose does not throw to its
        /// caller.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                base.Dispose();
            }
            catch (Exception)
            {

            }
        }

        #region Event Handlers
        /// <summary>
        /// Only the dashboard-ready status refreshes Icon, Enabled and Header; other statuses are
        /// ignored, and Selected is never re-notified here.
        /// </summary>
        private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
        {
            if (systemStatusChange.Status == SystemStatusChangeEventType.STATUS_DASHBOARD_READY)
            {
                RaisePropertyChanged(() => this.Icon);
                RaisePropertyChanged(() => this.Enabled);
                RaisePropertyChanged(() => this.Header);
            }
        }
        #endregion

        #region IMironoOptionsPart members
        public override void Initialize()
        {
            base.Initialize();
        }

        public override void UpdateCommands()
        {
            base.UpdateCommands();
        }

        public override void SaveChanges()
        {
            base.SaveChanges();
        }

        public override void CancelChanges()
        {
            base.CancelChanges();

            // Reload
            this.initialized = false;
            // Clearing the inherited initialized flag before calling Initialize lets the page
            // reload its state after the base cancellation.
            this.Initialize();
        }

        public override void OnXfeOptionsViewModelBasePropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnXfeOptionsViewModelBasePropertyChanged(e);
        }

        private static void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var model = o as InstrumentOptionsViewModel;
            if (model.initialized && !model.IsDirty)
            {
                model.IsDirty = true;
            }
        }
        #endregion
    }
}
