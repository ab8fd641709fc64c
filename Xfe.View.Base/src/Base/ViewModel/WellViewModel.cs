/*
 * Wraps one plate well as a bindable view model whose display state comes from the well's parent
 * group, its current measurement point and its per-analyte calibration results. The constructor
 * builds one port view model per cartridge port, ordered by port location, and hooks calibration
 * items so quality changes re-raise Quality. Group edits arrive through the Prism event
 * aggregator: OnGroupInfoChanged filters by assay, then GroupInfoChanged copies the matching assay
 * group's name, color and control flags onto this well's group on the UI thread. Derived texts
 * such as StatusText, ToolTipValueText and WellText are recomputed on read, so setters raise
 * change notifications for every property that depends on them. Dispose must be called to release
 * the event subscription and handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using System.Windows;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Titration;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using System.Windows.Media;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Base.ViewModel
{
  /// <summary>
  /// View model for a single well, bound to the Well model it wraps; most group-related properties
  /// read straight through to that model's ParentGroup rather than caching it.
  /// </summary>
  public class WellViewModel : AssayBaseViewModel, IWellViewModel
  {
    /// <summary>
    /// The wrapped domain well; Group reads and writes its ParentGroup directly.
    /// </summary>
    private readonly Well _wellModel;
    /// <summary>
    /// Fixed at construction and only read by StatusText to choose between single-analyte and
    /// combined O2/pH messages.
    /// </summary>
    private readonly WellDisplayMode _wellDisplayMode;
    /// <summary>
    /// Starts at -1 in the constructor and is only stored and reported here.
    /// </summary>
    private int _previousGroupOrdinal;
    private bool _isExcluded;
    private bool _isGray;
    private bool _isSelected;
    private bool _isVisible;
    private bool _isHover;
    private bool _isGroupActive;
    private bool _canBeNormalized;
    private int _measurementPeriod;
    private double _x;
    private double _y;
    private double _xError;
    private double _yError;
    private CalculationType _analyte;
    /// <summary>
    /// Calibration results per analyte; Quality, GetQuality, QualityText, ToolTipValueText and
    /// StatusText all scan it by analyte name.
    /// </summary>
    private ObservableCollection<AnalyteCalibrationData> _calibrationData;
    private bool _validData;
   
    private ImageIconType _wellIconType;
    private ImagePlateState _plateDisplayState;
    private double _heatMapFactor;
    private Flag _wellFlag;
    private double _imageZoom;
    private double _imagePosX;
    private double _imagePosY;
    private double _cellCount;

    public WellViewModel(IXfeAssay xfeAssay, Well well, WellDisplayMode wellDisplayMode)
      : base(xfeAssay)
    {
      _wellModel = well;
      _wellDisplayMode = wellDisplayMode;

      // Collections are created before anything else so InitializeCommands and the port loop below
      // have non-null targets.
      Ports = new ObservableCollection<WellPortViewModel>();
      CalibrationData = new ObservableCollection<AnalyteCalibrationData>();
      // Hooked before any items exist so every AnalyteCalibrationData added later gets its
      // PropertyChanged handler attached.
      CalibrationData.CollectionChanged += CalibrationData_CollectionChanged;

      InitializeCommands();

      // Ordering by PortLocation fixes which cartridge port lands at each index, and PortA to
      // PortD read indices 0 to 3 in that order.
      foreach (PortInfo port in Assay.Cartridge.Ports.OrderBy(p => p.PortLocation))
        Ports.Add(new WellPortViewModel(xfeAssay, well, port));

      OnMouseOverCommand = new RelayCommand(ExecuteOnMouseOver, CanOnMouseOver);
      OnMouseEnterCommand = new RelayCommand(ExecuteOnMouseEnter, CanOnMouseEnter);
      OnMouseLeaveCommand = new RelayCommand(ExecuteOnMouseLeave, CanOnMouseLeave);
      OnMouseDoubleClickCommand = new RelayCommand(ExecuteOnMouseDoubleClick, CanOnMouseDoubleClick);
      SelectWellCommand = new RelayCommand(ExecuteSelectWell, CanSelectWell);

      _previousGroupOrdinal = -1;

      RowIndex = _wellModel.RowIndex;
      ColumnIndex = _wellModel.ColumnIndex;

      // Flattens the row and column into a single row-major index; for example with 12 columns,
      // row 2 and column 3 give 2 * 12 + 3 = 27.
      Channel = RowIndex * Assay.Plate.ColumnCount + ColumnIndex;

      IsVisible = true;

      // A well with no parent group, or with a group whose Ordinal is -1, starts out excluded;
      // assigning IsExcluded also sets IsGray to the same value.
      if (well.ParentGroup == null || well.ParentGroup.Ordinal == -1)
      {
        IsExcluded = true;
      }
      else
      {
        IsExcluded = false;
      }

      CanBeNormalized = true;
      RaisePropertyChanged(() => RowIndex);
      RaisePropertyChanged(() => ColumnIndex);

      // With a strong reference Prism keeps this view model alive while subscribed, so the
      // matching Unsubscribe in Dispose is what releases it.
      bool keepSubscriberReferenceAlive = true;

      EventAggregator.GetEvent<GroupsInfoChangeEvent>().Subscribe(OnGroupInfoChanged, keepSubscriberReferenceAlive);
    }

    /// <summary>
    /// Attaches the quality relay to each newly added calibration item; removed items are not
    /// detached here, only in Dispose.
    /// </summary>
    void CalibrationData_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      if (e.NewItems != null)
      {
        foreach (AnalyteCalibrationData calibrationData in e.NewItems.OfType<AnalyteCalibrationData>())
        {
          calibrationData.PropertyChanged += analyteCalibrationData_PropertyChanged;
        }
      }

    }

    /// <summary>
    /// Any property change on any calibration item is treated as a possible quality change for this
    /// well.
    /// </summary>
    void analyteCalibrationData_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      RaisePropertyChanged(() => Quality);
    }

    /// <summary>
    /// Releases ports, calibration handlers and the event subscription before the base class; if
    /// any step throws, the remaining steps, including base.Dispose, are skipped and the exception
    /// goes to ExceptionHelper.
    /// </summary>
    public override void Dispose()
    {
      try
      {
        foreach (WellPortViewModel port in Ports)
          port.Dispose();

        Ports.Clear();

        // Handlers are removed from each item before the collection is cleared, since Clear does
        // not report the removed items to CollectionChanged.
        foreach (AnalyteCalibrationData calibrationData in CalibrationData)
        {
          calibrationData.PropertyChanged -= analyteCalibrationData_PropertyChanged;
        }
        CalibrationData.CollectionChanged -= CalibrationData_CollectionChanged;
        CalibrationData.Clear();

        EventAggregator.GetEvent<GroupsInfoChangeEvent>().Unsubscribe(OnGroupInfoChanged);

        Ports.Clear();

        base.Dispose();
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }
    }

    #region EventHandlers

    /// <summary>
    /// The tuple's first item is compared with this assay's Guid, so group edits published for
    /// other assays are ignored; a well with no group has nothing to refresh.
    /// </summary>
    private void OnGroupInfoChanged(Tuple<string, string> e)
    {
      try
      {
        if (e.Item1 != Assay.Guid)
          return;

        if (Group == null)
          return;

        GroupInfoChanged();
      }
      catch (Exception ex)
      {
        // Failures while reacting to a group change are swallowed and never reach the publisher.
        ExceptionHelper.Ignore(ex);
      }
    }

    /// <summary>
    /// Can be called from any thread: when NeedInvoke is true the call re-enters itself
    /// synchronously through the application dispatcher and returns, so the copying below only runs
    /// on the UI thread.
    /// </summary>
    public void GroupInfoChanged()
    {
      if (NeedInvoke) 
      {
        Application.Current.Dispatcher.Invoke((Action)(GroupInfoChanged));
        return;
      }
      // Find the group with the same ordinal and update the group info for all the control wells if applicable
      WellGroup wellGroup = Assay.Groups.FirstOrDefault(i => i.Ordinal == Group.Ordinal);
      // If no assay group shares this well's group ordinal, nothing is copied and no notifications
      // are raised.
      if(wellGroup != null)
      {
        // The color array is replaced only when its bytes differ, so an equal-content array leaves
        // the existing instance in place.
        if (!wellGroup.GroupColor.SequenceEqual(Group.GroupColor))
          Group.GroupColor = wellGroup.GroupColor;
        Group.GroupName = wellGroup.GroupName;
        Group.IsNegativeControl = wellGroup.IsNegativeControl;
        Group.IsPositiveControl = wellGroup.IsPositiveControl;
        Group.IsVehicleControl = wellGroup.IsVehicleControl;
        Group.IsRotenoneControl = wellGroup.IsRotenoneControl;
        // WellText does not depend on group data, but it is raised along with the group-derived
        // properties.
        RaisePropertyChanged(() => WellGroupColor);
        RaisePropertyChanged(() => WellText);
        RaisePropertyChanged(() => GroupColor);
        RaisePropertyChanged(() => GroupName);
        RaisePropertyChanged(() => IsGroupActive);
        RaisePropertyChanged(() => IsPositiveControl);
        RaisePropertyChanged(() => IsNegativeControl);
        RaisePropertyChanged(() => IsVehicleControl);
        RaisePropertyChanged(() => IsRotenoneControl);

        // Update the control group info for titration compounds too if applicable
        if (Assay.AssayType == AssayType.Pharmacology)
        {
          // Titration compounds are synchronised only for pharmacology assays and only when the
          // refreshed group is one of the four control kinds.
          if (wellGroup.IsNegativeControl || wellGroup.IsPositiveControl || wellGroup.IsVehicleControl || wellGroup.IsRotenoneControl)
          {
            foreach (TitrateCompound tc in Assay.TitrateCompounds)
            {
              // A compound matches only when it has a single concentration whose display name
              // equals the group name, and at least one of its role flags differs from the group's
              // flags.
              if ((tc.AllConcentrations.Count == 1) 
                  && (tc.TitrateConcentrations[0].DisplayName == wellGroup.GroupName)
                  && ((wellGroup.IsNegativeControl != tc.IsNegativeControl) || (wellGroup.IsPositiveControl != tc.IsPositiveControl)
                  || (wellGroup.IsVehicleControl != tc.IsVehicleControl) || (wellGroup.IsRotenoneControl != tc.IsRotenoneControl)))
              {
                // All four role flags are overwritten together, so the compound ends up with
                // exactly the group's combination, not just the flag that differed.
                tc.IsNegativeControl = wellGroup.IsNegativeControl;
                tc.IsPositiveControl = wellGroup.IsPositiveControl;
                tc.IsVehicleControl = wellGroup.IsVehicleControl;
                tc.IsRotenoneControl = wellGroup.IsRotenoneControl;
              }
            }
          }
        }
      }
    }
    #endregion EventHandlers

    #region Properties

    public ObservableCollection<WellPortViewModel> Ports { get; set; }

    /// <summary>
    /// Returns null when there are no ports; PortB, PortC and PortD index the list directly without
    /// that check.
    /// </summary>
    public WellPortViewModel PortA => (Ports == null || Ports.Count < 1) ? null : Ports[0];

    public WellPortViewModel PortB => Ports[1];

    public WellPortViewModel PortC => Ports[2];

    public WellPortViewModel PortD => Ports[3];

    public bool IsPortAInUse => PortA != null && PortA.IsPortInUse;

    public bool IsPortBInUse => PortB != null && PortB.IsPortInUse;

    public bool IsPortCInUse => PortC != null && PortC.IsPortInUse;

    public bool IsPortDInUse => PortD != null && PortD.IsPortInUse;

    /// <summary>
    /// Reads as excluded if either the stored flag is set or AutoExclude reports the well has no
    /// group, so clearing the flag does not include a group-less well.
    /// </summary>
    public bool IsExcluded
    {
      get
      {
        bool autoExcluded = AutoExclude(Analyte);

        return _isExcluded || autoExcluded;
      }
      set
      {
        if (_isExcluded == value)
          return;

        _isExcluded = value;
        // Excluding a well also greys it, and including it ungreys it, keeping the two flags in
        // step on every change.
        IsGray = value;

        RaisePropertyChanged(() => IsExcluded);
        // StatusText starts with an exclusion check, so it is raised whenever exclusion changes.
        RaisePropertyChanged(() => StatusText);
      }
    }

    public bool IsGray
    {
      get
      {
        AutoExclude(Analyte);

        return _isGray;
      }
      set
      {
        if (_isGray == value)
          return;

        _isGray = value;

        RaisePropertyChanged(() => IsGray);
      }
    }

    /// <summary>
    /// The analyte argument is not consulted; the result depends only on whether the well has a
    /// group.
    /// </summary>
    public bool AutoExclude(CalculationType analyte)
    {
      if (Group == null)
        return true;

      return false;

    }

    public bool IsSelected
    {
      get
      {
        return _isSelected;
      }
      set
      {
        if (_isSelected == value)
          return;

        _isSelected = value;

        RaisePropertyChanged(() => IsSelected);
      }
    }

    public bool IsVisible
    {
      get
      {
        return _isVisible;
      }
      set
      {
        if (_isVisible == value)
          return;

        _isVisible = value;

        RaisePropertyChanged(() => IsVisible);
      }
    }

    public bool IsHover
    {
      get
      {
        return _isHover;
      }
      set
      {
        if (_isHover == value)
          return;

        _isHover = value;

        RaisePropertyChanged(() => IsHover);
      }
    }

    /// <summary>
    /// Focus requires the group-active flag plus either a group or a background group.
    /// </summary>
    public bool IsFocused => _isGroupActive && (Group != null || IsBackground);

    /// <summary>
    /// Wells without a group stay selectable; grouped wells are selectable unless their group is
    /// locked.
    /// </summary>
    public bool IsSelectable => Group == null || !Group.IsLocked;

    /// <summary>
    /// Builds a label like "B09": the row index is added to 65, the code of 'A', and the one-based
    /// column gets a leading zero below 10; for example row 1 and column 8 give 'B', then 9 padded
    /// to "09".
    /// </summary>
    public string WellText => $"{Convert.ToChar(65 + RowIndex)}{((ColumnIndex + 1) < 10 ? "0" : string.Empty)}{ColumnIndex + 1}";

    public bool IsGroupActive
    {
      get
      {
        return _isGroupActive;
      }
      set
      {
        if (_isGroupActive == value)
          return;

        _isGroupActive = value;

        RaisePropertyChanged(() => IsGroupActive);
        RaisePropertyChanged(() => IsFocused);
      }
    }

    /// <summary>
    /// Background wells and group-less wells get fixed colors; background is tested first, so a
    /// background group's own color is never returned here.
    /// </summary>
    public byte[] WellGroupColor
    {
      get
      {
        if (IsBackground)
          return new byte[] { 000, 000, 000 };
        else if (Group == null)
          return new byte[] { 220, 220, 220 };

        return Group.GroupColor;
      }
    }

    /// <summary>
    /// The setter raises no change notification, so bindings only see the value read at binding
    /// time or on another property's refresh.
    /// </summary>
    public bool CanBeNormalized
    {
      get
      {
        return _canBeNormalized;
      }
      set
      {
        if (_canBeNormalized == value)
          return;

        _canBeNormalized = value;
      }
    }

    public byte[] GroupColor => WellGroupColor;

    /// <summary>
    /// True for background groups as well as explicitly locked ones; a group-less well is never
    /// locked.
    /// </summary>
    public bool IsLocked => Group != null && (Group.IsBackground || Group.IsLocked);

    public int MeasurementPeriod
    {
      get
      {
        return _measurementPeriod;
      }
      set
      {
        if (_measurementPeriod == value)
          return;

        _measurementPeriod = value;

        RaisePropertyChanged(() => MeasurementPeriod);
        RaisePropertyChanged(() => MeasurementText);
      }
    }

    /// <summary>
    /// Shows the zero-based period as one-based, so period 0 displays as "1".
    /// </summary>
    public string MeasurementText => (MeasurementPeriod + 1).ToString();

    public int RowIndex { get; set; }

    public int ColumnIndex { get; set; }

    public int Channel { get; private set; }

    /// <summary>
    /// Each control flag is false when there is no group, through the property pattern's null
    /// check.
    /// </summary>
    public bool IsBackground => Group is { IsBackground: true };

    public bool IsPositiveControl => Group is { IsPositiveControl: true };

    public bool IsNegativeControl => Group is { IsNegativeControl: true };

    public bool IsVehicleControl => Group is { IsVehicleControl: true };

    public bool IsRotenoneControl => Group is { IsRotenoneControl: true };

    public IWellGroup Group
    {
      get
      {
        return _wellModel.ParentGroup;
      }
      set
      {
        // The object casts force a reference comparison, so assigning the same group instance is a
        // no-op.
        if ((object)_wellModel.ParentGroup == (object)value)
          return;

        // The value is stored through an as-cast, so an IWellGroup that is not a WellGroup clears
        // the parent group instead of being kept.
        _wellModel.ParentGroup = value as WellGroup;
        RaisePropertyChanged(() => Group);
        RaisePropertyChanged(() => IsBackground);
        RaisePropertyChanged(() => IsLocked);
        RaisePropertyChanged(() => WellGroupColor);
        RaisePropertyChanged(() => IsPositiveControl);
        RaisePropertyChanged(() => IsNegativeControl);
        RaisePropertyChanged(() => IsVehicleControl);
        RaisePropertyChanged(() => IsRotenoneControl);
        RaisePropertyChanged(() => GroupName);
      }
    }

    public int PreviousGroupOrdinal
    {
      get
      {
        return _previousGroupOrdinal;
      }
      set
      {
        if (_previousGroupOrdinal == value)
          return;

        _previousGroupOrdinal = value;

        RaisePropertyChanged(() => PreviousGroupOrdinal);
      }
    }

    public string GroupName
    {
      get
      {
        if (Group != null)
          return Group.GroupName;

        return "Not assigned to a group";
      }
    }

    public double X
    {
      get
      {
        return _x;
      }

      set
      {
        // An absolute difference below double.Epsilon only happens when the values are exactly
        // equal, so any real change is stored and raised.
        if (Math.Abs(_x - value) < double.Epsilon)
          return;

        _x = value;

        RaisePropertyChanged(() => X);
      }
    }

    public double Y
    {
      get
      {
        return _y;
      }

      set
      {
        if (Math.Abs(_y - value) < double.Epsilon)
          return;

        _y = value;

        RaisePropertyChanged(() => Y);
        // ToolTipValueText is formatted from Y, so it must be refreshed with it.
        RaisePropertyChanged(() => ToolTipValueText);
      }
    }

    public double XError
    {
      get
      {
        return _xError;
      }

      set
      {
        if (Math.Abs(_xError - value) < double.Epsilon)
          return;

        _xError = value;

        RaisePropertyChanged(() => XError);
      }
    }

    public double YError
    {
      get
      {
        return _yError;
      }

      set
      {
        if (Math.Abs(_yError - value) < double.Epsilon)
          return;

        _yError = value;

        RaisePropertyChanged(() => YError);
      }
    }

    public CalculationType Analyte
    {
      get
      {
        return _analyte;
      }
      set
      {
        if (_analyte == value)
          return;

        _analyte = value;

        RaisePropertyChanged(() => Analyte);
        // Quality, IsExcluded and IsGray are all evaluated against the current analyte, so they
        // are re-raised when it changes.
        RaisePropertyChanged(() => Quality);

        RaisePropertyChanged(() => IsExcluded);
        RaisePropertyChanged(() => IsGray);
      }
    }

    public ObservableCollection<AnalyteCalibrationData> CalibrationData
    {
      get
      {
        return _calibrationData;
      }
      set
      {
        if (_calibrationData == value)
          return;

        _calibrationData = value;
        RaisePropertyChanged(() => CalibrationData);
      }
    }

    public bool ValidData
    {
      get
      {
        return _validData;
      }
      set
      {
        if (_validData == value)
          return;

        _validData = value;
        RaisePropertyChanged(() => ValidData);
      }
    }

    /// <summary>
    /// Returns the quality of the first calibration entry whose analyte name matches the current
    /// Analyte case-insensitively, or 0 when none matches.
    /// </summary>
    public int Quality
    {
      get
      {
        int quality = 0;

        foreach (AnalyteCalibrationData data in CalibrationData)
        {
          if (data.Analyte.ToLower() != Analyte.ToString().ToLower())
            continue;

          quality = data.Quality;
          break;
        }

        return quality;
      }
    }

    /// <summary>
    /// Same lookup as Quality but for an explicit analyte, letting StatusText check O2 and pH
    /// independently of the current Analyte.
    /// </summary>
    public int GetQuality(CalculationType analyte)
    {
      const int quality = 0;

      foreach (AnalyteCalibrationData data in CalibrationData)
      {
        if (data.Analyte.ToLower() != analyte.ToString().ToLower())
          continue;

        return data.Quality;
      }

      return quality;
    }

    /// <summary>
    /// Lists every calibration entry, showing 0 as "Pass" and any other value as "Fail", each
    /// followed by a space, for example "O2: Pass pH: Fail ".
    /// </summary>
    public string QualityText
    {
      get
      {
        string qualityText = string.Empty;

        foreach (AnalyteCalibrationData data in CalibrationData)
          qualityText += string.Format("{0}: {1}", data.Analyte, data.Quality == 0 ? "Pass" : "Fail") + " ";

        return qualityText;
      }
    }

    public string ToolTipValueText
    {
      get
      {
        string value;

        // Zero and values with magnitude at least 0.01 use two decimals, while smaller non-zero
        // values switch to scientific form; for example 0.5 gives "0.50" and 0.005 gives "5.0e-3".
        if (Y == 0 || (Y >= 0.01 || Y <= -0.01))
          value = Y.ToString("F2");
        else
          value = Y.ToString("0.0e-0");

        foreach (AnalyteCalibrationData data in CalibrationData)
        {
          if (data.Analyte.ToLower() != Analyte.ToString().ToLower())
            continue;

          // A quality of exactly 2 on the current analyte's calibration replaces the number with
          // "N/A"; other non-zero qualities still show the value.
          if (data.Quality == 2)
            value = "N/A";
          break;
        }

        return value;
      }
    }

    /// <summary>
    /// Checks are ordered: exclusion or no group first, then the background branch or the normal
    /// branch, ending with the included message when no failure applies.
    /// </summary>
    public string StatusText
    {
      get
      {
        if (IsExcluded || Group == null)
          return "Excluded from current calculation";

        if (IsBackground)
        {
          // In O2 mode only the current analyte's quality is checked; in All mode a double failure
          // is tested before the single O2 and pH failures, so a well failing both gets the
          // combined message.
          if (_wellDisplayMode == WellDisplayMode.O2 && Quality != 0)
            return string.Format("This well failed {0} calibration and is not included in the {0} background correction.", Analyte);
          else if (_wellDisplayMode == WellDisplayMode.All && GetQuality(CalculationType.O2) != 0 && GetQuality(CalculationType.Ph) != 0)
            return "This well failed both O2 and pH calibration and is not included in the pH and O2 background correction.";
          else if (_wellDisplayMode == WellDisplayMode.All && GetQuality(CalculationType.O2) != 0)
            return "This well failed O2 calibration and is not included in the O2 background correction.";
          else if (_wellDisplayMode == WellDisplayMode.All && GetQuality(CalculationType.Ph) != 0)
            return "This well failed pH calibration and is not included in the pH background correction.";
        }
        else
        {
          if (_wellDisplayMode == WellDisplayMode.O2 && Quality != 0)
            return string.Format("This well failed {0} calibration and is not included in the {0} current calculation.", Analyte);
          else if (_wellDisplayMode == WellDisplayMode.All && GetQuality(CalculationType.O2) != 0 && GetQuality(CalculationType.Ph) != 0)
            return "This well failed both O2 and pH calibration and is not included in the pH and O2 current calculation.";
          else if (_wellDisplayMode == WellDisplayMode.All && GetQuality(CalculationType.O2) != 0)
            return "This well failed O2 calibration and is not included in the O2 current calculation.";
          else if (_wellDisplayMode == WellDisplayMode.All && GetQuality(CalculationType.Ph) != 0)
            return "This well failed pH calibration and is not included in the pH current calculation.";
          else if (!CanBeNormalized)
            return "This well does not have a normalization value and is not included in the current calculation.";
        }
        return "Included in current calculation";
      }
    }

    /// <summary>
    /// Each assignment raises its own notification, and the change to Y also refreshes the tooltip.
    /// </summary>
    public void SetCurrentMeasurment(DataPoint point)
    {
      X = point.Data1;
      Y = point.Data2;
      XError = point.DataError1;
      YError = point.DataError2;
    }
    #endregion Properties

    #region Commands
    private void InitializeCommands()
    {

    }

    #region OnMouseOver
    public RelayCommand OnMouseOverCommand { get; private set; }

    public virtual bool CanOnMouseOver(object arg)
    {
      return true;
    }

    /// <summary>
    /// Invoking this command flips the well's exclusion, which through the IsExcluded setter also
    /// flips IsGray and refreshes StatusText.
    /// </summary>
    public virtual void ExecuteOnMouseOver(object arg)
    {
      try
      {
        this.IsExcluded = !this.IsExcluded;
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }
    }
    #endregion OnMouseOver

    #region OnMouseEnter
    public RelayCommand OnMouseEnterCommand { get; private set; }

    public virtual bool CanOnMouseEnter(object arg)
    {
      return true;
    }

    public virtual void ExecuteOnMouseEnter(object arg)
    {
      try
      {
        this.IsHover = true;
        // StatusText is raised on hover so the displayed status reflects the current calibration
        // and group state when the pointer arrives.
        RaisePropertyChanged(() => this.StatusText);
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }
    }
    #endregion OnMouseEnter

    #region OnMouseLeave
    public RelayCommand OnMouseLeaveCommand { get; private set; }

    public virtual bool CanOnMouseLeave(object arg)
    {
      return true;
    }

    public virtual void ExecuteOnMouseLeave(object arg)
    {
      try
      {
        this.IsHover = false;
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }
    }
    #endregion OnMouseLeave

    #region OnMouseDoubleClick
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

        // A double click toggles visibility rather than setting it, so two double clicks restore
        // the original state.
        this.IsVisible = !this.IsVisible;
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }


    }
    #endregion OnMouseDoubleClick

    #region SelectWell
    public RelayCommand SelectWellCommand { get; private set; }

    /// <summary>
    /// Selection is allowed only when a security service exists and grants DataAnalysis; any
    /// failure in the check is logged and leaves selection disabled.
    /// </summary>
    public virtual bool CanSelectWell(object arg)
    {
      bool canSelect = false;

      try
      {
        if (SecurityService != null && SecurityService.CanDo(Permission.DataAnalysis))
          canSelect = true;
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }

      return canSelect;
    }

    public virtual void ExecuteSelectWell(object arg)
    {
      try
      {
        IsSelected = !IsSelected;
      }
      catch (Exception ex)
      {
        // Unlike the other command handlers, a failure here goes to ShowException rather than
        // HandleException.
        ExceptionHelper.ShowException(ex);
      }
    }
    #endregion SelectWell
    #endregion Commands

    /// <summary>
    /// Parameterless refresh that re-raises MeasurementPeriod and StatusText together.
    /// </summary>
    public void RaisePropertyChanged()
    {
      RaisePropertyChanged(() => MeasurementPeriod);
      RaisePropertyChanged(() => StatusText);
    }

    #region Cell image analysis extended data
    public double Seahorses => 0;

    public double ImageQuality => 0;

    public double Roundness => 0;

    /// <summary>
    /// Reports the condition name only when the group is a WellGroup whose biomaterial condition
    /// has a cell line; every other case gives "N/A".
    /// </summary>
    public string CellName
    {
      get
      {
        if (Group != null)
        {
          var wg = Group as WellGroup;

          if (wg != null && wg.BioMaterialCondition != null && wg.BioMaterialCondition.CellLine != null)
            return wg.BioMaterialCondition.ConditionName;
        }

        return "N/A";
      }
    }

    public string CellType
    {
      get
      {
        if (Group != null)
        {
          var wg = Group as WellGroup;

          if (wg != null && wg.BioMaterialCondition != null && wg.BioMaterialCondition.CellLine != null)
            return wg.BioMaterialCondition.CellLine.SeedingDensityType;
        }

        return "N/A";
      }
    }
    /// <summary>
    /// A cell line with no seeding value yields 0 through GetValueOrDefault, and the value is then
    /// truncated to an int.
    /// </summary>
    public int SeedingDensity
    {
      get
      {
        if (Group != null)
        {
          var wg = Group as WellGroup;

          if (wg != null && wg.BioMaterialCondition != null && wg.BioMaterialCondition.CellLine != null)
            return (int) wg.BioMaterialCondition.CellLine.Seeding.GetValueOrDefault();
        }

        return 0;
      }
    }
    #endregion Cell image analysis extended data

    public ImageIconType WellIconType
    {
      get
      {
        return _wellIconType;
      }
      set
      {
        if (value == _wellIconType) return;
        _wellIconType = value;
        RaisePropertyChanged(() => WellIconType);
      }
    }
    public ImagePlateState PlateDisplayState
    {
      get
      {
        return _plateDisplayState;
      }
      set
      {
        if (value == _plateDisplayState) return;
        _plateDisplayState = value;
        RaisePropertyChanged(() => PlateDisplayState);
      }
    }
    public double HeatMapFactor
    {
      get { return _heatMapFactor; }
      set
      {
        // Exact comparison: any different double value, however small the difference, is stored
        // and raised.
        if (value == _heatMapFactor) return;
        _heatMapFactor = value;
        RaisePropertyChanged(() => HeatMapFactor);
      }
    }

    public Flag WellFlag
    {
      get
      {
        return _wellFlag;
      }
      set
      {
        if (value == _wellFlag) return;
        _wellFlag = value;
        RaisePropertyChanged(() => WellFlag);
      }
    }
    public double ImageZoom
    {
      get
      {
        return _imageZoom;
      }
      set
      {
        if (value == _imageZoom) return;
        _imageZoom = value;
        RaisePropertyChanged(() => ImageZoom);
      }
    }
    public double ImagePosX
    {
      get
      {
        return _imagePosX;
      }
      set
      {
        if (value == _imagePosX) return;
        _imagePosX = value;
        RaisePropertyChanged(() => ImagePosX);
      }
    }
    public double ImagePosY
    {
      get
      {
        return _imagePosY;
      }
      set
      {
        if (value == _imagePosY) return;
        _imagePosY = value;
        RaisePropertyChanged(() => ImagePosY);
      }
    }
    public double CellCount
    {
      get
      {
        return _cellCount;
      }
      set
      {
        if (value == _cellCount) return;
        _cellCount = value;
        RaisePropertyChanged(() => CellCount);
      }
    }

    /// <summary>
    /// Starts as white until a heat-map value is assigned.
    /// </summary>
    private Color _heatMapColor = Colors.White;

    public Color HeatMapColor
    {
      get
      {
        return _heatMapColor;
      }
      set
      {
        // Unlike the other setters, no equality check is made, so every assignment raises a change
        // notification even when the color is unchanged.
        _heatMapColor = value;
        RaisePropertyChanged(() => HeatMapColor);
      }
    }

    private bool _isColorSaturated;

    public bool IsColorSaturated
    {
      get
      {
        return _isColorSaturated;
      }
      set
      {
        // Raises on every assignment, including when the value is unchanged.
        _isColorSaturated = value;
        RaisePropertyChanged(() => IsColorSaturated);
      }
    }
  }
}
