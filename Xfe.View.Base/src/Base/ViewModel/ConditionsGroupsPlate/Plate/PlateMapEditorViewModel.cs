using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls.WellPlate;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Plate
{
    /// <summary>
    /// The plate map of the group editor: one well view model per plate well. Selecting wells (one
    /// well, a whole row or column, or a dragged rectangle) puts them in the active group; a selection
    /// that lies wholly in the active group already is taken out of it. Wells of a locked group, and
    /// every well of an assay that has run, keep their group. In compound mapping mode the selection
    /// is shared out over the compound's titration groups instead, one concentration per column (or per
    /// row), in increasing or decreasing order as the plate orientation says.
    /// </summary>
    public class PlateMapEditorViewModel : AssayBaseViewModel, IPlateMapEditor
    {
        private WellGroupBaseViewModel _activeGroup;
        private bool _isCompoundMappingMode;
        private bool _isHorizontalFill = true;
        private bool _isIncreasingFill = true;

        public PlateMapEditorViewModel(IXfeAssay xfeAssay) : base(xfeAssay)
        {
            Wells = new ObservableCollection<WellViewModel>();
            TitrateGroups = new List<WellGroupBaseViewModel>();
            ReverseTitrateGroups = new List<WellGroupBaseViewModel>();
            CompoundTitrateList = new List<string>();

            SelectWellCommand = new RelayCommand(arg => SelectWells(new[] { arg as WellViewModel }), CanEditPlate);
            SelectRowCommand = new RelayCommand(arg => SelectWells(Wells.Where(w => w.RowIndex == Convert.ToInt32(arg) - 1)), CanEditPlate);
            SelectColumnCommand = new RelayCommand(arg => SelectWells(Wells.Where(w => w.ColumnIndex == Convert.ToInt32(arg) - 1)), CanEditPlate);
            SelectionChangedCommand = new RelayCommand(arg => AssignWells(((IEnumerable)arg).OfType<WellViewModel>()), CanEditPlate);
            ClearAllCommand = new RelayCommand(ExecuteClearAll, CanClearAll);

            LoadData();
        }

        public ObservableCollection<WellViewModel> Wells { get; private set; }

        public int ColumnCount => Assay == null ? 0 : Assay.Plate.ColumnCount;

        public int RowCount => Assay == null ? 0 : Assay.Plate.RowCount;

        /// <summary>The group that selected wells join; none while compound mapping.</summary>
        public WellGroupBaseViewModel ActiveGroup
        {
            get { return _activeGroup; }
            set
            {
                _activeGroup = value;
                RefreshActiveWells();
                RaisePropertyChanged(() => ActiveGroup);
            }
        }

        public bool IsCompoundMappingMode
        {
            get { return _isCompoundMappingMode; }
            set
            {
                if (_isCompoundMappingMode == value) return;
                _isCompoundMappingMode = value;
                RaisePropertyChanged(() => IsCompoundMappingMode);
            }
        }

        public bool IsUsedInTitrateSetup { get; set; }

        /// <summary>The condition names of the compound being mapped, lowest concentration first.</summary>
        public List<string> CompoundTitrateList { get; set; }

        public List<WellGroupBaseViewModel> TitrateGroups { get; private set; }

        public List<WellGroupBaseViewModel> ReverseTitrateGroups { get; private set; }

        public RelayCommand SelectWellCommand { get; private set; }

        public RelayCommand SelectRowCommand { get; private set; }

        public RelayCommand SelectColumnCommand { get; private set; }

        public RelayCommand SelectionChangedCommand { get; private set; }

        public RelayCommand ClearAllCommand { get; private set; }

        protected override void InitializeEvents()
        {
            base.InitializeEvents();
            EventAggregator.GetEvent<PlateOrientationChangedEvent>().Subscribe(OnPlateOrientationChanged);
        }

        /// <summary>Builds the well view models again from the assay's plate.</summary>
        public void LoadData()
        {
            foreach (var well in Wells) well.Dispose();
            Wells.Clear();
            if (Assay == null) return;

            foreach (var well in Assay.Plate.Wells)
            {
                Wells.Add(new WellViewModel(Assay, well, WellDisplayMode.Single));
            }
            RefreshActiveWells();
        }

        public bool CanEditPlate(object arg)
        {
            return Assay != null && !HasRun;
        }

        /// <summary>A plate can be cleared when a well that may change group has one.</summary>
        public bool CanClearAll(object arg)
        {
            return CanEditPlate(arg) && Wells.Any(w => w.Group != null && w.IsSelectable);
        }

        /// <summary>Takes every well that may change group out of its group.</summary>
        public void ExecuteClearAll(object arg)
        {
            try
            {
                foreach (var well in Wells.Where(w => w.IsSelectable))
                {
                    well.Group = null;
                }
                LoadData();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void SelectWells(IEnumerable<WellViewModel> selection)
        {
            var wells = selection.Where(w => w != null && w.IsSelectable).ToList();
            if (!IsCompoundMappingMode && ActiveGroup != null && wells.Count > 0 && wells.All(w => w.Group == ActiveGroup.WellGroup))
            {
                foreach (var well in wells) well.Group = null;
                RefreshActiveWells();
                return;
            }
            AssignWells(wells);
        }

        private void AssignWells(IEnumerable<WellViewModel> selection)
        {
            try
            {
                var wells = selection.Where(w => w != null && w.IsSelectable).ToList();
                if (IsCompoundMappingMode)
                {
                    var groups = _isIncreasingFill ? TitrateGroups : ReverseTitrateGroups;
                    if (groups.Count == 0) return;
                    var lines = wells.GroupBy(w => _isHorizontalFill ? w.ColumnIndex : w.RowIndex).OrderBy(g => g.Key).ToList();
                    for (var i = 0; i < lines.Count; i++)
                    {
                        foreach (var well in lines[i]) well.Group = groups[i % groups.Count].WellGroup;
                    }
                }
                else if (ActiveGroup != null && !ActiveGroup.IsLocked)
                {
                    foreach (var well in wells) well.Group = ActiveGroup.WellGroup;
                }
                RefreshActiveWells();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void RefreshActiveWells()
        {
            foreach (var well in Wells)
            {
                well.IsGroupActive = ActiveGroup != null && well.Group == ActiveGroup.WellGroup;
            }
            ClearAllCommand?.OnCanExecuteChanged();
        }

        private void OnPlateOrientationChanged(PlateOrientationEventArgs args)
        {
            _isHorizontalFill = args.IsHorizontalFill;
            _isIncreasingFill = args.IsIncreasingFill;
        }

        public override void Dispose()
        {
            try
            {
                EventAggregator.GetEvent<PlateOrientationChangedEvent>().Unsubscribe(OnPlateOrientationChanged);
                foreach (var well in Wells) well.Dispose();
                Wells.Clear();
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
    }
}
