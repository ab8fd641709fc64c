/*
 * Collects every exported ILibraryRegion view, sorts them by the ID in their export metadata, and
 * registers each view's type with the Library region once MEF has filled the imports. Enabled
 * turns false while tests or automation are running. Catalog update events re-announce Enabled and
 * Icon, and test running or stopped events re-announce Enabled, so bound controls refresh. IsDirty
 * is true when any view's view model reports unsaved changes. CheckCatalogAccess sets CanModify
 * from whether the configured catalog directory exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Infrastructure.Data;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Library;
using ILibraryRegion = MIRONO.Presentation.Abstraction.ILibraryRegion;

namespace MIRONO.Modules.Library.ViewModel
{
    // This ViewModel presents the different Library element viewmodels
    [Export(typeof(CatalogBrowserViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class CatalogBrowserViewModel : ViewModelBase, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// MEF fills this after construction, so it is still null inside the constructor, and
        /// Enabled treats null as no tests running.
        /// </summary>
        [Import]
        private ITestServiceProvider _testServiceProvider = null;
        /// <summary>
        /// Kept in the order MEF delivers the exports; LazyLibaryViews sorts it on each read.
        /// </summary>
        private IEnumerable<Lazy<ILibraryRegion, IExportOrderMap>> _libraryViews = null;

        public CatalogBrowserViewModel()
        {
            // Default settings
            Name = "Catalog";

            // The subscription is made in the constructor, so catalog updates are handled from the
            // moment the shared instance exists.
            EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged);
        }

        public override void Dispose()
        {
            try
            {
                base.Dispose();
            }
            catch (Exception)
            { }
        }

        private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
        {
            if (systemStatusChange.Status == SystemStatusChangeEventType.CatalogsNeedUpdate)
            {
                // These notifications make bindings read Icon and Enabled again, and the getters
                // compute the current values.
                RaisePropertyChanged(() => Icon);
                RaisePropertyChanged(() => Enabled);
            }
        }

        private IEnumerable<ILibraryRegion> LibraryViews
        {
            get
            {
                // Reading Value creates each view on first access, and Lazy returns that same
                // instance on later reads; ToList takes a snapshot in the sorted order.
                return LazyLibaryViews.Select(lazy => lazy.Value).ToList();
            }
        }

        [ImportMany]
        public IEnumerable<Lazy<ILibraryRegion, IExportOrderMap>> LazyLibaryViews
        {
            get
            {
                // The sort runs again on every read; for example, metadata IDs 3, 1, 2 come out as
                // 1, 2, 3.
                return _libraryViews.OrderBy(s => s.Metadata.ID).ToList();
            }
            set
            {
                _libraryViews = value;
            }
        }

        public void OnImportsSatisfied()
        {
            try
            {
                // Only each view's type is passed to the region manager. Because the loop is
                // inside the try, the first failing view stops registration of the views after it.
                foreach (ILibraryRegion part in LibraryViews)
                    RegionManager.RegisterViewWithRegion(Regions.Library.ToString(), part.GetType());
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        public override bool IsDirty
        {
            get
            {
                // Views whose DataContext is not a ViewModelBase count as clean; with no views the
                // result is false.
                return LibraryViews.Any(part =>
                {
                    ViewModelBase vm = part.DataContext as ViewModelBase;
                    return vm != null && vm.IsDirty;
                });
            }
        }

        public void CheckCatalogAccess()
        {
            DirectoryInfo di = new DirectoryInfo(ConfigurationService.Get<String>(ConfigurationSetting.PathToCatalog));
            // Only existence at the time of the call is checked, so CanModify does not reflect
            // write permission.
            CanModify = di.Exists;
        }

        protected override void InitializeEvents()
        {
            base.InitializeEvents();
            // ThreadOption.UIThread asks Prism to deliver the handler on the UI thread.
            EventAggregator.GetEvent<TestStatusChangedEventBackground>().Subscribe(OnTestStatusChange, Microsoft.Practices.Prism.Events.ThreadOption.UIThread);
        }

        public override bool Enabled
        {
            get
            {
                // If currently running a test then do not allow catalog editing.
                if (_testServiceProvider != null && _testServiceProvider.RunningTests == true)
                    return false;

                // A running test disables editing first; otherwise editing is allowed only while
                // automation is idle.
                return !AutomationService.IsRunning;
            }
        }

        private void OnTestStatusChange(TestStatusChange testStatusChange)
        {
            // When called off the UI thread, the handler re-posts itself with BeginInvoke and
            // returns, so the status check runs once, on the right thread.
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => OnTestStatusChange(testStatusChange)));
                return;
            }

            if (testStatusChange.Status == TestStatusChangeEventType.TestRunning ||
                testStatusChange.Status == TestStatusChangeEventType.TestStopped)
            {
                RaisePropertyChanged(() => Enabled);
            }
        }
    }
}
