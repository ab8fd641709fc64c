/*
 * Home-screen view model. It imports every root navigation view through MEF and, once imports are
 * satisfied, registers each view's type with the HOME region. The navigation views are sorted by
 * metadata ID, and the one whose ID is "0" becomes the initial selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using Microsoft.Practices.Prism.Regions;
using CommonServiceLocator;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Presentation.Shell.ViewModel
{
    [Export(typeof(XFHomeViewModel))]
    public class XFHomeViewModel : ViewModelBase, IPartImportsSatisfiedNotification
    {
        private IEnumerable<Lazy<IRootNavigation, IExportOrderMap>> _navigationViews;
        private IRootNavigation _initialSelection;


        public XFHomeViewModel()
        {
            Name = "XF Home";
        }

        private IEnumerable<IRootNavigation> NavigationViews
        {
            get { return LazyNavigationViews.Select(lazy => lazy.Value).ToList(); }
        }

        [ImportMany]
        public IEnumerable<Lazy<IRootNavigation, IExportOrderMap>> LazyNavigationViews
        {
            set { _navigationViews = value; }
            // The list is sorted by string ID on every read, so "10" comes before "2".
            get { return _navigationViews.OrderBy(s => s.Metadata.ID).ToList(); }
        }


        /// <summary>
        /// Looked up in the unsorted imports on first read and then cached. If no view has ID "0",
        /// it stays null and the lookup runs again on the next read.
        /// </summary>
        public IRootNavigation InitialSelection
        {
            get
            {
                if (_initialSelection == null)
                {
                    var lazyObject = _navigationViews.FirstOrDefault(s => s.Metadata.ID == "0");
                    if (lazyObject != null) _initialSelection = lazyObject.Value;
                }
                return _initialSelection;
            }
        }


        /// <summary>
        /// An exception while creating or registering a view goes to ExceptionHelper and skips any
        /// views that were not yet registered.
        /// </summary>
        public void OnImportsSatisfied()
        {
            try
            {
                foreach (var root in NavigationViews)
                {
                    RegionManager.RegisterViewWithRegion(Regions.HOME.ToString(), root.GetType());
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }
    }
}
