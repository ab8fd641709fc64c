/*
 * View-model base for one instruction in an assay protocol. It wraps an IInstructionBase and
 * writes name, position, lock and enable flags straight through to it. It also exposes relay
 * commands whose availability depends on security permissions and those flags. At run time a
 * background-thread ProtocolItemChangeEvent_BG subscription decides whether a reported step
 * belongs to this instruction, sets IsActiveAndRunning, and calls SetCurrentStatus to build the
 * status text and the expected length in NumberOfProtocolSteps. A one-second timer then moves
 * CurrentProtocolStep forward by the minutes elapsed since that event, until the expected length
 * is reached. The timer is created in InitializeEvents, so paths that start or stop it rely on
 * that call having run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Timers;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace Xfe.View.Base.ViewModel.Protocol
{
    /// <summary>
    /// Abstract base for protocol instruction view-models; subclasses may override the Can* checks,
    /// Execute* actions, Duration, Description, Refresh and RefreshCommands.
    /// </summary>
    public abstract class ProtocolInstructionBaseViewModel : AssayBaseViewModel, IInstructionViewModel, IDisposable
    {
        /// <summary>
        /// Created in InitializeEvents with a 1000 ms interval; started by
        /// OnProtocolItemChangeEvent and stopped when progress reaches NumberOfProtocolSteps or
        /// calibration begins.
        /// </summary>
        private Timer _progressTimer;
        /// <summary>
        /// Reset on each accepted protocol change event; OnProgressTimerElapsed measures progress
        /// from this moment.
        /// </summary>
        private DateTime _startTime;
        protected ProtocolInstructionBaseViewModel(IXfeAssay IXfeAssay, InstructionBase instruction) : base(IXfeAssay)
        {
            // Instruction must be assigned before IsEnabled is set below, because IsEnabled reads
            // and writes Instruction.IsEnabled.
            Instruction = instruction;

            _columnPosition = instruction.Position;
            ItemWidth = 185;

            Commands = new ObservableCollection<ICommandViewModelBase>();
            CloseItemCommand = new RelayCommand(ExecuteCloseItem, CanCloseItem);
            StartEditCommand = new RelayCommand(ExecuteEditItem, CanEditItem);
            CommitEditCommand = new RelayCommand(ExecuteCommitEdit, CanCommitEdit);
            EnableInstructionCommand = new RelayCommand(ExecuteEnableInstruction, CanEnableInstruction);
            EditInstructionCommand = new RelayCommand(ExecuteEditInstruction, CanEditInstruction);
            ModifyInstructionCommand = new RelayCommand(ExecuteModifyInstruction, CanModifyInstruction);
            // Commands are created above this line because the IsEnabled setter calls
            // UpdateCommands when the instruction was disabled, and UpdateCommands raises
            // CanExecuteChanged on those commands.
            IsEnabled = true;
            IsDuplicable = true;

            // The hour limit is read once here; later changes to the instrument setting are not
            // reflected in AssayDurationLimit.
            int limit = assayInstrument.AssayDurationLimitInHours;
            _assayDuratonLimit = limit;

            _pauseBeforeCycles = new List<int>();
            _equilibrateAfterPauses = new List<bool>();
            _pauseTimes = new List<int>();
        }

        /// <summary>
        /// Copy constructor: the new view-model shares the same Instruction object with obj rather
        /// than a copy, so edits through either affect both, while the pause lists start empty.
        /// </summary>
        protected ProtocolInstructionBaseViewModel(ProtocolInstructionBaseViewModel obj) : base(obj.Assay)
        {
            Instruction = obj.Instruction;
            _columnPosition = obj.Instruction.Position;
            ItemWidth = 185;

            Commands = new ObservableCollection<ICommandViewModelBase>();
            CloseItemCommand = new RelayCommand(ExecuteCloseItem, CanCloseItem);
            StartEditCommand = new RelayCommand(ExecuteEditItem, CanEditItem);
            CommitEditCommand = new RelayCommand(ExecuteCommitEdit, CanCommitEdit);
            EnableInstructionCommand = new RelayCommand(ExecuteEnableInstruction, CanEnableInstruction);
            EditInstructionCommand = new RelayCommand(ExecuteEditInstruction, CanEditInstruction);
            ModifyInstructionCommand = new RelayCommand(ExecuteModifyInstruction, CanModifyInstruction);
            // Because Instruction is shared, this usually equals the current value and the setter
            // returns without raising notifications.
            IsEnabled = obj.IsEnabled;
            IsDuplicable = true;

            int limit = assayInstrument.AssayDurationLimitInHours;
            _assayDuratonLimit = limit;

            _pauseBeforeCycles = new List<int>();
            _equilibrateAfterPauses = new List<bool>();
            _pauseTimes = new List<int>();
        }

        /// <summary>
        /// Virtual so derived view-models can report a different index; by default it is the
        /// instruction's Position.
        /// </summary>
        public virtual int ChildIndex
        {
            get { return Instruction.Position; }
        }

        #region Properties
        private int _assayDuratonLimit;
        public int AssayDurationLimit { get { return _assayDuratonLimit; } }

        /// <summary>
        /// Built from AssayDurationLimit on each read, e.g. a limit of 24 gives "... The maximum
        /// total time for an assay is 24 hours."
        /// </summary>
        public string DurationErrorString { get { return "This step cannot be added to the Instrument Protocol. " + "The maximum total time for an assay is " + AssayDurationLimit.ToString() + " hours."; } }
        /// <summary>
        /// Elapsed protocol time at the end of this instruction, in protocol order.
        /// </summary>
        public TimeSpan EndTime
        {
            get
            {
                TimeSpan Total = new TimeSpan();
                if (Assay != null)
                {
                    // Sums durations in list order up to and including the instruction whose
                    // Position equals this one. For example, durations of 10, 20 and 30 min with
                    // this at the second gives 30 min. If no position matches, all durations are
                    // summed.
                    foreach (InstructionBase w in Assay.Protocol.Instructions)
                    {
                        Total += AssayHelper.GetTotalDuration(w);
                        if (w.Position == this.Position)
                            break;
                    }
                }
                return Total;
            }
        }

        /// <summary>
        /// Check to see if additional duration can fit in the Protocol 
        /// </summary>
        /// <param name="duration"></param>
        /// <returns>Return true if duration can be added to the Protocol; false otherwise</returns>
        public bool CanAddThisDuration(TimeSpan duration)
        {
            // Total of the whole protocol as it stands, before the candidate duration is added.
            var totalProtocolDuration = AssayHelper.GetAssayTotalTimeDuration(Assay);

            totalProtocolDuration += duration;

            // The check is strictly greater-than, so a total exactly at the limit is allowed: with
            // a 24 h limit and 20 h planned, adding 4 h returns true and adding 5 h returns false.
            if (totalProtocolDuration.TotalHours > AssayDurationLimit)
                return false;

            return true;
        }

        public double ItemWidth { get; set; }

        private int _editWidth = 250;
        public int EditWidth
        {
            get { return _editWidth; }
            set
            {
                _editWidth = value;
                RaisePropertyChanged(() => EditWidth);
            }
        }
        #endregion

        #region Event Helpers
        /// <summary>
        /// Prepares the progress timer and subscribes to protocol changes, then lets the base class
        /// do its own setup. A failure is passed to ExceptionHelper rather than thrown.
        /// </summary>
        protected override void InitializeEvents()
        {
            try
            {
                // The timer is not started here; AutoReset is left at its default of true, so once
                // started it fires every second until Stop is called.
                _progressTimer = new Timer
                {
                    Interval = 1000
                };
                _progressTimer.Elapsed += OnProgressTimerElapsed;
                // Handler runs on a background thread, so property changes raised from it come
                // from a non-UI thread.
                EventAggregator.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(OnProtocolItemChangeEvent, ThreadOption.BackgroundThread);
                base.InitializeEvents();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Exceptions from base disposal are handled here so that disposing never throws to the
        /// caller.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region IInstructionViewModel

        /// <summary>
        /// Get the Instruction Object associated with this ViewModel
        /// </summary>
        public IInstructionBase Instruction { get; protected set; }

        /// <summary>
        /// Explicit interface member that forwards to the Icon property.
        /// </summary>
        string IInstructionViewModel.Icon
        {
            get { return (Icon); }
            set { Icon = value; }
        }

        /// <summary>
        /// Detaches the elapsed handler so timer ticks no longer update CurrentProtocolStep; the
        /// timer object itself is kept.
        /// </summary>
        void IInstructionViewModel.Deactivate()
        {
            try
            {
                if (_progressTimer != null)
                {
                    _progressTimer.Elapsed -= OnProgressTimerElapsed;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Return the instruction duration.
        /// </summary>
        public virtual TimeSpan Duration
        {
            // Duration of this instruction alone, as computed by AssayHelper; EndTime uses the
            // same helper for each instruction.
            get { return AssayHelper.GetTotalDuration(Instruction); }
        }

        /// <summary>
        /// Empty hook for derived view-models.
        /// </summary>
        public virtual void Refresh()
        {

        }

        /// <summary>
        /// Empty hook for derived view-models.
        /// </summary>
        public virtual void RefreshCommands()
        {

        }

        /// <summary>
        /// Set by ExecuteModifyInstruction; separate from IsEditing, which the start/commit edit
        /// commands toggle.
        /// </summary>
        private bool _isInEditMode;
        public bool IsInEditMode
        {
            get { return _isInEditMode; }
            set
            {
                if (_isInEditMode == value)
                    return;
                _isInEditMode = value;
                RaisePropertyChanged(() => IsInEditMode);
            }
        }

        /// <summary>
        /// True while the reported running step belongs to this instruction and is one of the
        /// active sub-operations listed in OnProtocolItemChangeEvent.
        /// </summary>
        private bool _isActiveAndRunning;
        public bool IsActiveAndRunning
        {
            get { return _isActiveAndRunning; }
            set
            {
                if (_isActiveAndRunning == value)
                    return;
                _isActiveAndRunning = value;
                RaisePropertyChanged(() => IsActiveAndRunning);
            }
        }

        /// <summary>
        /// CanModifyInstruction returns false once this is true.
        /// </summary>
        public bool IsComplete
        {
            get { return _isComplete; }
            set
            {
                if (_isComplete == value)
                    return;
                _isComplete = value;
                RaisePropertyChanged(() => IsComplete);
            }
        }

        private bool _isComplete;
        /// <summary>
        /// Expected length of the current sub-operation, used as the progress maximum. It is in
        /// minutes for the timed cases, and OnProgressTimerElapsed compares it against elapsed
        /// minutes.
        /// </summary>
        public double NumberOfProtocolSteps
        {
            get { return _numberOfProtocolSteps; }
            set
            {
                // double.Epsilon is the smallest positive double, so notification is skipped only
                // when the two values are equal.
                if (Math.Abs(_numberOfProtocolSteps - value) < double.Epsilon)
                    return;
                _numberOfProtocolSteps = value;
                RaisePropertyChanged(() => NumberOfProtocolSteps);
            }
        }
        private double _numberOfProtocolSteps;

        /// <summary>
        /// Progress value in elapsed minutes, advanced by the timer and reset to 0 when a new step
        /// starts.
        /// </summary>
        public double CurrentProtocolStep
        {
            get { return _currentProtocolStep; }
            set
            {
                if (Math.Abs(_currentProtocolStep - value) < double.Epsilon)
                    return;
                _currentProtocolStep = value;
                RaisePropertyChanged(() => CurrentProtocolStep);
            }
        }

        private double _currentProtocolStep;

        /// <summary>
        /// The getter reads Instruction.Position, and the setter writes through to it.
        /// </summary>
        public int Position
        {
            get { return Instruction.Position; }
            set
            {
                // _columnPosition is updated even when Position itself is unchanged, which keeps
                // ColumnPosition in step with the last assigned value.
                _columnPosition = value;
                if (Instruction.Position == value)
                    return;
                Instruction.Position = value;
                RaisePropertyChanged(() => Position);
            }
        }

        private decimal _columnPosition;
        /// <summary>
        /// Setter raises no change notification.
        /// </summary>
        public decimal ColumnPosition { get { return _columnPosition; } set { if (_columnPosition == value) return; _columnPosition = value; } }

        /// <summary>
        /// Each limit below comes from the instrument when one is available and otherwise uses a
        /// fixed fallback: here 3 cycles, with a 1 to 99 range.
        /// </summary>
        public int DefaultCycleCount => assayInstrument?.DefaultCycleCount ?? 3;

        public int MinCycleCount => assayInstrument?.MinCycleCount ?? 1;

        public int MaxCycleCount => assayInstrument?.MaxCycleCount ?? 99;

        /// <summary>
        /// Fallback 180 s is 3 minutes.
        /// </summary>
        public TimeSpan DefaultWaitTime => assayInstrument?.DefaultWaitTime ?? TimeSpan.FromSeconds(180);

        public TimeSpan MinWaitTime => assayInstrument?.MinWaitTime ?? TimeSpan.FromSeconds(0);

        /// <summary>
        /// Fallback 43200 s is 12 hours; the mix and measure maxima below use the same value.
        /// </summary>
        public TimeSpan MaxWaitTime => assayInstrument?.MaxWaitTime ?? TimeSpan.FromSeconds(43200);

        public TimeSpan DefaultMixTime => assayInstrument?.DefaultMixTime ?? TimeSpan.FromSeconds(180);
        public TimeSpan MinMixTime => assayInstrument?.MinMixTime ?? TimeSpan.FromSeconds(0);
        public TimeSpan MaxMixTime => assayInstrument?.MaxMixTime ?? TimeSpan.FromSeconds(43200);

        public TimeSpan DefaultMeasureTime => assayInstrument?.DefaultMeasureTime ?? TimeSpan.FromSeconds(180);

        public TimeSpan MinMeasureTime => assayInstrument?.MinMeasureTime ?? TimeSpan.FromSeconds(0);

        public TimeSpan MaxMeasureTime => assayInstrument?.MaxMeasureTime ?? TimeSpan.FromSeconds(43200);
       
        /// <summary>
        /// Not set anywhere in this class.
        /// </summary>
        private bool _isEditable;
        public bool IsEditable
        {
            get { return _isEditable; }
            set
            {
                if (_isEditable == value)
                    return;
                _isEditable = value;
                RaisePropertyChanged(() => IsEditable);
            }
        }

        private bool _isDuplicable;
        public bool IsDuplicable
        {
            get { return _isDuplicable; }
            set
            {
                if (_isDuplicable == value)
                    return;
                _isDuplicable = value;
                RaisePropertyChanged(() => IsDuplicable);
            }
        }

        private bool _isEditing;
        public bool IsEditing
        {
            get { return _isEditing; }
            set
            {
                if (_isEditing == value)
                    return;
                _isEditing = value;
                RaisePropertyChanged(() => IsEditing);
            }
        }


        /// <summary>
        /// The current state of the instruction that is running, reported by the Server
        /// </summary>
        private string _currentStatus;
        /// <summary>
        /// Text shown for the running sub-operation; each change is written to the trace log.
        /// </summary>
        public string CurrentStatus
        {
            get { return _currentStatus; }
            set
            {
                if (_currentStatus == value)
                    return;
                _currentStatus = value;
                RaisePropertyChanged(() => CurrentStatus);


                TraceHelper.WriteInfo("CurrentStatus; Set " + CurrentStatus);
            }
        }

        /// <summary>
        /// Sets CurrentOperation, CurrentCycle, CycleCount, NumberOfProtocolSteps and CurrentStatus
        /// from a reported step. protocolIndex is matched against instruction Position values, and
        /// loop is the zero-based cycle or command index.
        /// </summary>
        public void SetCurrentStatus(int loop, int protocolIndex, ProtocolSubInstruction instruction, int EstimateDuration = 0)
        {
            try
            {
                // Returns quietly when there is no protocol, or when protocolIndex exceeds the
                // instruction count.
                if (Assay == null || Assay.Protocol == null || Assay.Protocol.Instructions == null ||
                    Assay.Protocol.Instructions.Count < protocolIndex)
                    return;
                // First throws when no instruction has this Position; the catch below then ends
                // the method without changing the status.
                InstructionBase instr = Assay.Protocol.Instructions.First(i => i.Position == protocolIndex);

                if (instr is MeasurementPeriod)
                {
                    var mp = instr as MeasurementPeriod;
                    // loop is zero-based, so loop 0 is shown as cycle 1; CycleCount is assigned
                    // through its setter and so is clamped to the min/max cycle range.
                    CurrentCycle = loop + 1;
                    CurrentOperation = instruction;
                    CycleCount = mp.LoopCount;
                    switch (instruction)
                    {
                        case ProtocolSubInstruction.Mixing:
                            NumberOfProtocolSteps = mp.MixTime.TotalMinutes;
                            // The enum name is used as the label, e.g. "Mixing: Cycle 1 of 3".
                            CurrentStatus = $@"{CurrentOperation}: Cycle {CurrentCycle} of {CycleCount}";
                            break;
                        case ProtocolSubInstruction.Incubating:
                            NumberOfProtocolSteps = mp.WaitTime.TotalMinutes;
                            CurrentStatus = $@"{CurrentOperation}: Cycle {CurrentCycle} of {CycleCount}";
                            break;
                        case ProtocolSubInstruction.Measuring:
                            NumberOfProtocolSteps = mp.MeasureTime.TotalMinutes;
                            CurrentStatus = $@"{CurrentOperation}: Cycle {CurrentCycle} of {CycleCount}";
                            break;
                        case ProtocolSubInstruction.Equilibrating:
                            // Whole-period estimate, e.g. LoopCount 3 with wait 2, mix 1 and
                            // measure 1 min gives 3 × 4 = 12, shown as "Equilibrate: 12 min".
                            NumberOfProtocolSteps =
                                mp.LoopCount * (mp.WaitTime.TotalMinutes + mp.MixTime.TotalMinutes +
                                                 mp.MeasureTime.TotalMinutes);
                            CurrentStatus = $@"Equilibrate: {NumberOfProtocolSteps} min";
                            break;
                        case ProtocolSubInstruction.Stabilizing:
                            // EstimateDuration comes from the event; the timer compares it as
                            // minutes.
                            NumberOfProtocolSteps = EstimateDuration;
                            CurrentStatus = "Stabilization";
                            break;
                        case ProtocolSubInstruction.CoarseCalibrating:
                            // Calibration progress is not timer-driven, so the timer is stopped
                            // and progress is reset to 0. This requires InitializeEvents to have
                            // created the timer; otherwise the exception is caught below.
                            _progressTimer.Stop();
                            NumberOfProtocolSteps = EstimateDuration;
                            CurrentProtocolStep = 0;

                            CurrentStatus = "Coarse Calibration";
                            break;
                        case ProtocolSubInstruction.FluorescenceDarkCalibrating:
                            _progressTimer.Stop();
                            NumberOfProtocolSteps = EstimateDuration;
                            CurrentProtocolStep = 0;
                            CurrentStatus = "Dark Offset Calibration";
                            break;
                        case ProtocolSubInstruction.FineCalibrating:
                            // No Stop call here; OnProtocolItemChangeEvent simply does not start
                            // the timer for this case.
                            NumberOfProtocolSteps = EstimateDuration;
                            CurrentProtocolStep = 0;
                            CurrentStatus = "Fine Calibration";
                            break;
                        case ProtocolSubInstruction.FineRefGaincalibrating:
                            NumberOfProtocolSteps = EstimateDuration;
                            CurrentProtocolStep = 0;
                            CurrentStatus = "Ref. Gain Calibration";
                            break;
                        case ProtocolSubInstruction.EndEquilibrate:
                            // End markers clear the progress maximum and the status text.
                            NumberOfProtocolSteps = 0;
                            CurrentStatus = "";
                            break;
                        case ProtocolSubInstruction.EndMeasurement:
                            NumberOfProtocolSteps = 0;
                            CurrentStatus = "";
                            break;
                        case ProtocolSubInstruction.UserPausing:
                            // Only the status text changes; the progress values keep their
                            // previous state.
                            CurrentStatus = "Pause...";
                            break;
                        default:
                            break;
                    }
                }
                // For custom cycles, loop indexes the instrument command list rather than a
                // measurement cycle.
                if (instr is CustomCycleInstruction)
                {
                    var cci = instr as CustomCycleInstruction;
                    CurrentOperation = instruction;
                    // The discarded index read makes an out-of-range loop fail here when the
                    // indexer throws, before any status is written.
                    _ = cci.InstrumentCommands[loop];
                    TimeSpan duration = TimeSpan.FromMinutes(0);
                    // The progress maximum is the sum of all command durations, e.g. commands of
                    // 2, 5 and 3 min give 10.
                    foreach (InstrumentCommandBase command in cci.InstrumentCommands)
                    {
                        duration = duration.Add(TimeSpan.FromMinutes(command.Duration.TotalMinutes));
                    }
                    NumberOfProtocolSteps = duration.TotalMinutes;
                    // E.g. loop 1 with three commands gives "Command  2 of 3: " followed by the
                    // operation name.
                    CurrentStatus = $@"Command  {loop + 1} of {cci.InstrumentCommands.Count}: {CurrentOperation}";
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
 
        /// <summary>
        /// Changing the operation also re-notifies EndTime and TotalProtocolTime so bound time
        /// displays are recomputed.
        /// </summary>
        public ProtocolSubInstruction CurrentOperation
        {
            get { return _currentOperation; }
            set
            {
                if (_currentOperation == value)
                    return;
                _currentOperation = value;
                RaisePropertyChanged(() => CurrentOperation);
                RaisePropertyChanged(() => EndTime);
                RaisePropertyChanged(() => TotalProtocolTime);
            }
        }
        private ProtocolSubInstruction _currentOperation;

        public int CurrentCycle
        {
            get { return _currentCycle; }
            set
            {
                if (_currentCycle == value)
                    return;
                _currentCycle = value;
                RaisePropertyChanged(() => CurrentCycle);
            }
        }
        private int _currentCycle;

        /// <summary>
        /// Clamped to the min/max range before it is stored, e.g. 0 becomes 1 and 150 becomes 99
        /// with the fallback limits. Notifications are raised even when the stored value does not
        /// change.
        /// </summary>
        public int CycleCount
        {
            get { return _cycleCount; }
            set
            {
                if (value < MinCycleCount)
                    value = MinCycleCount;
                else if (value > MaxCycleCount)
                    value = MaxCycleCount;
                _cycleCount = value;
                RaisePropertyChanged(() => CycleCount);
                RaisePropertyChanged(() => Description);
            }
        }
        private int _cycleCount;

        //for pause for user intervention
        //Number of cycles of instructions that should be completed before each pause
        private List<int> _pauseBeforeCycles;
        /// <summary>
        /// Parallel to PauseBeforeCycles by index.
        /// </summary>
        private List<int> _pauseTimes;
        /// <summary>
        /// Parallel to PauseBeforeCycles by index: entry n applies to the nth pause.
        /// </summary>
        private List<bool> _equilibrateAfterPauses;
        /// <summary>
        /// Appends the cycle only if it is not already present, so the list keeps insertion order
        /// and no duplicates. The parallel lists are not extended here.
        /// </summary>
        public void InsertPause(int cycle)
        {
            if (!PauseBeforeCycles.Contains(cycle))
                PauseBeforeCycles.Add(cycle);
        }
        /// <summary>
        /// Finds the index of cycle in PauseBeforeCycles and clears the same index in
        /// EquilibrateAfterPauses. For example, pauses [2, 5] and cycle 5 give index 1.
        /// EquilibrateAfterPauses must hold at least that many entries, or the List indexer throws.
        /// </summary>
        public void RemoveEquilibrateInPause(int cycle)
        {
            if (!PauseBeforeCycles.Contains(cycle))
                return;
            int counter = 0;
            foreach (int i in PauseBeforeCycles)
            {
                if (i == cycle)
                    break;
                counter++;
            }
            EquilibrateAfterPauses[counter] = false;
        }
        /// <summary>
        /// The setter compares references, so assigning the same list instance raises nothing, and
        /// editing the list in place raises nothing either; the same applies to the other two list
        /// properties.
        /// </summary>
        public List<int> PauseBeforeCycles
        {
            get { return _pauseBeforeCycles; }
            set
            {
                if (_pauseBeforeCycles == value)
                    return;
                _pauseBeforeCycles = value;
                RaisePropertyChanged(() => PauseBeforeCycles);
            }
        }

        public List<int> PauseTimes
        {
            get { return _pauseTimes; }
            set
            {
                if (_pauseTimes == value)
                    return;
                _pauseTimes = value;
                RaisePropertyChanged(() => PauseTimes);
            }
        }

        //Whether the instrument should automatically equilibrate after the
        //user intervention pause
        public List<bool> EquilibrateAfterPauses
        {
            get { return _equilibrateAfterPauses; }
            set
            {
                if (_equilibrateAfterPauses == value)
                    return;
                _equilibrateAfterPauses = value;
                RaisePropertyChanged(() => EquilibrateAfterPauses);
            }
        }
        /// <summary>
        /// The name associated with this instruction. Name should be unique within an assay.
        /// </summary>
        public string InstructionName
        {
            // The getter and setter read and write the instruction's own name; a change also
            // re-notifies Description, whose default is this name.
            get { return Instruction.InstructionName; }
            set
            {
                if (Instruction.InstructionName == value)
                    return;
                Instruction.InstructionName = value;
                RaisePropertyChanged(() => InstructionName);
                RaisePropertyChanged(() => Description);
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Runs on a timer thread once per second. CurrentProtocolStep becomes the whole minutes
        /// and fractions since _startTime, e.g. 1.5 after 90 s. Ticks stop once that reaches
        /// NumberOfProtocolSteps, leaving the last value just below it.
        /// </summary>
        private void OnProgressTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                var currentTime = DateTime.Now - _startTime;
                if (NumberOfProtocolSteps <= currentTime.TotalMinutes)
                {
                    _progressTimer.Stop();
                    return;
                }

                CurrentProtocolStep = currentTime.TotalMinutes;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Decides whether the reported step belongs to this instruction, updates
        /// IsActiveAndRunning and the status, and restarts progress. A null event marks this
        /// instruction as not running.
        /// </summary>
        private void OnProtocolItemChangeEvent(ProtocolItemChange obj)
        {
            try
            {
                if (obj == null)
                {
                    IsActiveAndRunning = false;
                    TraceHelper.WriteWarning("OnProtocolItemChangeEvent; Protocol Step: Invalid");
                    return;
                }

                // Events for another assay file are ignored and leave the current state untouched.
                if (obj.AssayFileName != Assay.FileName)
                {
                    return;
                }
                TraceHelper.WriteDebug("Protocol Idx: {0} Loop Count: {1} Step: {2}", obj.Instruction, obj.LoopStatus, obj.ProtocolIndex);

                int currentInstruction = obj.Instruction;

                InstructionBase firstInstruction = Assay.Protocol.Instructions.ElementAt(0);
                // Because && binds tighter than ||, this matches in two ways: first, a position
                // match with any sub-operation other than Equilibrating or Idling; second,
                // Equilibrating or Idling on a CalibrationInstruction regardless of the reported
                // position.
                if (Position == currentInstruction &&
                    obj.ProtocolIndex != ProtocolSubInstruction.Equilibrating && obj.ProtocolIndex != ProtocolSubInstruction.Idling

                    ||
                     ((obj.ProtocolIndex == ProtocolSubInstruction.Equilibrating) && (Instruction is CalibrationInstruction)
                     || (obj.ProtocolIndex == ProtocolSubInstruction.Idling) && (Instruction is CalibrationInstruction)))
                {
                    // Only these sub-operations count as running; any other, such as
                    // EndMeasurement or UserPausing, leaves this instruction inactive, and
                    // SetCurrentStatus is not called for it from here.
                    IsActiveAndRunning = obj.ProtocolIndex == ProtocolSubInstruction.Mixing ||
                                         obj.ProtocolIndex == ProtocolSubInstruction.Measuring ||
                                         obj.ProtocolIndex == ProtocolSubInstruction.Incubating ||
                                         obj.ProtocolIndex == ProtocolSubInstruction.Stabilizing ||
                                         obj.ProtocolIndex == ProtocolSubInstruction.Idling ||
                                         obj.ProtocolIndex == ProtocolSubInstruction.Equilibrating ||
                                         obj.ProtocolIndex == ProtocolSubInstruction.CoarseCalibrating ||
                                         obj.ProtocolIndex == ProtocolSubInstruction.FineCalibrating ||
                                         obj.ProtocolIndex == ProtocolSubInstruction.FineRefGaincalibrating||
                                         obj.ProtocolIndex == ProtocolSubInstruction.FluorescenceDarkCalibrating;

                    // Progress restarts from zero on every accepted event, even when the
                    // sub-operation repeats.
                    _startTime = DateTime.Now;
                    CurrentProtocolStep = 0;
                    if (IsActiveAndRunning)
                    {
                        // This view-model's own Position is passed, not obj.Instruction; the two
                        // differ in the calibration match above.
                        SetCurrentStatus(obj.LoopStatus, Position, obj.ProtocolIndex, obj.EstimateDuration);

                        // The four calibration kinds show progress from EstimateDuration without
                        // the timer, so it is started only for the timed sub-operations.
                        if (obj.ProtocolIndex != ProtocolSubInstruction.CoarseCalibrating &&
                            obj.ProtocolIndex != ProtocolSubInstruction.FineCalibrating&&
                            obj.ProtocolIndex != ProtocolSubInstruction.FluorescenceDarkCalibrating &&
                            obj.ProtocolIndex != ProtocolSubInstruction.FineRefGaincalibrating)
                        {
                            _progressTimer.Start();
                        }
                    }
                }
                else
                {
                    IsActiveAndRunning = false;
                }
                // Raised for matched and unmatched events alike, so every instruction's end time
                // refreshes as the run advances.
                RaisePropertyChanged(() => EndTime);
                RaisePropertyChanged(() => TotalProtocolTime);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Re-queries CanExecute for the close, start-edit, enable and edit commands after the base
        /// refresh; the IsLocked and IsEnabled setters call this.
        /// </summary>
        public override void UpdateCommands()
        {
            base.UpdateCommands();

            CloseItemCommand.OnCanExecuteChanged();
            StartEditCommand.OnCanExecuteChanged();
            EnableInstructionCommand.OnCanExecuteChanged();
            EditInstructionCommand.OnCanExecuteChanged();
        }

        public RelayCommand StartEditCommand { get; private set; }
        /// <summary>
        /// Always true unless overridden.
        /// </summary>
        public virtual bool CanEditItem(object arg)
        {
            var retVal = false;
            try
            {
                retVal = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }
        public void ExecuteEditItem(object arg)
        {
            IsEditing = true;
        }

        public RelayCommand CommitEditCommand { get; private set; }

        /// <summary>
        /// Always true unless overridden.
        /// </summary>
        public virtual bool CanCommitEdit(object arg)
        {
            var retVal = false;
            try
            {
                retVal = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        public void ExecuteCommitEdit(object arg)
        {
            IsEditing = false;
        }
        public RelayCommand CloseItemCommand { get; private set; }

        /// <summary>
        /// Closing requires the CanEditTests permission; with no security service it stays
        /// disabled.
        /// </summary>
        public virtual bool CanCloseItem(object arg)
        {
            var retVal = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanEditTests))
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        public virtual void ExecuteCloseItem(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteCloseItem;");
                // Removes this view-model's instruction from the protocol; if Assay is null
                // nothing happens.
                Assay?.Protocol.Instructions.Remove(Instruction as InstructionBase);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand EnableInstructionCommand { get; private set; }
        /// <summary>
        /// Requires the CanEnableProtocolItem permission and an unlocked instruction.
        /// </summary>
        public virtual bool CanEnableInstruction(object arg)
        {
            var retVal = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanEnableProtocolItem) && !IsLocked)
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }
        /// <summary>
        /// Toggles the view-model passed as the command argument, which need not be this one. Any
        /// other argument only refreshes the commands.
        /// </summary>
        public virtual void ExecuteEnableInstruction(object arg)
        {
            try
            {
                var vm = arg as ProtocolInstructionBaseViewModel;
                if (vm != null)
                {
                    vm.IsEnabled = !vm.IsEnabled;
                }
                UpdateCommands();
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        public RelayCommand EditInstructionCommand { get; private set; }
        /// <summary>
        /// Requires the CanEditProtocolItem permission, an unlocked instruction and IsEnabled, so
        /// disabling an instruction also disables its editor.
        /// </summary>
        public virtual bool CanEditInstruction(object arg)
        {
            var retVal = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanEditProtocolItem) && !IsLocked && IsEnabled)
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }
        public virtual void ExecuteEditInstruction(object arg)
        {
            try
            {

                // Opens the protocol editor with this view-model as its context; any result other
                // than true, including null, shows the message box.
                var result = DialogService.LaunchDialog<IProtocolEditorWindow>(this);

                if (result != true)
                {
                    System.Windows.MessageBox.Show("N/A");
                }
                // Raised whatever the dialog result, since the editor may have changed what
                // Description shows.
                RaisePropertyChanged(() => Description);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }


        public RelayCommand ModifyInstructionCommand { get; private set; }
        /// <summary>
        /// The getter and setter read and write Instruction.IsLocked; a change refreshes the
        /// commands because enable and edit availability depend on it.
        /// </summary>
        public bool IsLocked
        {
            get => Instruction.IsLocked;
            set
            {
                if (Instruction.IsLocked == value) return;
                Instruction.IsLocked = value;
                RaisePropertyChanged(() => IsLocked);
                UpdateCommands();
            }
        }
        public bool IsHidden => Instruction.IsHidden;

        /// <summary>
        /// The getter and setter read and write Instruction.IsEnabled; a change refreshes the
        /// commands because edit availability depends on it.
        /// </summary>
        public bool IsEnabled
        {
            get => Instruction.IsEnabled;
            set
            {
                if (Instruction.IsEnabled == value) return;
                Instruction.IsEnabled = value;
                RaisePropertyChanged(() => IsEnabled);
                UpdateCommands();
            }
        }

        public virtual string Description => InstructionName;
        /// <summary>
        /// Requires the CanModifyProtocolItem permission and an instruction that is not yet
        /// complete.
        /// </summary>
        public virtual bool CanModifyInstruction(object arg)
        {
            var retVal = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanModifyProtocolItem) && !IsComplete)
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Only switches IsInEditMode on; nothing in this class switches it back.
        /// </summary>
        public virtual void ExecuteModifyInstruction(object arg)
        {
            try
            {
                IsInEditMode = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        public ObservableCollection<ICommandViewModelBase> Commands { get; private set; }
        #endregion

    }
}
