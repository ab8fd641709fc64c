/*
 * Provides the plate-map step of assay design. It holds a single group editor built from the
 * assay, plus the same lazily imported, ID-ordered widget list used by the group-and-conditions
 * part.
 */
using System.Linq;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups;
using System.ComponentModel.Composition;
using System;
using System.Collections.Generic;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate
{
    /// <summary>
    /// With the NonShared policy, each import gets a fresh instance that must be initialized and
    /// disposed on its own.
    /// </summary>
    [Export(typeof(PlateMapViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("3")]
    public class PlateMapViewModel : AssayBaseViewModel, IAssayDesignPart, IViewModel
    {
        private AssayGroupsViewModel _groupEditor;

        public PlateMapViewModel()
        {
            Name = "Plate Map";
        }

        public override void Initialize(IXfeAssay xfeAssay)
        {
            try
            {
                base.Initialize(xfeAssay);
                // No IsUsedInConditions flag is set here, so this editor keeps that property's
                // default.
                _groupEditor = new AssayGroupsViewModel(xfeAssay);
            }
            catch (Exception e)
            {
                // If the base initialization throws, _groupEditor is never assigned.
                ExceptionHelper.HandleException(e);
            }
        }

        public override void Dispose()
        {
            // The child editor is disposed before the base. An exception from either step goes to
            // ExceptionHelper.
            try
            {
                GroupEditor.Dispose();
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public AssayGroupsViewModel GroupEditor
        {
            get { return _groupEditor; }
            set
            {
                if (_groupEditor == value) return;
                _groupEditor = value;
                RaisePropertyChanged(() => GroupEditor);
            }
        }

        /// <summary>
        /// The widget bar is shown only when IsRunningOnDevice is true.
        /// </summary>
        public bool ShowWidgetsBar { get { return IsRunningOnDevice; } }
        [ImportMany(typeof(IWidget))]
        public IEnumerable<Lazy<IWidget, IExportOrderMap>> LazyWidgets
        {
            // Each read sorts by Metadata.ID and copies the result into a new list.
            get { return _widgets.OrderBy(s => s.Metadata.ID).ToList(); }
            set { _widgets = value; }
        }
        public IEnumerable<IWidget> Widgets
        {
            get { return (from lazy in LazyWidgets select lazy.Value).ToList(); }
        }

        private IEnumerable<Lazy<IWidget, IExportOrderMap>> _widgets;
    }
}
