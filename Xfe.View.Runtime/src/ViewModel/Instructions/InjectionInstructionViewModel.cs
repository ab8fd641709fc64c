/*
 * Presents one injection step of an assay protocol for editing and turns its settings into an
 * ordered list of command view models. For each measurement cycle it builds a mix, wait and
 * measure command, optionally followed by an interrupt and an equilibrate command. Any change to
 * the times, cycle count, ports or the measure flag writes straight into the wrapped
 * InjectionInstruction. It then rebuilds the command list through RefreshCommands, which carries
 * each command's done and active state over by index position. Minimum mix and measure times,
 * taken from the instrument at construction, drive the validation messages.
 */
using Xfe.View.Runtime.ViewModel.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;

using Xfe.View.Runtime.ViewModel.Instructions;

namespace Xfe.View.Runtime.ViewModel.Instructions {
  public class InjectionInstructionViewModel : ProtocolInstructionBaseViewModel, IInjectionInstructionViewModel {
    #region private fields
    private readonly InjectionInstruction _injectionModel;
    /// <summary>
    /// Minimum times are kept in whole seconds, because the constructors truncate the instrument's
    /// TimeSpan values with an int cast.
    /// </summary>
    private readonly int _minMeasureTime;
    private readonly int _minMixTime;
    private bool _isCycleEditorExpanded;
    #endregion

    #region ctors
    public InjectionInstructionViewModel(IXfeAssay xfeAssay, InjectionInstruction instruction)
      : base(xfeAssay, instruction) {
      _injectionModel = instruction;
      Icon = "/XFE.Presentation.Styles;component/Images/inject-Icon-64.png";
      IsEditable = !instruction.IsLocked;
      // assayInstrument comes from the base class, so these reads depend on the base constructor
      // having run first.
      _minMeasureTime = (int)assayInstrument.MinMeasureTime.TotalSeconds;
      _minMixTime = (int)assayInstrument.MinMixTime.TotalSeconds;
      IsEnabled = true;
      // Runs last so the commands are built from the fully assigned model.
      LoadCommands();
    }

    /// <summary>
    /// Builds a new InjectionInstruction instead of sharing the source's. Only the name, measure
    /// flag, loop count and the three times are copied; ports and pause settings are not assigned
    /// here.
    /// </summary>
    public InjectionInstructionViewModel(InjectionInstructionViewModel source)
      : base(source) {
      _injectionModel = new InjectionInstruction() { InstructionName = source.InstructionName, MeasureAfterInjection = source.MeasureAfterInjection };
      if (source._injectionModel != null) {
        _injectionModel.LoopCount = source._injectionModel.LoopCount;
        _injectionModel.WaitTime = source._injectionModel.WaitTime;
        _injectionModel.MeasureTime = source._injectionModel.MeasureTime;
        _injectionModel.MixTime = source._injectionModel.MixTime;
      }
      // Points the base class at the new model so both view models do not edit the same
      // instruction.
      Instruction = _injectionModel;
      Icon = "/XFE.Presentation.Styles;component/Images/inject-Icon-64.png";
      IsEditable = !source.IsLocked;
      IsEnabled = source.IsEnabled;
      _minMeasureTime = source._minMeasureTime;
      _minMixTime = source._minMixTime;
      LoadCommands();
    }
    #endregion

    #region properties
    public TimeSpan TotalMeasureTime {
      get { return AssayHelper.GetTotalDuration(_injectionModel); }
    }

    public override string Description {
      get {
        // Joins the ports with a trailing comma, which the next step strips; for example, ports A
        // and B give "A,B," and then "A,B".
        var portString = _injectionModel.AssociatedPorts.Aggregate("", (current, portInfoViewModel) => current + portInfoViewModel.ToString() + ",");
        if (!string.IsNullOrWhiteSpace(portString)) {
          portString = portString.Substring(0, portString.Length - 1);
        }

        if (MeasureAfterInjection) {
          return string.Format("Inject port(s) {0} then mix for {1} minutes, then wait {2} minutes, then measure for {3} minutes. Repeat mix, wait, measure cylce {4} times.",
                               portString, MixTime, WaitTime, MeasureTime, MeasurementCycleCount);
        }
        return string.Format("Inject port(s) {0}.", portString);
      }
    }

    /// <summary>
    /// Pure view state for the cycle editor; it is not written to the instruction model.
    /// </summary>
    public bool IsCycleEditorExpanded {
      get { return _isCycleEditorExpanded; }
      set {
        _isCycleEditorExpanded = value;
        RaisePropertyChanged(() => IsCycleEditorExpanded);
      }
    }
    #endregion

    #region public methods
    public override void Dispose() {
      try {
        // Commands are disposed before the base, and any exception is passed to ExceptionHelper
        // instead of escaping Dispose.
        foreach (var commandViewModelBase in Commands) {
          commandViewModelBase.Dispose();
        }
        base.Dispose();
      }
      catch (Exception ex) {
        ExceptionHelper.HandleException(ex);
      }
    }

    public override void RefreshCommands() {
      //save our current history
      List<int> commandsComplete = new List<int>();
      // maxIndex is the number of commands the current model should produce: three per loop, plus
      // one per paused cycle and one more when that pause also equilibrates. Only that many
      // leading commands are scanned for saved state.
      int maxIndex = (_injectionModel.LoopCount * 3);
      int curIndex = 0;
      int activeId = -1;
      for (int i = 0; i < _injectionModel.LoopCount; ++i) {
        if (_injectionModel.PauseBeforeCycles.Contains(i)) {
          maxIndex += 1;
          // Finds the position of cycle i within PauseBeforeCycles, which is then used to index
          // the parallel EquilibrateAfterPauses list; for example, with pauses {2,5} and i = 5,
          // indexofcycle is 1.
          int indexofcycle = 0;
          foreach (var cycle in _injectionModel.PauseBeforeCycles) {
            if (cycle == i) {
              break;
            }
            ++indexofcycle;
          }
          if (_injectionModel.EquilibrateAfterPauses[indexofcycle]) {
            maxIndex += 1;
          }
        }
      }

      foreach (var cmd in Commands) {
        if (curIndex < maxIndex) {
          if (cmd.HasOccured) {
            // History is stored by IndexPosition and not by object, because LoadCommands replaces
            // every command view model.
            commandsComplete.Add(cmd.IndexPosition);
          }
          if (cmd.IsActive) {
            activeId = cmd.IndexPosition;
          }
          curIndex++;
        }
      }

      //if any of the mix, wait or inject/measure cycles change, rebuild the command list
      LoadCommands();

      //reload the command history
      foreach (var index in commandsComplete) {
        // After a shorter rebuild, saved indices beyond the new list are dropped; for example,
        // completed index 7 is lost when only 6 commands remain.
        if (index < Commands.Count) {
          Commands[index].HasOccured = true;
        }
      }

      //reactive the comand that was active before this refresh
      if (activeId >= 0 && activeId < Commands.Count) {
        Commands[activeId].IsActive = true;
      }
    }

    private void LoadCommands() {
      // Every call discards and recreates the whole list, so each IndexPosition equals the
      // command's position in Commands.
      Commands.Clear();

      var commandCnt = 0;

      // foreach multiple measurement cycle, add all commands
      // Other ints are the Mix/Wait/Measure count per loop = 3
      for (var i = 0; i < _injectionModel.LoopCount; ++i) {
        Commands.Add(new MixCommandViewModel(new MixCommand() { Duration = _injectionModel.MixTime, IndexPosition = commandCnt }, assayInstrument));
        commandCnt++;
        Commands.Add(new WaitCommandViewModel(new WaitCommand() { Duration = _injectionModel.WaitTime, IndexPosition = commandCnt }, assayInstrument));
        commandCnt++;
        Commands.Add(new MeasureCommandViewModel(new MeasureCommand { Duration = _injectionModel.MeasureTime, IndexPosition = commandCnt }, assayInstrument));
        commandCnt++;
        // The interrupt is appended after loop i's measure command and takes no time.
        if (_injectionModel.PauseBeforeCycles.Contains(i)) {
          Commands.Add(new InterruptCommandViewModel(new InterruptCommand { Duration = TimeSpan.FromSeconds(0), IndexPosition = commandCnt }, assayInstrument));
          commandCnt++;
          int indexofcycle = 0;
          foreach (var cycle in _injectionModel.PauseBeforeCycles) {
            if (cycle == i) {
              break;
            }
            ++indexofcycle;
          }
          if (_injectionModel.EquilibrateAfterPauses[indexofcycle]) {
            // these constant change when instrument is reconfigured
            int CleanWhileEquilibrate = ConfigurationService.Get<int>(ConfigurationSetting.AssayCleanWhileEquilibrateReconfigurable);
            int PreRehydrateTimeMinutes = ConfigurationService.Get<int>(ConfigurationSetting.AssayPreRehydrateTimeMinutesReconfigurable);
            int MaxEquilibrateTimeMinutes = ConfigurationService.Get<int>(ConfigurationSetting.AssayMaxEquilibrateTimeMinutesReconfigurable);
            // The duration is (pre-rehydrate + max equilibrate) minutes multiplied by the
            // CleanWhileEquilibrate setting; for example, 10 and 20 with a factor of 1 give 30
            // minutes, and a factor of 0 gives zero.
            Commands.Add(new EquilibrateCommandViewModel(new EquilibrateCommand { Duration = TimeSpan.FromMinutes((PreRehydrateTimeMinutes + MaxEquilibrateTimeMinutes) * CleanWhileEquilibrate), IndexPosition = commandCnt }, assayInstrument));
            commandCnt++;
          }
        }
      }
    }

    /// <summary>
    /// Returns an empty string when the named property is valid, otherwise a message; names not
    /// listed here are always treated as valid.
    /// </summary>
    protected override string GetDataErrorInfo(string columnName) {
      var error = string.Empty;
      switch (columnName) {
        case "MeasurementCycleCount":
          if (MeasurementCycleCount <= 0) {
            error = "MeasurementCycleCount must be greater than 0";
          }
          break;
        case "MeasureTime":
          if (MeasureTime.TotalSeconds < _minMeasureTime) {
            // The {0:0} format rounds the minimum to whole minutes; for example, 90 seconds shows
            // as "2 minutes".
            error = "MeasureTime must be greater than " + string.Format("{0:0} minutes, ", TimeSpan.FromSeconds(_minMeasureTime).TotalMinutes);
          }
          break;
        case "MixTime":
          if (MixTime.TotalSeconds < _minMixTime) {
            error = "MixTime must be greater than " + string.Format("{0:0} minutes, ", TimeSpan.FromSeconds(_minMixTime).TotalMinutes);
          }
          break;
      }
      return error;
    }
    #endregion

    #region properties

    public bool MeasureAfterInjection {
      get { return _injectionModel.MeasureAfterInjection; }
      set {
        try {
          if (_injectionModel.MeasureAfterInjection == value) {
            return;
          }
          _injectionModel.MeasureAfterInjection = value;
          // Turning measuring off resets the times to instrument defaults and sets LoopCount to 0
          // directly. This bypasses MeasurementCycleCount, whose setter rejects values of 0 or
          // below.
          if (!_injectionModel.MeasureAfterInjection) {
            // Each of these property sets that changes a value also runs RefreshCommands and
            // raises its own notifications before the final refresh below.
            MixTime = assayInstrument.DefaultMixTime;
            WaitTime = assayInstrument.DefaultWaitTime;
            MeasureTime = assayInstrument.DefaultMeasureTime;
            _injectionModel.LoopCount = 0;
            RaisePropertyChanged(() => MeasurementCycleCount);
          }
          else {
            // The default cycle count goes through the range-checked setter, so a default outside
            // 1 to 99 leaves LoopCount unchanged.
            MeasurementCycleCount = assayInstrument.DefaultCycleCount;
            MixTime = assayInstrument.DefaultMixTime;
            WaitTime = assayInstrument.DefaultWaitTime;
            MeasureTime = assayInstrument.DefaultMeasureTime;
          }
          RefreshCommands();
          RaisePropertyChanged(() => MeasureAfterInjection);
          RaisePropertyChanged(() => Duration);
          RaisePropertyChanged(() => Description);
        }
        catch (Exception ex) {
          // Exceptions are shown to the user instead of rethrown, so a failed change can leave the
          // model partly updated.
          ExceptionHelper.ShowException(ex);
        }
      }
    }

    public List<PortLocations> InstructionPorts {
      get { return _injectionModel.AssociatedPorts; }
      set {
        // The comparison is by list reference, so editing the same list in place does not trigger
        // a refresh.
        if (_injectionModel.AssociatedPorts == value) { return; }
        _injectionModel.AssociatedPorts = value;
        RefreshCommands();
        RaisePropertyChanged(() => MixTime);
        RaisePropertyChanged(() => Commands);
        RaisePropertyChanged(() => Duration);
        RaisePropertyChanged(() => Description);
      }
    }

    public TimeSpan MixTime {
      get { return _injectionModel.MixTime; }
      set {
        if (_injectionModel.MixTime == value) { return; }
        _injectionModel.MixTime = value;
        RefreshCommands();
        RaisePropertyChanged(() => MixTime);
        RaisePropertyChanged(() => Commands);
        RaisePropertyChanged(() => Duration);
        RaisePropertyChanged(() => Description);
      }
    }

    public TimeSpan WaitTime {
      get { return _injectionModel.WaitTime; }
      set {
        if (_injectionModel.WaitTime == value) { return; }
        _injectionModel.WaitTime = value;
        RefreshCommands();
        RaisePropertyChanged(() => WaitTime);
        RaisePropertyChanged(() => Commands);
        RaisePropertyChanged(() => Duration);
        RaisePropertyChanged(() => Description);
      }
    }

    public TimeSpan MeasureTime {
      get { return _injectionModel.MeasureTime; }
      set {
        if (_injectionModel.MeasureTime == value) { return; }
        _injectionModel.MeasureTime = value;
        RefreshCommands();
        RaisePropertyChanged(() => MeasureTime);
        RaisePropertyChanged(() => Commands);
        RaisePropertyChanged(() => Duration);
        RaisePropertyChanged(() => Description);
      }
    }

    public int MeasurementCycleCount {
      get { return _injectionModel.LoopCount; }
      set {
        // Values outside 1 to 99 and unchanged values are ignored silently, with no error raised.
        if (_injectionModel.LoopCount == value || value <= 0 || value > 99) { return; }
        _injectionModel.LoopCount = value;
        RefreshCommands();
        RaisePropertyChanged(() => MeasurementCycleCount);
        RaisePropertyChanged(() => Commands);
        RaisePropertyChanged(() => Duration);
        RaisePropertyChanged(() => Description);
      }
    }
    #endregion
  }
}
