/*
 * View model for one well cell in a QC plate grid, wrapping a domain Well and exposing its display
 * state for binding. Each setter raises a notification only when its value changes. Error and
 * warning counts drive HasErrors and HasWarnings, and either one being true makes the well
 * selectable. Group-based values such as background, name, ordinal and colour are read live from
 * the well's ParentGroup. UnassignWell and ReassignWell detach the well from its group and restore
 * it, updating both the wrapped well and the matching plate well.
 */
using System;
using System.Linq.Expressions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;
using SW = System.Windows;
using SWI = System.Windows.Input;

namespace Xfe.View.Base.ViewModel
{
    public class DataQCWellViewModel : ViewModelBase, IDataQCWellViewModel
    {
        #region Fields
        /// <summary>
        /// Domain well that this view model wraps. All group-derived properties read its
        /// ParentGroup on every access.
        /// </summary>
        private readonly Well _wellModel;
        /// <summary>
        /// Group saved by UnassignWell for ReassignWell to restore; null until the well is first
        /// unassigned from a group.
        /// </summary>
        private WellGroup _previousGroup;
        private bool _isCurrentWell;
        private bool _isSelected;
        private bool _isVisible;
        private bool _isDisplay;
        private bool _isHover;
        private double _cellWidth;
        private bool _hasErrors;
        private bool _isUnselected;
        private bool _isSelectable;
        private bool _isIgnored;
        private bool _hasWarnings;
        /// <summary>
        /// Used only by WasBackground, which raises no change notification.
        /// </summary>
        private bool _wasBackground;
        private bool _isFlagged;
        private int _numTestsWithErrors;
        private int _numTestsWithWarnings;
        private bool _onlyCalibrationError;
        private bool _isTemperatureError;
        private bool _hasBackgroundFailure;
        #endregion
        
        /*
         * Public properties
         */

        #region Public Properties

        public bool IsCurrentWell
        {
            get => _isCurrentWell;
            set
            {
                if (_isCurrentWell == value)
                    return;
                _isCurrentWell = value;
                RaisePropertyChanged(() => IsCurrentWell);
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;

                RaisePropertyChanged(() => IsSelected);
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                RaisePropertyChanged(() => IsVisible);
            }
        }

        public bool IsDisplay
        {
            get => _isDisplay;
            set
            {
                if (_isDisplay == value) return;
                _isDisplay = value;
                RaisePropertyChanged(() => IsDisplay);
            }
        }

        public bool IsHover
        {
            get => _isHover;
            set
            {
                if (_isHover == value) return;
                _isHover = value;
                RaisePropertyChanged(() => IsHover);
            }
        }

        /// <summary>
        /// Zero-based row, copied from the well model in the constructor. WellText uses it for the
        /// row letter.
        /// </summary>
        public int RowIndex { get; set; }

        public int ColumnIndex { get; set; }

        /// <summary>
        /// Row-major index: row 1, column 2 on a 12-column plate gives 1*12+2 = 14.
        /// </summary>
        public int Channel { get; private set; }

        public double CellWidth
        {
            get => _cellWidth;
            set
            {
                if (value == _cellWidth) return;
                _cellWidth = value;
                RaisePropertyChanged(() => CellWidth);
            }
        }

        public bool HasErrors
        {
            get => _hasErrors;
            set
            {
                if (_hasErrors == value) return;
                _hasErrors = value;
                RaisePropertyChanged(() => HasErrors);
                // HasErrors only ever sets IsSelectable to true. It never clears it when errors go
                // away.
                if (HasErrors)
                    IsSelectable = true;
            }
        }

        public bool IsUnselected
        {
            get => _isUnselected;
            set
            {
                if (_isUnselected == value) return;
                _isUnselected = value;
                RaisePropertyChanged(() => IsUnselected);
            }
        }

        public bool IsSelectable
        {
            get => _isSelectable;
            set
            {
                if (_isSelectable == value) return;
                _isSelectable = value;
                RaisePropertyChanged(() => IsSelectable);
            }
        }

        public bool IsIgnored
        {
            get => _isIgnored;
            set
            {
                if (_isIgnored == value) return;
                _isIgnored = value;
                RaisePropertyChanged(() => IsIgnored);
            }
        }

        public bool HasWarnings
        {
            get => _hasWarnings;
            set
            {
                if (_hasWarnings == value) return;
                _hasWarnings = value;
                RaisePropertyChanged(() => HasWarnings);
                if (HasWarnings)
                    IsSelectable = true;
            }
        }

        /// <summary>
        /// False when the well has no parent group, because a null comparison is not equal to true.
        /// </summary>
        public bool IsBackground => _wellModel.ParentGroup?.IsBackground == true;

        public bool WasBackground
        {
            get { return _wasBackground; }
            set { _wasBackground = value; }
        }

        /// <summary>
        /// Row letter counts from 'A', and the column is one-based and padded to two digits: row 1,
        /// column 8 gives "B09", and column 11 gives "B12".
        /// </summary>
        public string WellText => $"{Convert.ToChar(65 + RowIndex)}{(ColumnIndex + 1 < 10 ? "0" : string.Empty)}{(ColumnIndex + 1)}";

        public bool IsFlagged
        {
            get => _isFlagged;
            set
            {
                if (_isFlagged == value) return;
                _isFlagged = value;
                RaisePropertyChanged(() => IsFlagged);
            }
        }

        /// <summary>
        /// -1 marks a well with no group.
        /// </summary>
        public int GroupID => _wellModel.ParentGroup?.Ordinal ?? -1;

        public string GroupName => _wellModel.ParentGroup?.GroupName ?? "";

        public void UnassignWell(IXfeAssay Assay)
        {
            // The group is saved only if one exists, so unassigning an already unassigned well
            // keeps the group remembered earlier.
            if (_wellModel.ParentGroup != null) _previousGroup = _wellModel.ParentGroup;
            // Captured before clearing the group, because IsBackground reads false once
            // ParentGroup is null.
            bool backgroundToggled = _wellModel.IsBackground;
            // The plate well at index row*ColumnCount+column is cleared too: row 2, column 3 on 12
            // columns gives index 27. Assay must be an XfeAssay with a Plate, or the as-cast
            // yields null and the access throws.
            _wellModel.ParentGroup = null;
            (Assay as XfeAssay).Plate.Wells[_wellModel.RowIndex * (Assay as XfeAssay).Plate.ColumnCount + _wellModel.ColumnIndex].ParentGroup = null;
            // IsBackground can only have changed if the well was a background well.
            if (backgroundToggled)
                RaisePropertyChanged(() => IsBackground);
        }

        public void ReassignWell(IXfeAssay Assay)
        {
            // Does nothing unless UnassignWell saved a group. _previousGroup is kept after this
            // call, so a later call restores the same group again.
            if (_previousGroup != null)
            {
                bool backgroundToggled = _previousGroup.IsBackground;
                _wellModel.ParentGroup = _previousGroup;
                (Assay as XfeAssay).Plate.Wells[_wellModel.RowIndex * (Assay as XfeAssay).Plate.ColumnCount + _wellModel.ColumnIndex].ParentGroup = _previousGroup;
                RaisePropertyChanged(() => IsBackground);
                if (backgroundToggled)
                    RaisePropertyChanged(() => IsBackground);
            }
        }

        public int NumTestsWithErrors
        {
            get => _numTestsWithErrors;
            set
            {
                if (_numTestsWithErrors == value) return;
                _numTestsWithErrors = value;
                RaisePropertyChanged(() => NumTestsWithErrors);
                // The count drives the flag: 3 gives true and 0 gives false. The HasErrors setter
                // then may mark the well selectable.
                HasErrors = (_numTestsWithErrors > 0);
            }
        }

        public int NumTestsWithWarnings
        {
            get => _numTestsWithWarnings;
            set
            {
                if (_numTestsWithWarnings == value) return;
                _numTestsWithWarnings = value;
                RaisePropertyChanged(() => NumTestsWithWarnings);
                // Same rule as errors: any count above zero sets HasWarnings, which may make the
                // well selectable.
                HasWarnings = (_numTestsWithWarnings > 0);
            }
        }

        public bool OnlyCalibrationError
        {
            get => _onlyCalibrationError;
            set
            {
                if (_onlyCalibrationError == value) return;
                _onlyCalibrationError = value;
                RaisePropertyChanged(() => OnlyCalibrationError);
            }
        }

        /// <summary>
        /// Background wells get a fresh zero-filled three-byte array, and ungrouped wells get grey
        /// 220,220,220. Otherwise the group's own GroupColor array is returned.
        /// </summary>
        public byte[] WellGroupColor => IsBackground ? new byte[3] : _wellModel.ParentGroup is null ? new byte[] { 220,220,220 } : _wellModel.ParentGroup.GroupColor;

        public bool IsTemperatureError
        {
            get => _isTemperatureError;
            set
            {
                if (_isTemperatureError == value) return;
                _isTemperatureError = value;
                RaisePropertyChanged(() => IsTemperatureError);
            }
        }

        public bool HasBackgroundFailures
        {
            get => _hasBackgroundFailure;
            set
            {
                if (_hasBackgroundFailure == value) return;
                _hasBackgroundFailure = value;
                RaisePropertyChanged(() => HasBackgroundFailures);
            }
        }

        #endregion
        
        /*
         * Commands
         */
        #region Commands

        public RelayCommand OnMouseOverCommand { get; private set; }

        /// <summary>
        /// Mouse commands are always enabled by default. Subclasses can override the virtual Can
        /// and Execute handlers.
        /// </summary>
        public virtual bool CanOnMouseOver(object arg)
        {
            return true;
        }

        /// <summary>
        /// Does nothing here.
        /// </summary>
        public virtual void ExecuteOnMouseOver(object arg)
        {
        }
        public RelayCommand OnMouseEnterCommand { get; private set; }

        public virtual bool CanOnMouseEnter(object arg)
        {
            return true;
        }

        public virtual void ExecuteOnMouseEnter(object arg)
        {
            try
            {
                // Hover is set true on enter and cleared by ExecuteOnMouseLeave.
                IsHover = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand OnMouseLeaveCommand { get; private set; }

        public virtual bool CanOnMouseLeave(object arg)
        {
            return true;
        }

        public virtual void ExecuteOnMouseLeave(object arg)
        {
            try { IsHover = false; }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand OnMouseDoubleClickCommand { get; private set; }

        public virtual bool CanOnMouseDoubleClick(object arg)
        {
            return true;
        }

        public virtual void ExecuteOnMouseDoubleClick(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteOnMouseDoubleClick;");
                // Double-click toggles IsVisible, which the constructor starts as true.
                IsVisible = !IsVisible;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand SelectWellCommand { get; private set; }

        public virtual bool CanSelectWell(object arg)
        {
            var retVal = false;
            try
            {
                // Returns false when no SecurityService is present or when it denies
                // XFE_QC_SELECTWELL. An exception is handled and also returns false.
                if (SecurityService != null && SecurityService.CanDo(Permission.XFE_QC_SELECTWELL)) retVal = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return retVal;
        }

        public virtual void ExecuteSelectWell(object arg)
        {
            try
            {
                // Selection toggles on each execution, and CanSelectWell gates it.
                IsSelected = !IsSelected;
            }
            catch (Exception ex)
            {
                // Errors here go through ShowException, while the other handlers use
                // HandleException.
                ExceptionHelper.ShowException(ex);
            }
        }
        #endregion

        /// <summary>
        /// well must be non-null because its indexes are read right away. Channel uses the
        /// NumColumns passed in, not a plate column count.
        /// </summary>
        public DataQCWellViewModel(Well well, int NumRows, int NumColumns)
        {
            _wellModel = well;
            InitializeCommands();
            OnMouseOverCommand = new RelayCommand(ExecuteOnMouseOver, CanOnMouseOver);
            OnMouseEnterCommand = new RelayCommand(ExecuteOnMouseEnter, CanOnMouseEnter);
            OnMouseLeaveCommand = new RelayCommand(ExecuteOnMouseLeave, CanOnMouseLeave);
            OnMouseDoubleClickCommand = new RelayCommand(ExecuteOnMouseDoubleClick, CanOnMouseDoubleClick);
            SelectWellCommand = new RelayCommand(ExecuteSelectWell, CanSelectWell);

            RowIndex = _wellModel.RowIndex;
            ColumnIndex = _wellModel.ColumnIndex;
            // Same row-major formula as the plate index in UnassignWell, here based on NumColumns.
            Channel = (RowIndex * NumColumns) + ColumnIndex;
            IsVisible = true;
            // IsDisplay, IsCurrentWell and IsIgnored already default to false, so these
            // assignments raise nothing. IsVisible = true and CellWidth = 30 do notify.
            IsDisplay = false;
            IsCurrentWell = false;
            IsIgnored = false;
            // RowIndex and ColumnIndex are auto-properties without notification, so they are
            // announced by hand.
            RaisePropertyChanged(() => RowIndex);
            RaisePropertyChanged(() => ColumnIndex);
            // Zero matches the field default, so the setter returns early and HasErrors is not
            // touched here.
            NumTestsWithErrors = 0;
            NumTestsWithWarnings = 0;
            OnlyCalibrationError = false;
            IsTemperatureError = false;
            // Starting cell width is 30.
            CellWidth = 30;
            _previousGroup = null;
        }


        private void InitializeCommands()
        {
        }

        public override void Dispose()
        {
        }
    }
}
