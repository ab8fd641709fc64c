/*
 * Presents one well group of an assay as a bindable view model, reading and writing name, color,
 * ordinal and control flags straight through to a wrapped WellGroup domain object. Input that is
 * not a WellGroup is replaced by a fresh group named Unassigned, whose name and color setters then
 * do nothing. Changes to name, color and control flags raise PropertyChanged and, while
 * FireGroupEvents is true, publish events on the EventAggregator keyed by the assay Guid. An
 * edit-lock toggle, gated by a security permission, governs editing, and each instance builds its
 * own palette of lightened color shades. Dispose releases the well and condition view models
 * before the base class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.ViewModel;
using Xceed.Wpf.Toolkit;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Controls;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups;

namespace Xfe.View.Base.ViewModel
{
    public abstract class WellGroupBaseViewModel : AssayBaseViewModel, IDisposable
    {
        /// <summary>
        /// The domain group that every property reads and writes; the constructor always sets it,
        /// using a new Unassigned group when needed.
        /// </summary>
        private readonly WellGroup _wellGroup;
        private DateTime _lastTouch;
        /// <summary>
        /// True when the constructor was given something other than a WellGroup; GroupName and
        /// GroupColor setters return early while it is set.
        /// </summary>
        private readonly bool _isUnassigned;
        public ObservableCollection<IWellViewModel> Wells { get; private set; }
        public List<WellGroupConditionSelectionViewModel> Conditions { get; private set; }
        private ObservableCollection<ColorItem> _availableGroupColors = new ObservableCollection<ColorItem>();
        private bool _isCollapsed;
        private bool _fireGroupEvents;
        private ObservableCollection<ColorItem> _recentGroupColors = new ObservableCollection<ColorItem>();
        /// <summary>
        /// Sent as the second item of every GroupsInfoChangeEvent tuple; it is never assigned here.
        /// </summary>
        protected string hostViewModel;

        protected WellGroupBaseViewModel(IXfeAssay xfeAssay, IWellGroup wellGroup, bool DefaultCollapseState)
            : base(xfeAssay)
        {
            // Any IWellGroup that is not a concrete WellGroup, including null, counts as
            // unassigned.
            _isUnassigned = ( wellGroup is WellGroup == false );
			var existingGroup = wellGroup as WellGroup;
			if (!(wellGroup is WellGroup))
			{
				existingGroup = new WellGroup();
				existingGroup.GroupName = "Unassigned";
			}
            _wellGroup = existingGroup;
            // ColumnPosition starts at the group's ordinal, but later Ordinal changes do not
            // update it.
            _columnPosition = _wellGroup.Ordinal;

            // Setup Conditions
            Conditions = new List<WellGroupConditionSelectionViewModel>();
            // Background groups get no condition selectors, so Conditions stays empty for them.
            if (!_wellGroup.IsBackground)
            {
                Conditions.Add(new InjectionConditionSelectionViewModel(Assay, Assay.AssayStrategies.InjectionStrategy, _wellGroup));
                Conditions.Add(new PretreatmentConditionSelectionViewModel(Assay, Assay.AssayStrategies.PretreatmentStrategy, _wellGroup));
                Conditions.Add(new RunningMediaConditionSelectionViewModel(Assay, Assay.AssayStrategies.RunningMediaStrategy, _wellGroup));
                Conditions.Add(new BioMaterialConditionSelectionViewModel(Assay, Assay.AssayStrategies.BioMaterialStrategy, _wellGroup));
            }

            // Setup Wells
            Wells = new ObservableCollection<IWellViewModel>();
            
            // Setup Commands
            ToggleEditLockCommand = new RelayCommand(ExecuteToggleEditLock, CanToggleEditLock);

            // Setup some initial state
            _isEditLocked = true;
            // The edit lock starts engaged, so editing needs a call to ExecuteToggleEditLock
            // first.
            _isCollapsed = DefaultCollapseState;
            _fireGroupEvents = true;

            // Builds the palette here, so every instance holds its own 150 entries.
            SetAvailableGroupColors();

            // The recent-colors list always starts with one Blue entry.
            RecentGroupColors.Add(new ColorItem(Colors.Blue, "Blue"));
        }

        /// <summary>
        /// Drops alpha and writes two uppercase hex digits per channel; for example R=255, G=0,
        /// B=128 gives "#FF0080".
        /// </summary>
        public static string ColorToHex(System.Windows.Media.Color c)
        {
            return String.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        /// <summary>
        /// Fills AvailableGroupColors with 10 shades of each of the 15 base colors, 150 entries in
        /// all, grouped by base color and ordered lightest-last within each group.
        /// </summary>
        private void SetAvailableGroupColors()
        {

            string[] baseColors = new string[]
            {
                "#D32F2F",
                "#F44336",
                "#E91E63",
                "#673AB7",
                "#3F51B5",
                "#00BCD4",
                "#009688",
                "#4CAF50",
                "#8BC34A",
                "#FFEB3B",
                "#FF9800",
                "#FF5722",
                "#FF1493", //deeppink
                "#00FF00", //Lime
                "#FF4500", // Orangered
            };
            
            // One step factor per base color, matched by index, so this array must stay the same
            // length as baseColors.
            double[] multiplier = new double[15] { .1, .05, .1, .1, 0.1, 0.1, 0.1, 0.1, 0.1, 0.05, 0.1, 0.05, 0.1, 0.1, 0.1 };
            for(int i = 0; i < baseColors.Length; i++)
            {

                string baseColor = baseColors[i];
                double mult = multiplier[i];
                for (int j = 0; j < 10; j++)
                {

                    string colorHex = baseColor;
                    

                    object result = System.Windows.Media.ColorConverter.ConvertFromString(baseColor);

                    if (result != null) {
                        System.Windows.Media.Color color = (System.Windows.Media.Color)result;
                    //calculate the new color
                        ColorConversionHelper.RGB2HSL(new ColorConversionHelper.ColorRGB(color), out double h, out double s, out double l);
                        //convert back into a usable color
                        l = l * (1.0 + mult * (j + 1));
                        // Lightness above 1 is out of HSL range; with lightness 0.6 and mult 0.1,
                        // step j=6 gives 1.02 and is clamped, so later steps all come out white.
                        if (l > 1)
                        {
                            l = 1.0;
                        }
                        ColorConversionHelper.ColorRGB newRGB = ColorConversionHelper.HSL2RGB(h, s, l);
                        Color newColor = Color.FromArgb(255, newRGB.R, newRGB.G, newRGB.B);

                        // The hex string without alpha becomes the item's display name.
                        colorHex = ColorToHex(newColor);
                        AvailableGroupColors.Add(new ColorItem(newColor, colorHex));
                    }
                }
            }

        }

        public IWellGroup WellGroup
        {
            get { return _wellGroup; }
        }
        public Guid Id
        {
            get { return WellGroup != null ? WellGroup.Id : new Guid(); }
        }
        public int Ordinal {
            get {return _wellGroup.Ordinal; }
            set
            {
                // Unchanged values return before the model is written, so no notification is
                // raised for them.
                if (_wellGroup.Ordinal == value)
                {
                    return;
                }
                _wellGroup.Ordinal = value;
                RaisePropertyChanged(() => Ordinal);
            }
        }

		/// <summary>
		/// When false, setters of GroupName, GroupColor and the control flags still update the
		/// model and raise PropertyChanged but publish nothing on the EventAggregator.
		/// </summary>
		public bool FireGroupEvents
		{
			get { return _fireGroupEvents; }
			set
			{
				if (value == _fireGroupEvents) return;
				_fireGroupEvents = value;
			}
		}

		public string GroupName
		{
			get { return _wellGroup.GroupName; }
			set
			{
				// The equality test uses the untrimmed value, while the stored name is the trimmed
				// one.
				if (_wellGroup.GroupName == value)
					return;

				if (_isUnassigned == true)
					return;

				if (this.Assay.AssayType == AssayType.TITRATION) {
					// Looked up by the current name before it changes; a match shows a warning and
					// keeps the old name.
					if (AssayHelper.IsGroupUsedByTitration(this.Assay, this._wellGroup.GroupName)) {
						this.DialogService.ShowWarning("Group Name", "This group is used by the Titration and its name cannot be edited", "Ok");
						return;
					}
				}

				// Captured before the write so GroupNameChangeEvent can carry both the old and the
				// new name.
				string oldName = _wellGroup.GroupName;

				_wellGroup.GroupName = value.Trim();
				RaisePropertyChanged(() => GroupName);

				if (FireGroupEvents)
				{
					// Fire Group events here so they can be include control functionality that replies on them
					// IE: The ControlsRule
					EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, hostViewModel));
					EventAggregator.GetEvent<GroupNameChangeEvent>().Publish(new GroupNameChangeEventArgs() { AssayID = Assay.Guid, OldName = oldName, NewName = _wellGroup.GroupName });
				}
			}
		}


        private string _groupName_BeingEdited;
        public string GroupName_BeingEdited
        {
            get
            {
                return _groupName_BeingEdited;
            }
            set
            {
                _groupName_BeingEdited = value;
                RaisePropertyChanged(() => GroupName_BeingEdited);
            }
        }

		private Brush _groupColorBrush;

		public byte[] GroupColor
		{
			get {return _wellGroup.GroupColor; }
			set
			{
				if (_isUnassigned == true)
					return;


				// Compares only the first three bytes, so value needs at least three elements.
				if (_wellGroup.GroupColor[0] == value[0] && _wellGroup.GroupColor[1] == value[1] && _wellGroup.GroupColor[2] == value[2])
					return;

				if (this.Assay.AssayType == AssayType.TITRATION) {
					// Unlike GroupName, a titration-used group rejects the color silently, with no
					// warning.
					if (AssayHelper.IsGroupUsedByTitration(this.Assay, this._wellGroup.GroupName))
						return;
				}

				// Copies into the existing array, so the model keeps the same array instance.
				_wellGroup.GroupColor[0] = value[0];
				_wellGroup.GroupColor[1] = value[1];
				_wellGroup.GroupColor[2] = value[2];

				RaisePropertyChanged(() => GroupColor);
				// Clearing the cached brush makes the next GroupColorBrush read rebuild it from
				// the new bytes.
				_groupColorBrush = null;
				RaisePropertyChanged(() => GroupColorBrush);

				if (FireGroupEvents)
				{
					// Fire Group events here so they can be include control functionality that replies on them
					// IE: The ControlsRule
					EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, hostViewModel));
					EventAggregator.GetEvent<GroupColorChangeEvent>().Publish(new ColorChangeEventArgs() { AssayID = Assay.Guid, GroupName = _wellGroup.GroupName, GroupColor = _wellGroup.GroupColor });
					// A name event with an empty OldName is also sent on a color change.
					EventAggregator.GetEvent<GroupNameChangeEvent>().Publish(new GroupNameChangeEventArgs() { AssayID = Assay.Guid, OldName = "", NewName = _wellGroup.GroupName });
				}
			}
		}

		public string GroupColorPickerTooltipText
		{
			get
			{
				// Returns the titration message whenever GroupColorCanChange is false, and null
				// otherwise.
				if (GroupColorCanChange == false)
					return "This group is used by the Titration and its color cannot be modified";
				return null;
			}
		}

		/// <summary>
		/// False for background groups and for titration groups whose current name is used by the
		/// titration; the titration lookup runs on every read.
		/// </summary>
		public bool GroupColorCanChange
		{
			get
			{
				if (IsBackground == true)
					return false;

				if (this.Assay.AssayType == AssayType.TITRATION) {
					if (AssayHelper.IsGroupUsedByTitration(this.Assay, this._wellGroup.GroupName))
						return false;
				}

				return true;
			}
		}

		public Brush GroupColorBrush
		{
			get
			{
				// Cached on first read; the GroupColor setter clears the cache so the brush is
				// rebuilt on the next read.
				_groupColorBrush = _groupColorBrush ?? ColorHelper.GetBrushFromRGB(GroupColor);
				return _groupColorBrush;
			}
		}

		public ObservableCollection<ColorItem> AvailableGroupColors 
        {
            get { return _availableGroupColors; }
        }
        public ObservableCollection<ColorItem> RecentGroupColors
        {
            get { return _recentGroupColors; }
        }

        private double _columnPosition;
        public double ColumnPosition
        {
            get { return _columnPosition; }
            set
            {
                // With double.Epsilon as the tolerance, only exactly equal values are skipped.
                if (Math.Abs(_columnPosition - value) < double.Epsilon)
                    return;

                _columnPosition = value;
                RaisePropertyChanged(() => ColumnPosition);
            }
        }

        public bool IsBackground
        {
            get { return _wellGroup.IsBackground; }
        }

        /// <summary>
        /// Collapsed and expanded are one flag seen two ways, so each setter raises both
        /// notifications.
        /// </summary>
        public bool IsCollapsed
        {
            get { return _isCollapsed; }
            set
            {
                if (_isCollapsed == value)
                {
                    return;
                }
                _isCollapsed = value;
                RaisePropertyChanged(() => IsCollapsed);
                RaisePropertyChanged(() => IsExpanded);
            }
        }

        public bool IsExpanded
        {
            get { return _isCollapsed == false; }
            set
            {
                // Returns when the value already matches the expanded state: for example, with
                // _isCollapsed false, setting true leaves it as is.
                if (_isCollapsed != value)
                {
                    return;
                }
                _isCollapsed = value == false;
                RaisePropertyChanged(() => IsCollapsed);
                RaisePropertyChanged(() => IsExpanded);
            }
        }
        public bool IsLocked { get { return _wellGroup.IsLocked; } }

        /// <summary>
        /// The control-flag setters have no equality check, so every assignment notifies and, while
        /// FireGroupEvents is true, publishes GroupsInfoChangeEvent.
        /// </summary>
        public bool IsNegativeControl
        {
            get { return _wellGroup.IsNegativeControl; }
            set
            {
                _wellGroup.IsNegativeControl = value;
                RaisePropertyChanged(() => IsNegativeControl);

                if (FireGroupEvents)
					EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, hostViewModel));
			}
        }

        public bool IsPositiveControl
        {
            get { return _wellGroup.IsPositiveControl; }
            set
            {
                _wellGroup.IsPositiveControl = value;
                RaisePropertyChanged(() => IsPositiveControl);

				if (FireGroupEvents)
					EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, hostViewModel));
			}
        }

        public bool IsVehicleControl
        {
            get { return _wellGroup.IsVehicleControl; }
            set
            {
                _wellGroup.IsVehicleControl = value;
                RaisePropertyChanged(() => IsVehicleControl);

				if (FireGroupEvents)
					EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, hostViewModel));
			}
        }

        public bool IsRotenoneControl
        {
            get { return _wellGroup.IsRotenoneControl; }
            set
            {
                _wellGroup.IsRotenoneControl = value;
                RaisePropertyChanged(() => IsRotenoneControl);

				if (FireGroupEvents)
					EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, hostViewModel));
			}
        }

        private int _key;
        public int Key
        {
            get { return _key; }
            set
            {
                if (_key == value)
                    return;

                _key = value;
                RaisePropertyChanged(() => Key);
            }
        }

        #region Edit Lock

        private bool _isEditLocked;
        public bool IsEditLocked
        {
            get
            {
                return _isEditLocked;
            }
            set
            {
                if (_isEditLocked == value)
                {
                    return;
                }
                _isEditLocked = value;
                RaisePropertyChanged(() => IsEditLocked);
            }
        }

        public RelayCommand ToggleEditLockCommand { get; private set; }

        /// <summary>
        /// True only when SecurityService exists and grants the toggle permission; an exception
        /// from the check is handled and yields false.
        /// </summary>
        public virtual bool CanToggleEditLock(object arg)
        {
            bool result = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CellTypeTab_ToggleEditLock))
                    result = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        public virtual void ExecuteToggleEditLock(Object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteToggleEditLock;");
                // Locked domain groups and background groups are forced to locked instead of
                // toggled.
                if (IsLocked || _wellGroup.IsBackground)
                {
                    IsEditLocked = true;

                }
                else
                {
                    IsEditLocked = !IsEditLocked;
                }
                // On unlocking, the current name is copied into GroupName_BeingEdited as the
                // starting draft.
                if(IsEditLocked == false)
                {
                    GroupName_BeingEdited = GroupName;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        /// <summary>
        /// Copies name, color, ordinal and tag from another group without the setters' guards: no
        /// unassigned or titration checks, no trimming and no events; a null group is ignored.
        /// </summary>
        public void UpdateGroupProperties(IWellGroup group)
        {
            if (group == null)
                return;

            _wellGroup.GroupName = group.GroupName;
            RaisePropertyChanged(() => GroupName);

            _wellGroup.GroupColor = group.GroupColor;
            RaisePropertyChanged(() => GroupColor);

            _wellGroup.Ordinal = group.Ordinal;
            RaisePropertyChanged(() => Ordinal);

            _wellGroup.Tag = group.Tag;
            RaisePropertyChanged(() => Tag);
        }

        #region IDispose

        /// <summary>
        /// Releases wells, then conditions, then the base class; each well view model must
        /// implement IDisposable, or the cast throws and the handler skips the rest, including
        /// base.Dispose.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                if (Wells != null)
                {
                    foreach (var wellViewModel in Wells)
                        ((IDisposable)wellViewModel).Dispose();
                    Wells.Clear();
                }

                if (Conditions != null)
                {
                    foreach(var condition in Conditions)
                        condition.Dispose();
                    Conditions.Clear();
                }

                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion
    }
}
