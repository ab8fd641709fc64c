/*
 * Presents one injection step of an assay protocol for editing: it wraps an InjectionInstruction
 * and exposes its mix, wait and measure times, cycle count, measure-after flag and injected
 * cartridge ports. Changes to times, cycle count, measure flag or port list are written straight
 * to the wrapped instruction, after which RefreshCommands rebuilds the Commands list of mix, wait
 * and measure entries (three per cycle), carries over occurred and active flags, and reloads
 * Ports. Edits that lengthen the protocol are first checked with CanAddThisDuration and refused
 * with a warning dialog. Ports already used by another injection instruction are made
 * unselectable, and validation messages compare times against instrument minimums.
 */
namespace Xfe.View.Design.ViewModel.AssayDesign.Protocol
{
    #region Using Statements

    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using Xfe.View.Base.ViewModel.Protocol;
    using Xfe.View.Base.ViewModel.Protocol.Commands;
    using MIRONO.Client.Domain;
    using MIRONO.Client.Domain.Assay;
    using MIRONO.Client.Domain.Assay.Protocol;
    using MIRONO.Client.Domain.Assay.Protocol.Commands;
    using MIRONO.Infrastructure;
    using MIRONO.Infrastructure.Commands;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Interfaces;
    using MIRONO.Infrastructure.Interfaces.Assay;
    using MIRONO.Infrastructure.Interfaces.Services;

    #endregion

    /// <summary>
    /// The class re-declares IDataErrorInfo, so for this type that interface maps to the public
    /// string indexer declared below rather than to any base member.
    /// </summary>
    public class InjectionInstructionViewModel : ProtocolInstructionBaseViewModel, IInjectionInstructionViewModel, IDataErrorInfo
    {
        #region Private Members

        /// <summary>
        /// All properties read and write this instance directly; in the copy constructor it is a
        /// fresh instance, not the source's.
        /// </summary>
        private readonly InjectionInstruction _injectionModel;
        /// <summary>
        /// Hard minimums in whole seconds (fractions truncated), set only in the first constructor
        /// and used by GetDataErrorInfo.
        /// </summary>
        private readonly int _minMeasureTime;
        private readonly int _minMixTime;
        /// <summary>
        /// Recommended minimums in seconds; they stay 0 when no matching instrument type is found.
        /// </summary>
        private readonly int _recommendedMinMeasureTime;
        private readonly int _recommendedminMixTime;
        private string _warningText;
        private bool _isCycleEditorExpanded;

        #endregion

        #region Constructors

        /// <summary>
        /// Construct InjectionInstructionViewModel.
        /// </summary>
        public InjectionInstructionViewModel(IXfeAssay xfeAssay, InjectionInstruction instruction)
             : base(xfeAssay, instruction)
        {
            // Created before LoadPorts runs, since that method clears and refills this collection.
            Ports = new ObservableCollection<PortInfoViewModel>();
            SelectPortCommand = new RelayCommand(ExecuteSelectPort, CanSelectPort);
            _injectionModel = instruction;

            Icon = "/XFE.Presentation.Styles;component/Images/inject-Icon-64.png";

            IsEditable = true;
            // An instruction whose measure, mix and wait times are all zero is made read-only; any
            // non-zero time keeps it editable.
            if (instruction.MeasureTime.TotalSeconds == 0)
            {
                if (instruction.MixTime.TotalSeconds == 0)
                {
                    if (instruction.WaitTime.TotalSeconds == 0)
                    {
                        IsEditable = false;
                    }
                }
            }

            // The cast truncates to whole seconds, e.g. 90.7 seconds becomes 90.
            _minMeasureTime = (int)assayInstrument.MinMeasureTime.TotalSeconds;
            _minMixTime = (int)assayInstrument.MinMixTime.TotalSeconds;

            IsEnabled = true;
            // LoadCommands needs _injectionModel, assigned above; LoadPorts reads the assay's
            // cartridge ports and protocol instructions.
            LoadCommands();
            LoadPorts();

            // Looks up the instrument type whose Id equals the assay's instrument; the first match
            // wins.
            var locator = CommonServiceLocator.ServiceLocator.Current.GetInstance<IAppAndInstrumentLocator>();
            IInstrumentType instrument = null;

            foreach (var instrumentType in locator.Instruments)
            {
                if (instrumentType.Id == Assay.Instrument)
                {
                    instrument = instrumentType;
                    break;
                }
            }

            // Without a match the constructor ends here, leaving the recommended minimums at 0 and
            // WarningText unset.
            if (instrument == null)
                return;

            var minMixTimeInMinutes = instrument.RecommendedMinMixTime.TotalMinutes;
            var minMeasureTimeInMinutes = instrument.RecommendedMinMeasureTime.TotalMinutes;

            _recommendedMinMeasureTime = (int)instrument.RecommendedMinMeasureTime.TotalSeconds;
            _recommendedminMixTime = (int)instrument.RecommendedMinMixTime.TotalSeconds;
            // Equal recommended times give one combined note, e.g. 2.5 minutes for both reads
            // "below 2.50 minutes"; otherwise mix and measure are each named with their own value.
            if (minMeasureTimeInMinutes == minMixTimeInMinutes)
                WarningText = "Note: Data Quality may be compromised at Mix and/or Measure times below " + minMixTimeInMinutes.ToString("F2") + " minutes.";
            else
                WarningText = "Note: Data Quality may be compromised at Measurement time below " + minMeasureTimeInMinutes.ToString("F2") +
                              " minutes and/or Mix time below " + minMixTimeInMinutes.ToString("F2") + " minutes.";
        }

        /// <summary>
        /// Copy constructor: builds a new InjectionInstruction from the source's name and measure
        /// flag and, when the source has a model, its loop count and three times.
        /// </summary>
        public InjectionInstructionViewModel(InjectionInstructionViewModel obj)
            : base(obj)
        {
            Ports = new ObservableCollection<PortInfoViewModel>();
            SelectPortCommand = new RelayCommand(ExecuteSelectPort, CanSelectPort);
            _injectionModel = new InjectionInstruction { InstructionName = obj.InstructionName, MeasureAfterInjection = obj.MeasureAfterInjection };
            if (obj._injectionModel != null)
            {
                _injectionModel.LoopCount = obj._injectionModel.LoopCount;
                _injectionModel.WaitTime = obj._injectionModel.WaitTime;
                _injectionModel.MeasureTime = obj._injectionModel.MeasureTime;
                _injectionModel.MixTime = obj._injectionModel.MixTime;
            }
            // Makes the base's Instruction the new copy, so base and this class work on the same
            // object.
            Instruction = _injectionModel;

            Icon = "/XFE.Presentation.Styles;component/Images/inject-Icon-64.png";

            // Same read-only rule as the first constructor, applied to the copied times.
            IsEditable = true;
            if (_injectionModel.MeasureTime.TotalSeconds == 0)
            {
                if (_injectionModel.MixTime.TotalSeconds == 0)
                {
                    if (_injectionModel.WaitTime.TotalSeconds == 0)
                    {
                        IsEditable = false;
                    }
                }
            }

            // The enabled state comes from the source, while the first constructor always sets it
            // to true.
            IsEnabled = obj.IsEnabled;
            LoadCommands();
            LoadPorts();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Computed by AssayHelper from the wrapped instruction on every read.
        /// </summary>
        public TimeSpan TotalMeasureTime
        {
            get
            {
                return AssayHelper.GetTotalDuration(_injectionModel);
            }
        }

        public bool WarnOnMaxMeasurement
        {
            get
            {
                return false;
            }
        }

        public ObservableCollection<PortInfoViewModel> Ports { get; private set; }

        /// <summary>
        /// Returns a new list on every read, filtered from Ports by IsAssociated; changing that
        /// list does not change Ports.
        /// </summary>
        public System.Collections.Generic.List<PortInfoViewModel> AssociatedPorts
        {
            get
            {
                return (from p in Ports where p.IsAssociated select p).ToList();
            }
        }

        public string WarningText
        {
            get
            {
                return _warningText;
            }
            set
            {
                _warningText = value;
                RaisePropertyChanged(() => WarningText);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Rebuilds Commands while keeping run state: occurred positions and the active position
        /// are read from the first LoopCount × 3 old commands, then reapplied by IndexPosition to
        /// the new list. Setters change LoopCount before calling this, so after going from 2 cycles
        /// to 1 only the first 3 old commands are read and an occurred position of 4 is never
        /// collected.
        /// </summary>
        public override void RefreshCommands()
        {
            var indexPositionsOccurred = new System.Collections.Generic.List<int>();
            var numInCycle = _injectionModel.LoopCount * 3;
            var count = 0;
            // Stays -1 when no examined command is active, so nothing is reactivated.
            var activeIndex = -1;
            foreach (ICommandViewModelBase command in Commands)
            {
                if (count < numInCycle)
                {
                    if (command.HasOccured)
                    {
                        indexPositionsOccurred.Add(command.IndexPosition);
                    }
                    if (command.IsActive)
                    {
                        activeIndex = command.IndexPosition;
                    }
                    count++;
                }
            }

            LoadCommands();
            foreach (var index in indexPositionsOccurred)
            {
                // Skips positions that no longer exist after the list has shrunk.
                if (index < Commands.Count)
                {
                    Commands[index].HasOccured = true;
                }
            }

            if (activeIndex >= 0)
            {
                Commands[activeIndex].IsActive = true;
            }
            // Ports are rebuilt too, so selectability reflects the other instructions' current
            // port use.
            LoadPorts();
        }

        /// <summary>
        /// Rebuilds Ports from the assay's cartridge. A port becomes unselectable when any other
        /// injection instruction, told apart by Position, lists its PortLocation, and is marked
        /// associated when this instruction lists it.
        /// </summary>
        public void LoadPorts()
        {
            Ports.Clear();
            foreach (var portInfo in Assay.Cartridge.Ports)
            {
                var port = new PortInfoViewModel(Assay, portInfo);
                foreach (var instruction in Assay.Protocol.Instructions)
                {
                    var injection = instruction as InjectionInstruction;
                    if (injection != null && injection.Position != _injectionModel.Position)
                    {
                        if (injection.AssociatedPorts.Count(p => p == port.PortLocation) > 0)
                        {
                            port.IsSelectable = false;
                        }
                    }
                }

                if (_injectionModel.AssociatedPorts.Count(p => p == port.PortLocation) > 0)
                {
                    port.IsAssociated = true;
                }
                Ports.Add(port);
            }
        }

        /// <summary>
        /// Adds LoopCount triples in fixed order, mix at 3i, wait at 3i+1 and measure at 3i+2, each
        /// with the instruction's current time; LoopCount 0 leaves Commands empty. RefreshCommands
        /// relies on this layout when restoring flags by IndexPosition.
        /// </summary>
        private void LoadCommands()
        {
            Commands.Clear();
            for (var i = 0; i < _injectionModel.LoopCount; i++)
            {
                Commands.Add(new MixCommandViewModel(new MixCommand { Duration = _injectionModel.MixTime, IndexPosition = 3 * i }, assayInstrument, Assay));
                Commands.Add(new WaitCommandViewModel(new WaitCommand { Duration = _injectionModel.WaitTime, IndexPosition = (3 * i) + 1 }, assayInstrument, Assay));
                Commands.Add(new MeasureCommandViewModel(new MeasureCommand { Duration = _injectionModel.MeasureTime, IndexPosition = (3 * i) + 2 }, assayInstrument, Assay));
            }
        }

        /// <summary>
        /// Base disposal runs first, then each port and command view model is disposed and both
        /// lists are cleared.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            foreach (var port in Ports)
                port.Dispose();
            Ports.Clear();

            foreach (var command in Commands)
            {
                command.Dispose();
            }
            Commands.Clear();
        }

        /// <summary>
        /// Asks each associated port to update its injection info; any exception goes to
        /// ExceptionHelper instead of propagating.
        /// </summary>
        public override void Refresh()
        {
            try
            {
                foreach (var portInfoViewModel in AssociatedPorts)
                {
                    portInfoViewModel.UpdateInjectionInfo();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// SelectPortCommand is assigned only in the constructor bodies; while it is still null
        /// this returns without calling base.UpdateCommands either.
        /// </summary>
        public override void UpdateCommands()
        {
            try
            {
                if (SelectPortCommand == null)
                {
                    return;
                }

                SelectPortCommand.OnCanExecuteChanged();
                base.UpdateCommands();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Checks against the hard instrument minimums captured in the first constructor. Messages
        /// show whole minutes, e.g. a 120-second minimum reads "2 minutes, ". Any other column name
        /// yields an empty string.
        /// </summary>
        protected override string GetDataErrorInfo(string columnName)
        {
            var errorString = string.Empty;
            switch (columnName)
            {
                case "MeasurementCycleCount":
                    if (MeasurementCycleCount <= 0)
                    {
                        errorString = "MeasurementCycleCount must be greater than 0";
                    }
                    break;
                case "MeasureTime":
                    if (MeasureTime.TotalSeconds < _minMeasureTime)
                    {
                        errorString = "MeasureTime must be greater than " + string.Format("{0:0} minutes, ", TimeSpan.FromSeconds(_minMeasureTime).TotalMinutes);
                    }
                    break;
                case "MixTime":
                    if (MixTime.TotalSeconds < _minMixTime)
                    {
                        errorString = "MixTime must be greater than " + string.Format("{0:0} minutes, ", TimeSpan.FromSeconds(_minMixTime).TotalMinutes);
                    }
                    break;
            }
            return errorString;
        }

        #endregion

        #region SelectPort Command

        public RelayCommand SelectPortCommand { get; private set; }

        /// <summary>
        /// Allowed only when a SecurityService exists and grants ProtocolDurationChange; any
        /// exception is handled and yields false.
        /// </summary>
        public virtual bool CanSelectPort(object arg)
        {
            var canExecute = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.ProtocolDurationChange))
                {
                    canExecute = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return canExecute;
        }

        /// <summary>
        /// The argument is only type-checked; the new port list is read from the IsAssociated flags
        /// of all Ports.
        /// </summary>
        public virtual void ExecuteSelectPort(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSelectPort;");

                if (!(arg is PortInfoViewModel))
                    return;

                // Cleared and refilled in place, so the instruction keeps the same list object.
                _injectionModel.AssociatedPorts.Clear();
                foreach (var portLocation in AssociatedPorts)
                {
                    _injectionModel.AssociatedPorts.Add(portLocation.PortInfo.PortLocation);
                }

                RaisePropertyChanged(() => AssociatedPorts);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region Public Properties

        public bool MeasureAfterInjection
        {
            get
            {
                return _injectionModel.MeasureAfterInjection;
            }
            set
            {
                try
                {
                    if (_injectionModel.MeasureAfterInjection == value)
                    {
                        return;
                    }
                    // Turning measurement on first checks LoopCount full cycles at the current
                    // times; after a switch off LoopCount is 0, so the sum is a zero TimeSpan.
                    if (value == true)
                    {
                        var totalMix = new TimeSpan();
                        for (var i = 0; i < _injectionModel.LoopCount; i++)
                            totalMix += _injectionModel.MixTime + _injectionModel.MeasureTime + _injectionModel.WaitTime;

                        if (!CanAddThisDuration(totalMix))
                        {
                            DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                            return;
                        }
                    }

                    _injectionModel.MeasureAfterInjection = value;
                    if (_injectionModel.MeasureAfterInjection == false)
                    {
                        // The MeasurementCycleCount setter ignores values of 0 or less, so
                        // LoopCount is cleared directly on the next line.
                        MeasurementCycleCount = 0;
                        _injectionModel.LoopCount = 0;
                    }
                    else
                    {
                        // The cycle count is set before the times, so each time setter multiplies
                        // its increase by the new count; each of these setters also runs its own
                        // check and RefreshCommands and may refuse its value with a warning.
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
                catch (Exception ex)
                {
                    // Errors in this setter go to ShowException rather than HandleException.
                    ExceptionHelper.ShowException(ex);
                }
            }
        }

        /// <summary>
        /// Exposes the instruction's own port list; the setter compares by reference, so assigning
        /// the same list object does nothing.
        /// </summary>
        public System.Collections.Generic.List<PortLocations> InstructionPorts
        {
            get
            {
                return _injectionModel.AssociatedPorts;
            }
            set
            {
                if (_injectionModel.AssociatedPorts == value)
                {
                    return;
                }

                _injectionModel.AssociatedPorts = value;
                RefreshCommands();
                RaisePropertyChanged(() => MixTime);
                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }

        public TimeSpan MixTime
        {
            get
            {
                return _injectionModel.MixTime;
            }
            set
            {
                if (_injectionModel.MixTime == value)
                {
                    return;
                }

                // Only increases are checked: the added time is the difference multiplied by
                // LoopCount, e.g. 3 cycles raising mix from 2 to 3 minutes asks CanAddThisDuration
                // for 3 minutes. On refusal a warning is shown and nothing changes; decreases are
                // applied unchecked.
                if (value > _injectionModel.MixTime)
                {
                    var totalMix = new TimeSpan();
                    for (var i = 0; i < _injectionModel.LoopCount; i++)
                        totalMix += value - _injectionModel.MixTime;

                    if (!CanAddThisDuration(totalMix))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        return;
                    }
                }

                // Commands are rebuilt so each cycle's mix entry carries the new duration.
                _injectionModel.MixTime = value;
                RefreshCommands();
                RaisePropertyChanged(() => MixTime);
                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }

        public TimeSpan WaitTime
        {
            get
            {
                return _injectionModel.WaitTime;
            }
            set
            {
                if (_injectionModel.WaitTime == value)
                {
                    return;
                }

                // Same increase check as MixTime, applied to the wait time.
                if (value > _injectionModel.WaitTime)
                {
                    var totalMix = new TimeSpan();
                    for (var i = 0; i < _injectionModel.LoopCount; i++)
                        totalMix += value - _injectionModel.WaitTime;

                    if (!CanAddThisDuration(totalMix))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        return;
                    }
                }

                _injectionModel.WaitTime = value;
                RefreshCommands();
                RaisePropertyChanged(() => WaitTime);
                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }

        public TimeSpan MeasureTime
        {
            get
            {
                return _injectionModel.MeasureTime;
            }
            set
            {
                if (_injectionModel.MeasureTime == value)
                {
                    return;
                }

                // Same increase check as MixTime, applied to the measure time.
                if (value > _injectionModel.MeasureTime)
                {
                    var totalMix = new TimeSpan();
                    for (var i = 0; i < _injectionModel.LoopCount; i++)
                        totalMix += value - _injectionModel.MeasureTime;

                    if (!CanAddThisDuration(totalMix))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        return;
                    }
                }
                _injectionModel.MeasureTime = value;
                RefreshCommands();
                RaisePropertyChanged(() => MeasureTime);
                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }

        public int MeasurementCycleCount
        {
            get
            {
                return _injectionModel.LoopCount;
            }
            set
            {
                if (_injectionModel.LoopCount == value)
                {
                    return;
                }

                // Values of 0 or less, or above MaxCycleCount, are ignored without any dialog.
                if (value <= 0 || value > MaxCycleCount)
                {
                    return;
                }

                // Growing adds whole cycles: going from 2 to 5 cycles with 2 minutes mix, 1 minute
                // wait and 3 minutes measure asks for 3 × 6 = 18 minutes. Shrinking is not
                // checked.
                if (value > _injectionModel.LoopCount)
                {
                    var totalMix = new TimeSpan();
                    for (var i = 0; i < value - _injectionModel.LoopCount; i++)
                        totalMix += _injectionModel.MixTime + _injectionModel.MeasureTime + _injectionModel.WaitTime;

                    if (!CanAddThisDuration(totalMix))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        return;
                    }
                }

                _injectionModel.LoopCount = value;
                RefreshCommands();
                RaisePropertyChanged(() => MeasurementCycleCount);
                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }

        public override string Description
        {
            get
            {
                // Joins associated port locations, each followed by a comma, then trims the last
                // comma, e.g. two ports give "X,Y"; with no ports the string stays empty.
                var portStr = AssociatedPorts.Aggregate("", (current, portInfoViewModel) => current + portInfoViewModel.PortLocation.ToString() + ",");
                if (!string.IsNullOrWhiteSpace(portStr))
                {
                    portStr = portStr.Substring(0, portStr.Length - 1);
                }

                if (MeasureAfterInjection)
                {
                    // The TimeSpan values appear in their default format, e.g. 3 minutes as
                    // 00:03:00, before the word "minutes".
                    return string.Format("Inject port(s) {0} then mix for {1} minutes, then wait {2} minutes, then measure for {3} minutes. Repeat mix, wait, measure cylce {4} times.", portStr, MixTime, WaitTime, MeasureTime, MeasurementCycleCount);
                }

                // With measurement off, only the injected ports are listed.
                return string.Format("Inject port(s) {0}.", portStr);
            }
        }

        public bool IsCycleEditorExpanded
        {
            get
            {
                return _isCycleEditorExpanded;
            }
            set
            {
                _isCycleEditorExpanded = value;
                RaisePropertyChanged(() => IsCycleEditorExpanded);
            }
        }

        /// <summary>
        /// Unlike GetDataErrorInfo, this checks against the instrument's recommended minimums,
        /// looked up again on every call, and returns an empty string for every column when no
        /// instrument type matches the assay.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                var errorString = string.Empty; 

                var locator = CommonServiceLocator.ServiceLocator.Current.GetInstance<IAppAndInstrumentLocator>();
                IInstrumentType instrument = null;

                foreach (var instrumentType in locator.Instruments)
                {
                    if (instrumentType.Id == Assay.Instrument)
                    {
                        instrument = instrumentType;
                        break;
                    }
                }

                if (instrument == null)
                    return errorString;

                var minMixTimeInMinutes = instrument.RecommendedMinMixTime.TotalMinutes;
                var minMeasureTimeInMinutes = instrument.RecommendedMinMeasureTime.TotalMinutes;

                switch (columnName)
                {
                    case "MeasurementCycleCount":
                        if (MeasurementCycleCount <= 0)
                        {
                            errorString = "MeasurementCycleCount must be greater than 0";
                        }
                        break;
                    case "MeasureTime":
                        // Compared in minutes, with two-decimal messages, e.g. a 2.5-minute
                        // recommendation reads "2.50 minutes".
                        if (MeasureTime.TotalMinutes < minMeasureTimeInMinutes)
                        {
                            errorString = "MeasureTime must be greater than " + minMeasureTimeInMinutes.ToString("F2") + " minutes";
                        }
                        break;
                    case "MixTime":
                        if (MixTime.TotalMinutes < minMixTimeInMinutes)
                        {
                            errorString = "MixTime must be greater than " + minMixTimeInMinutes.ToString("F2") + " minutes";
                        }
                        break;
                }

                return errorString;
            }
        }

        #endregion
    }
}
