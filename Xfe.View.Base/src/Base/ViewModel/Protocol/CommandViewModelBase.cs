using System;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Base.ViewModel.Protocol
{
  /// <summary>
  /// Shared base for protocol step view models: tracks selection, run state, position and duration
  /// against the instrument's limit.
  /// </summary>
  public abstract class CommandViewModelBase : ViewModelBase, ICommandViewModelBase, IDisposable
  {
    private readonly IInstrumentCommandBase _command;
    private readonly IInstrumentType _assayInstrument;
    private bool _CanSelect;
    private bool _IsSelected;
    private bool _hasOccured;
    private bool _isActive;
    private double _columnPosition;

    public abstract string Description { get; }

    public XfeAssay Assay { get; set; }

    protected CommandViewModelBase(IInstrumentCommandBase command, IInstrumentType assayInstrument, IXfeAssay assay = null)
    {
      this._command = command;
      this._assayInstrument = assayInstrument;
      // A null command gives column 0, but IndexPosition reads the command directly and would
      // throw when it is null.
      this._columnPosition = _command == null ? 0 : _command.IndexPosition;
      base.Name = "I changed this to CommandName (jd)";

      // A non-null assay of another IXfeAssay type leaves Assay null.
      Assay = assay as XfeAssay;
    }

    /// <summary>
    /// When trying to change the duration of a command, you must verify whether it is within the assay duration limit
    /// </summary>
    /// <param name="duration"> the duration you want to assert</param>
    public bool CanAddThisDuration(TimeSpan duration)
    {
      // The limit check is inclusive: a total equal to the limit in hours is accepted, only
      // exceeding it returns false. For example, 10 h already used plus 3 h requested against a 12
      // h limit gives 13 h and is refused.
      var totalDuration = AssayHelper.GetAssayTotalTimeDuration(Assay);
      totalDuration += duration;
      var limitInHours = assayInstrument.AssayDurationLimitInHours;
      if (totalDuration.TotalHours > limitInHours)
      {
        return false;
      }
      return true;
    }

    protected IInstrumentType Instrument
    {
      get { return this._assayInstrument; }
    }

    public IInstrumentCommandBase Command => _command;

    public IInstrumentType assayInstrument => _assayInstrument;

    /// <summary>
    /// Defines whether a command is grayed out (disabled)
    /// </summary>
    public bool CanSelect
    {
      get { return this._CanSelect; }
      set
      {
        // Each setter returns early on an unchanged value so bindings are notified only on real
        // changes.
        if (value == this._CanSelect)
          return;
        this._CanSelect = value;
        this.RaisePropertyChanged(() => this.CanSelect);
      }
    }

    /// <summary>
    /// Defines if the command was selected by the user
    /// </summary>
    public bool IsSelected
    {
      get { return this._IsSelected; }
      set
      {
        if (value == this._IsSelected)
          return;
        this._IsSelected = value;
        this.RaisePropertyChanged(() => this.IsSelected);
      }
    }

    /// <summary>
    /// Defines whether a command has already been issued/fired during the experiment
    /// </summary>
    public bool HasOccured
    {
      get { return _hasOccured; }
      set
      {
        if (_hasOccured == value)
        {
          return;
        }
        _hasOccured = value;
        RaisePropertyChanged(() => HasOccured);
      }
    }

    /// <summary>
    /// Define when the command is currently being fired in an experiment
    /// </summary>
    public bool IsActive
    {
      get { return _isActive; }
      set
      {
        if (_isActive == value)
        {
          return;
        }
        _isActive = value;
        RaisePropertyChanged(() => IsActive);
      }
    }

    /// <summary>
    /// The command duration is used to trigger an increase or decrease of an experiment
    /// </summary>
    public virtual TimeSpan Duration
    {
      // Steps without their own timing report zero and ignore assignments, so they never change
      // the assay total.
      get { return TimeSpan.FromSeconds(0); }
      set { }
    }

    public int IndexPosition
    {
      get { return _command.IndexPosition; }
      set
      {
        // The position lives on the command itself, so changing it here also moves the underlying
        // protocol step.
        if (_command.IndexPosition == value)
        {
          return;
        }
        _command.IndexPosition = value;
        RaisePropertyChanged(() => IndexPosition);
      }
    }

    public double ColumnPosition
    {
      get { return _columnPosition; }
      set
      {
        if (_columnPosition == value)
        {
          return;
        }
        _columnPosition = value;
        RaisePropertyChanged(() => ColumnPosition);
      }
    }
  }
}
