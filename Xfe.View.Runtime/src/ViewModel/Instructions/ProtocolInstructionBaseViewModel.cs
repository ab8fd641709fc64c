/*
 * Shows one protocol instruction of an assay and its live run progress. Settings such as position,
 * name, enabled state and the pause lists write through to the wrapped instruction, while run
 * progress is kept here. Progress rests on _timingList, a list of cumulative minute boundaries
 * with one entry per timed sub-step (mix, wait, measure, pause, equilibrate or custom command)
 * after a leading 0. NumberOfProtocolSteps holds the total minutes and CurrentProtocolStep the
 * minutes reached. Run events arrive from the event aggregator on a background thread and are
 * filtered by assay file name and position; an accepted event resets the sub-step start time,
 * marks a new sub-step, starts a one-second timer and calls SetCurrentStatus, and each tick adds
 * the minutes since that start to the current sub-step's boundary. InsertPause,
 * RemoveEquilibrateInPause and the CycleCount setter keep the timing list in step with the pause
 * and cycle settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Timers;
using System.Windows;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;

using Xfe.View.Base.ViewModel;

namespace Xfe.View.Runtime.ViewModel.Instructions
{
    /// <summary>
    /// Base for the instruction view models. The concrete type of Instruction (measurement,
    /// injection, custom cycle or calibration) selects which timing and status branches run; for
    /// other types the pause lists are null and only the plain progress and name handling applies.
    /// </summary>
    public abstract class ProtocolInstructionBaseViewModel : AssayBaseViewModel, IInstructionViewModel, IDisposable
    {
        #region members

        /// <summary>
        /// Created in InitializeEvents, not in the constructor. SetCurrentStatus and the event
        /// handler start and stop it, so both depend on InitializeEvents having run first; a call
        /// before that throws inside their try blocks and the exception goes to ExceptionHelper.
        /// </summary>
        private Timer _progressTimer;

        /// <summary>
        /// Moment the latest accepted run event arrived. Each tick measures elapsed minutes from
        /// it, so progress within a sub-step restarts from zero at every accepted event.
        /// </summary>
        private DateTime _startTime;

        /// <summary>
        /// Set by the event handler when a timed sub-step begins. The next change of
        /// CurrentProtocolStep consumes it by moving _currentCommand to the next timing entry and
        /// taking that entry as the base.
        /// </summary>
        private bool _newCommand;

        /// <summary>
        /// Entry k is the minute at which timed sub-step k (zero-based) starts, which is also where
        /// sub-step k-1 ends. Example: two cycles of mix 1, wait 2 and measure 3 minutes give 0, 1,
        /// 3, 6, 7, 9, 12.
        /// </summary>
        private List<double> _timingList;

        /// <summary>
        /// Index into _timingList of the sub-step being timed. It is -1 until the first sub-step,
        /// so the first advance lands on entry 0 with a base of 0. A pause status also advances it.
        /// </summary>
        private int _currentCommand;

        /// <summary>
        /// Tracks whether Start was called on _progressTimer without a later Stop. The handler and
        /// SetCurrentStatus check it before starting the timer, and the handler recomputes
        /// IsActiveAndRunning only while it is false.
        /// </summary>
        private bool _timerRunning;

        /// <summary>
        /// Set when a pause status arrives, and cleared by the next Mix, Wait, Measure or
        /// Equilibrate status.
        /// </summary>
        private bool _pauseOccured;

        /// <summary>
        /// Time the latest pause status arrived.
        /// </summary>
        private DateTime _pauseStartTime;

        /// <summary>
        /// Sub-step kind of the previous event for this assay, whichever position that event named.
        /// The handler uses it to notice the first step after an equilibration.
        /// </summary>
        private ProtocolSubInstruction _previousIndex;

        /// <summary>
        /// Time this view model last handled an Equilibrate status. The handler measures the
        /// equilibration's real length from it.
        /// </summary>
        private DateTime _equilibrateStart;
        #endregion

        #region constructor/destructor

        /// <summary>
        /// Builds the timing list from the instruction. Measurement and injection instructions get
        /// their entries through the CycleCount setter, and custom cycles get one entry per command
        /// in the loop below.
        /// </summary>
        protected ProtocolInstructionBaseViewModel(IXfeAssay xfeAssay, InstructionBase instruction) : 
                base(xfeAssay)
        {
            // Instruction must be set before CycleCount is assigned below, because the setter
            // reads the instruction's phase times to extend the list.
            Instruction = instruction;
               // The list needs its leading 0 before anything is appended, since every new entry
               // adds to the last one.
               _timingList = new List<double>();
            // Starts before the first entry, so the first new sub-step moves it to 0.
            _currentCommand = -1;
            _timingList.Add(0);
            _timerRunning = false;
            _pauseOccured = false;
            _previousIndex = default(ProtocolSubInstruction);
            // Reset before CycleCount is assigned, so the setter's additions to the total start
            // from zero.
            NumberOfProtocolSteps = 0;
            
            if (Instruction is MeasurementInstruction)
            {
                
                // _cycleCount starts at 0, so this runs the setter's growing branch, clamped to at
                // most 99 cycles. Each cycle appends its mix, wait and measure boundaries and adds
                // its minutes to the total. Example: a loop count of 2 with mix 1, wait 2 and
                // measure 3 gives 0, 1, 3, 6, 7, 9, 12 and a total of 12.
                CycleCount = ((Instruction as MeasurementInstruction).LoopCount);
            }
            else if (Instruction is InjectionInstruction)
            {

                // Same as above for injection, but the setter only adds entries when
                // MeasureAfterInjection is set. Without it the list stays at its single 0 and the
                // total at 0.
                CycleCount = ((Instruction as InjectionInstruction).LoopCount);
            }
            else if (Instruction is CustomCycleInstruction)
            {
                // Each command adds its duration to the total and appends a boundary at the
                // running sum. Example: commands of 2 and 3 minutes give 0, 2, 5 and a total of 5.
                for (int i = 0; i < (Instruction as CustomCycleInstruction).InstrumentCommands.Count; i++)
                {
                    NumberOfProtocolSteps = NumberOfProtocolSteps + (Instruction as CustomCycleInstruction).InstrumentCommands[i].Duration.TotalMinutes;
                    _timingList.Add((Instruction as CustomCycleInstruction).InstrumentCommands[i].Duration.TotalMinutes + _timingList[_timingList.Count() - 1]);
                }
            }
            // Progress starts at zero. A value of 0 also makes the setter reset the sub-step base.
            CurrentProtocolStep = 0;

            // Starts empty. Dispose disposes and clears whatever it holds by then.
            Commands = new System.Collections.ObjectModel.ObservableCollection<ICommandViewModelBase>();
            // IsEnabled is stored on the instruction, so this marks the wrapped instruction itself
            // as enabled. A real change also calls UpdateCommands.
            IsEnabled = true;
            // Duplication is allowed by default; the copy constructor leaves this false.
            IsDuplicable = true;
            _newCommand = false;
        }

        protected ProtocolInstructionBaseViewModel(ProtocolInstructionBaseViewModel source) : 
                base(source.Assay)
        {
            // The copy gets its own empty command collection, and only the instruction and
            // IsEnabled are taken from the source.
            Instruction = source.Instruction;
            // With only the leading 0 and CycleCount left at 0, the copy has no phase entries
            // until its cycle count is set.
            _timingList = new List<double> { 0 };
            _currentCommand = -1;
            Commands = new System.Collections.ObjectModel.ObservableCollection<ICommandViewModelBase>();
            // IsEnabled is stored on the shared instruction, so the value already matches. The
            // setter returns without raising a change or calling UpdateCommands.
            IsEnabled = source.IsEnabled;
        }

        /// <summary>
        /// Running total of instruction durations in protocol order, up to and including the
        /// instruction at this Position. Example: durations of 10, 20 and 30 minutes with this at
        /// the second gives 30 minutes. With no match the sum covers every instruction, and with no
        /// assay it is zero.
        /// </summary>
        public TimeSpan EndTime
        {
            get
            {
                TimeSpan endTime = new TimeSpan();
                if (Assay != null)
                {
                    foreach (InstructionBase instructionBase in Assay.Protocol.Instructions)
                    {
                        endTime += instructionBase.GetTotalDuration();

                        // The break comes after the addition, so this instruction's own duration
                        // is counted.
                        if (instructionBase.Position == this.Position) break;
                    }
                }
                return endTime;
            }
        }

        /// <summary>
        /// Creates the progress timer and subscribes to run events. Because the timer is created
        /// here, SetCurrentStatus and the handlers need this to have run first. The base
        /// initialization runs last, after both are in place.
        /// </summary>
        protected override void InitializeEvents()
        {
            try
            {
                // System.Timers.Timer raises Elapsed on a thread-pool thread every 1000 ms until
                // it is stopped, so ticks and the property changes they cause arrive off the UI
                // thread.
                _progressTimer = new Timer {Interval = 1000};
                _progressTimer.Elapsed += OnProgressTimerElapsed;

                // Background-thread delivery means OnProtocolItemChangeEvent also runs off the UI
                // thread.
                EventAggregator.GetEvent<ProtocolItemChangeEvent_BG>()
                    .Subscribe(OnProtocolItemChangeEvent,
                               ThreadOption.BackgroundThread);

                base.InitializeEvents();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Each command is disposed before the collection is cleared, then the base disposes. An
        /// exception at any step goes to ExceptionHelper, and the steps after it are skipped.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                foreach (ICommandViewModelBase command in this.Commands)
                {
                    command.Dispose();
                }
                this.Commands.Clear();
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion
        #region properties

        /// <summary>
        /// Wrapped instruction. Most properties read and write through it, and its concrete type
        /// picks the branches in this class.
        /// </summary>
        public IInstructionBase Instruction { get; protected set; }

        #endregion
        #region methods

        /// <summary>
        /// Detaches the tick handler only. The timer and the event subscription stay, so a running
        /// timer keeps ticking without moving this view model's progress.
        /// </summary>
        void IInstructionViewModel.Deactivate()
        {
            try
            {
                if (_progressTimer != null) _progressTimer.Elapsed -= OnProgressTimerElapsed;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public virtual TimeSpan Duration
        {
            // Taken from the instruction, unlike EndTime, which sums every instruction up to this
            // one.
            get { return Instruction.GetTotalDuration(); }
        }

        public virtual void Refresh()
        {
        }

        /// <summary>
        /// Hook for derived view models. RemoveEquilibrateInPause calls it after changing the
        /// timings; it is empty in this class.
        /// </summary>
        public virtual void RefreshCommands()
        {
        }

        #region IXfeViewModel members

        private bool _isInEditMode;
        public bool IsInEditMode
        {
            get { return _isInEditMode; }
            set
            {
                if (_isInEditMode == value) return;
                _isInEditMode = value;
                RaisePropertyChanged(() => IsInEditMode);
            }
        }

        private bool _isActiveAndRunning;
        /// <summary>
        /// A change is raised only when the value really changes. The event handler recomputes this
        /// flag while the timer is stopped, and SetEquilibratonTime raises it again to refresh
        /// bindings.
        /// </summary>
        public bool IsActiveAndRunning
        {
            get { return _isActiveAndRunning; }
            set
            {
                if (_isActiveAndRunning == value) return;
                if (value == false)
                {                
                   _isActiveAndRunning = value;
                }

                _isActiveAndRunning = value;
                RaisePropertyChanged(() => IsActiveAndRunning);
            }
        }


        private bool _isComplete;

        public bool IsComplete
        {
            get { return _isComplete; }
            set
            {
                if (_isComplete == value) return;
                _isComplete = value;
                RaisePropertyChanged(() => IsComplete);
            }
        }

        private double _numberOfProtocolSteps;

        /// <summary>
        /// Total minutes of the instruction's timed sub-steps. The timer stops once progress passes
        /// it. Changes smaller than double.Epsilon are ignored.
        /// </summary>
        public double NumberOfProtocolSteps
        {
            get { return _numberOfProtocolSteps; }
            set
            {
                if (Math.Abs(_numberOfProtocolSteps - value) < double.Epsilon) return;
                _numberOfProtocolSteps = value;
                RaisePropertyChanged(() => NumberOfProtocolSteps);
            }
        }

        private double _currentProtocolStep;
        private double _previousCurrentProtocolStep;
        /// <summary>
        /// For measurement, injection and custom cycle instructions, the value set is minutes into
        /// the current sub-step, and the stored value is that plus the sub-step's start from
        /// _timingList. Other instruction types store the value as given.
        /// </summary>
        public double CurrentProtocolStep
        {
            get { return _currentProtocolStep; }
            set
            {
                // A zero or negative value drops the base. This happens before the equality check,
                // so it takes effect even when the stored value does not change.
                if (value <= 0) _previousCurrentProtocolStep = 0;
                if (Math.Abs(_currentProtocolStep - value) < double.Epsilon) return;

                // Ring Bar and Progress Bar updates with different timers
                if (Instruction is MeasurementInstruction || Instruction is InjectionInstruction || Instruction is CustomCycleInstruction)
                {
                    // The first change after a new sub-step moves to the next entry and takes it
                    // as the base. Example: with 0, 1, 3, 6 and the wait starting, _currentCommand
                    // goes from 0 to 1 and the base becomes 1, so 30 seconds in the stored value
                    // is 1.5.
                    if (_newCommand == true)
                    {
                        _newCommand = false;
                        _currentCommand++;
                        _previousCurrentProtocolStep = _timingList[_currentCommand];
                        _currentProtocolStep = _previousCurrentProtocolStep + value;
                        RaisePropertyChanged(() => CurrentProtocolStep);
                    }
                    else
                    {
                        // Same sub-step: the base is kept and the new elapsed minutes are added to
                        // it.
                        _currentProtocolStep = _previousCurrentProtocolStep + value;
                        RaisePropertyChanged(() => CurrentProtocolStep);
                    }
                }
                else
                {
                    // Types without a timing list store the value unchanged.
                    _currentProtocolStep = value;
                    RaisePropertyChanged(() => CurrentProtocolStep);
                }
            }
        }

        public int Position
        {
            // Position is stored on the instruction. Run events, EndTime and SetCurrentStatus all
            // match against it.
            get { return Instruction.Position; }
            set
            {
                if (Instruction.Position == value) return;
                Instruction.Position = value;
                RaisePropertyChanged(() => Position);
            }
        }

        /// <summary>
        /// Position as a decimal for binding. Assignments are ignored.
        /// </summary>
        public decimal ColumnPosition
        {
            get { return Position; }
            set { }
        }

        /// <summary>
        /// Adds a pause at the given cycle index to the three parallel pause lists. It inserts two
        /// timing entries after the phase entries of that loop pass, counting from 0: a zero-length
        /// pause entry and an equilibrate entry of the baseline length. Every later entry moves by
        /// the baseline. For instruction types other than measurement and injection,
        /// PauseBeforeCycles is null and the first line throws.
        /// </summary>
        public void InsertPause(int cycle)
        {
            // A cycle that already holds a pause is left alone, so the lists keep one entry per
            // pause.
            if (PauseBeforeCycles.Contains(cycle))
                return;

            // The three lists are parallel: the same index in each describes the same pause. A new
            // pause gets equilibration turned on and a pause time of 0.
            PauseBeforeCycles.Add(cycle);
            EquilibrateAfterPauses.Add(true);
            PauseTimes.Add(0);
            // Get Configuration to determine equilibration time
            int numLoops = ConfigurationService.Get<int>(ConfigurationSetting.BaselineLoopCount);
            int numMeasure = ConfigurationService.Get<int>(ConfigurationSetting.BaselineMinutes);
            int numWait = ConfigurationService.Get<int>(ConfigurationSetting.BaselineCycleDurationMinutes);
            // Baseline minutes come from configuration: the loop count times the sum of
            // cycle-duration minutes and measure minutes. Example: 3 loops of 4 plus 1 minutes
            // make 15.
            int totalBaselineDuration = numLoops * (numWait + numMeasure);
            if (Instruction is MeasurementInstruction)
            {

                TimeSpan measureTime = ((Instruction as MeasurementInstruction).MeasureTime);

                double measurementTime = (Instruction as MeasurementInstruction).MeasureTime.TotalMinutes;
                double mixTime = (Instruction as MeasurementInstruction).MixTime.TotalMinutes;
                double waitTime = (Instruction as MeasurementInstruction).WaitTime.TotalMinutes;
                // steps walks _timingList in step with the cycles. It starts past the leading 0
                // and gains one for each non-zero phase, and one for each pause or equilibrate
                // entry that already sits before the target cycle. When cycle is not below
                // CycleCount, nothing is inserted and the total is unchanged.
                int steps = 1;
                for (int i = 0; i < CycleCount; i++)
                {
                    if (mixTime != 0) steps++;
                    if (waitTime != 0) steps++;
                    if (measurementTime != 0) steps++;

                    // At the target, steps is the index just after that cycle's last phase entry.
                    // Example: with 0, 1, 3, 6, 7, 9, 12, a 15-minute baseline and cycle 0, steps
                    // is 4, so 6 is inserted at index 4 and 21 at index 5.
                    if (i == cycle)
                    {
                        double actualTimeBeforeEquilibrate = _timingList[steps-1];
                        _timingList.Insert(steps, actualTimeBeforeEquilibrate);
                        _timingList.Insert(steps + 1 , actualTimeBeforeEquilibrate + totalBaselineDuration);
                        NumberOfProtocolSteps += totalBaselineDuration;
                        break;
                    }
                    else if (PauseBeforeCycles.Contains(i))
                    {
                        steps++;

                        int z = 0;
                        foreach (int j in PauseBeforeCycles)
                        {
                            if (j == (i))
                                break;
                            z++;
                        }
                        if (EquilibrateAfterPauses[z] == true)
                        {
                            steps++;
                        }
                    }
                }

                // Every entry after the two inserted ones moves later by the baseline. In the
                // example, 7, 9, 12 become 22, 24, 27.
                for (int i = (steps + 2); i < _timingList.Count; i++)
                {
                    _timingList[i] += totalBaselineDuration;
                }
            }
            else if (Instruction is InjectionInstruction)
            {
                // Same walk and insertion for injection instructions.
                TimeSpan measureTime = ((Instruction as InjectionInstruction).MeasureTime);

                double measurementTime = (Instruction as InjectionInstruction).MeasureTime.TotalMinutes;
                double mixTime = (Instruction as InjectionInstruction).MixTime.TotalMinutes;
                double waitTime = (Instruction as InjectionInstruction).WaitTime.TotalMinutes;
                int steps = 1;
                for (int i = 0; i < CycleCount; i++)
                {

                    if (mixTime != 0) steps++;
                    if (waitTime != 0) steps++;
                    if (measurementTime != 0) steps++;



                    if (i == cycle)
                    {
                        double actualTimeBeforeEquilibrate = _timingList[steps - 1];
                        _timingList.Insert(steps, actualTimeBeforeEquilibrate);
                        _timingList.Insert(steps + 1, actualTimeBeforeEquilibrate + totalBaselineDuration);
                        NumberOfProtocolSteps += totalBaselineDuration;
                        break;
                    }
                    else if (PauseBeforeCycles.Contains(i))
                    {
                        steps++;

                        int z = 0;
                        foreach (int j in PauseBeforeCycles)
                        {
                            if (j == (i))
                                break;
                            z++;
                        }
                        if (EquilibrateAfterPauses[z] == true)
                        {
                            steps++;
                        }
                    }
                }

                for (int i = (steps + 2); i < _timingList.Count; i++)
                {
                    _timingList[i] += totalBaselineDuration;
                }
            }
        }

        /// <summary>
        /// Pause cycle indexes stored on the instruction. The getter returns null for types other
        /// than measurement and injection, and assignments to those types are dropped.
        /// </summary>
        public List<int> PauseBeforeCycles
        {
            get
            {
                if (Instruction is MeasurementInstruction)
                {
                    return (Instruction as MeasurementInstruction).PauseBeforeCycles;
                }
                else if (Instruction is InjectionInstruction)
                {
                    return (Instruction as InjectionInstruction).PauseBeforeCycles;
                }
                return null;
            }
            set
            {
                if (Instruction is MeasurementInstruction)
                {
                    (Instruction as MeasurementInstruction).PauseBeforeCycles = value;
                }
                else if (Instruction is InjectionInstruction)
                {
                    (Instruction as InjectionInstruction).PauseBeforeCycles = value;
                }
            }
        }

        /// <summary>
        /// One flag per pause, at the same index as PauseBeforeCycles, telling whether an
        /// equilibrate timing entry follows that pause's entry.
        /// </summary>
        public List<bool> EquilibrateAfterPauses
        {
            get
            {
                if (Instruction is MeasurementInstruction)
                {
                    return (Instruction as MeasurementInstruction).EquilibrateAfterPauses;
                }
                else if (Instruction is InjectionInstruction)
                {
                    return (Instruction as InjectionInstruction).EquilibrateAfterPauses;
                }
                return null;
            }
            set
            {
                if (Instruction is MeasurementInstruction)
                {
                    (Instruction as MeasurementInstruction).EquilibrateAfterPauses = value;
                }
                else if (Instruction is InjectionInstruction)
                {
                    (Instruction as InjectionInstruction).EquilibrateAfterPauses = value;
                }
            }
        }

        /// <summary>
        /// Turns off equilibration for the pause at the given cycle. It removes that pause's
        /// equilibrate entry from _timingList, lowers the total and moves the later entries back by
        /// the baseline; the pause entry itself stays. A cycle without a pause is ignored.
        /// </summary>
        public void RemoveEquilibrateInPause(int cycle)
        {
            if (!PauseBeforeCycles.Contains(cycle))
                return;

            // i ends as the pause's index in the parallel lists, the same result IndexOf would
            // give.
            int i = 0;
            foreach (int j in PauseBeforeCycles)
            {
                if (j == cycle)
                    break;
                i++;
            }
            EquilibrateAfterPauses[i] = false;

            // Get Configuration to determine equilibration time
            int numLoops = ConfigurationService.Get<int>(ConfigurationSetting.BaselineLoopCount);
            int numMeasure = ConfigurationService.Get<int>(ConfigurationSetting.BaselineMinutes);
            int numWait = ConfigurationService.Get<int>(ConfigurationSetting.BaselineCycleDurationMinutes);
            int totalBaselineDuration = numLoops * (numWait + numMeasure);
            if (Instruction is MeasurementInstruction)
            {

                TimeSpan measureTime = ((Instruction as MeasurementInstruction).MeasureTime);

                double measurementTime = (Instruction as MeasurementInstruction).MeasureTime.TotalMinutes;
                double mixTime = (Instruction as MeasurementInstruction).MixTime.TotalMinutes;
                double waitTime = (Instruction as MeasurementInstruction).WaitTime.TotalMinutes;

                int loopCount = (Instruction as MeasurementInstruction).LoopCount;

                // steps is walked exactly as in InsertPause.
                int steps = 1;
                for (int c = 0; c < loopCount; c++)
                {
                    if (mixTime != 0)
                        steps++;

                    if (waitTime != 0)
                        steps++;

                    if (measurementTime != 0)
                        steps++;

                    // At the target, steps first skips the pause entry so that it points at the
                    // equilibrate entry. Example: with 0, 1, 3, 6, 6, 21, 22, 24, 27 and cycle 0,
                    // steps goes from 4 to 5 and 21 is removed.
                    if (c == cycle)
                    {
                        steps++;
                        _timingList.RemoveAt(steps);
                        NumberOfProtocolSteps = NumberOfProtocolSteps - totalBaselineDuration;
                        break;
                    }
                    else if (PauseBeforeCycles.Contains(c))
                    {
                        int z = 0;
                        foreach (int j in PauseBeforeCycles)
                        {
                            if (j == c)
                                break;
                            z++;
                        }
                        steps++;
                        if (EquilibrateAfterPauses[z] == true)
                        {
                            steps++;
                        }
                    }
                }

                // After the removal the next entry sits at index steps, so the shift starts there.
                // In the example, 22, 24, 27 become 7, 9, 12.
                for (int k = steps; k < _timingList.Count; k++)
                {
                    _timingList[k] -= totalBaselineDuration;
                }
            }
            else if (Instruction is InjectionInstruction)
            {
                // Same walk and removal for injection instructions.
                TimeSpan measureTime = ((Instruction as InjectionInstruction).MeasureTime);

                double measurementTime = (Instruction as InjectionInstruction).MeasureTime.TotalMinutes;
                double mixTime = (Instruction as InjectionInstruction).MixTime.TotalMinutes;
                double waitTime = (Instruction as InjectionInstruction).WaitTime.TotalMinutes;

                int loopCount = (Instruction as InjectionInstruction).LoopCount;
                int steps = 1;
                for (int c = 0; c < loopCount; c++)
                {
                    if (mixTime != 0) steps++;
                    if (waitTime != 0) steps++;
                    if (measurementTime != 0) steps++;


                    if (c == cycle)
                    {
                        steps++;
                        _timingList.RemoveAt(steps);
                        NumberOfProtocolSteps = NumberOfProtocolSteps - totalBaselineDuration;
                        break;
                    }
                    else if (PauseBeforeCycles.Contains(c))
                    {
                        int z = 0;
                        foreach (int j in PauseBeforeCycles)
                        {
                            if (j == (c))
                                break;
                            z++;
                        }
                        steps++;
                        if (EquilibrateAfterPauses[z] == true)
                        {
                            steps++;
                        }
                    }
                }

                for (int k = steps; k < _timingList.Count; k++)
                {
                    _timingList[k] -= totalBaselineDuration;
                }
            }
            // Lets derived view models rebuild their commands after the timing change.
            this.RefreshCommands();
        }

        /// <summary>
        /// Third parallel pause list. InsertPause adds 0 for each new pause.
        /// </summary>
        public List<int> PauseTimes
        {
            get
            {
                if (Instruction is MeasurementInstruction)
                {
                    return (Instruction as MeasurementInstruction).PauseTimes;
                }
                else if (Instruction is InjectionInstruction)
                {
                    return (Instruction as InjectionInstruction).PauseTimes;
                }
                return null;
            }
            set
            {
                if (Instruction is MeasurementInstruction)
                {
                    (Instruction as MeasurementInstruction).PauseTimes = value;
                }
                else if (Instruction is InjectionInstruction)
                {
                    (Instruction as InjectionInstruction).PauseTimes = value;
                }
            }
        }

        private bool _isEditable;

        /// <summary>
        /// A request to become editable while AutomationService reports a run is turned into false.
        /// The equality check looks at the requested value, so that case still raises a change.
        /// </summary>
        public bool IsEditable
        {
            get { return _isEditable; }
            set
            {
                if (_isEditable == value) return;
                if (value && AutomationService.IsRunning)
                    value = false; // Cannot be editable while instrument is running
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
                if (_isDuplicable == value) return;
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
                if (_isEditing == value) return;
                _isEditing = value;
                RaisePropertyChanged(() => IsEditing);
            }
        }
        #endregion

        #region Instruction specific members
        private string _currentStatus;

        /// <summary>
        /// Update the status during protocol run
        /// </summary>
        public string CurrentStatus
        {
            get { return _currentStatus; }
            set
            {
                // The change event and the trace line are written only when the text really
                // changes.
                if (_currentStatus == value) return;
                _currentStatus = value;
                RaisePropertyChanged(() => CurrentStatus);
                TraceHelper.WriteInfo("CurrentStatus; Set " + CurrentStatus);
            }
        }

        /// <summary>
        /// Sets the cycle, operation and status text for a run event at the instruction whose
        /// Position equals protocolIndex. It also starts or stops the progress timer and sets the
        /// total for the sub-step kind. loop is zero-based: it is the cycle for measurement-style
        /// instructions and the command for custom cycles. EstimateDuration is read only for
        /// stabilization and dark offset calibration.
        /// </summary>
        public void SetCurrentStatus(int loop, int protocolIndex, ProtocolSubInstruction instruction, int EstimateDuration = 0)
        {
            try
            {
                // The guard compares a position with the instruction count. When no instruction
                // has that position, First throws and the exception goes to ExceptionHelper.
                if (Assay == null || Assay.Protocol == null || Assay.Protocol.Instructions == null || Assay.Protocol.Instructions.Count < protocolIndex)
                {
                    return;
                }

                // The as cast yields null for an instruction that is not a MeasurementPeriod,
                // which skips this whole block.
                MeasurementPeriod mm = Assay.Protocol.Instructions.First(i => i.Position == protocolIndex) as MeasurementPeriod;
                if (mm != null)
                {
                    CurrentCycle = loop + 1;
                    CurrentOperation = instruction;
                    // Assigning CycleCount runs its setter, so a loop count that differs from the
                    // view model's count grows or trims _timingList here.
                    CycleCount = mm.LoopCount;
                    switch (instruction)
                    {
                        case ProtocolSubInstruction.Mix:
                            // Mix, Wait and Measure share the same handling: start the timer if
                            // needed, clear the pause flag, and show the operation with its
                            // one-based cycle. Example: Wait with loop 1 of 5 shows Wait, a line
                            // break, then Cycle 2 of 5.
                            if (!_timerRunning)
                            {
                                _progressTimer.Start();
                                _timerRunning = true;
                            }

                            if (_pauseOccured)
                            {
                                _pauseOccured = false;
                            }
                            this.CurrentStatus = $"{this.CurrentOperation}\nCycle {this.CurrentCycle} of {this.CycleCount}";
                            break;
                        case ProtocolSubInstruction.Wait:
                            if (!_timerRunning)
                            {
                                _progressTimer.Start();
                                _timerRunning = true;
                            }

                            if (_pauseOccured)
                            {
                                _pauseOccured = false;
                            }
                            this.CurrentStatus = $"{this.CurrentOperation}\nCycle {this.CurrentCycle} of {this.CycleCount}";

                            break;
                        case ProtocolSubInstruction.Measure:
                            if (!_timerRunning)
                            {
                                _progressTimer.Start();
                                _timerRunning = true;
                            }

                            if (_pauseOccured)
                            {
                                _pauseOccured = false;
                            }
                            this.CurrentStatus = $"{this.CurrentOperation}\nCycle {this.CurrentCycle} of {this.CycleCount}";

                            break;
                        case ProtocolSubInstruction.Equilibrate:
                            if (!this._timerRunning)
                            {
                                _progressTimer.Start();
                                _timerRunning = true;
                            }
                            // The start is kept for the handler, which measures the real
                            // equilibration length when the next mix, wait or measure arrives.
                            _equilibrateStart = DateTime.Now;
                            if (_pauseOccured)
                            {
                                _pauseOccured = false;
                            }

                            // For a calibration instruction, this period's own loops set the
                            // total. Example: 3 loops of 2 wait, 1 mix and 3 measure minutes give
                            // 18.
                            double eqMinutes = (mm.LoopCount) * ((mm.WaitTime.TotalMinutes) + (mm.MixTime.TotalMinutes) + (mm.MeasureTime.TotalMinutes));
                            if (Instruction is CalibrationInstruction)
                            {
                                NumberOfProtocolSteps = eqMinutes;
                            }
                            else
                            {   
                                // Other instructions show the configured baseline length instead
                                // and leave the total untouched.
                                int numLoops = ConfigurationService.Get<int>(ConfigurationSetting.BaselineLoopCount);
                                int numMeasure = ConfigurationService.Get<int>(ConfigurationSetting.BaselineMinutes);
                                int numWait = ConfigurationService.Get<int>(ConfigurationSetting.BaselineCycleDurationMinutes);
                                eqMinutes = numLoops * (numWait + numMeasure);
                            }
                            this.CurrentStatus = $"Equilibrate\n{eqMinutes} min";
                            break;
                        case ProtocolSubInstruction.Stabilize:
                            // The total becomes the caller's estimate. The timer is not touched
                            // here.
                            NumberOfProtocolSteps = EstimateDuration;
                            this.CurrentStatus = $"Stabilization";
                            break;
                        case ProtocolSubInstruction.CoarseCalibration:
                            // The timer stops during coarse calibration, and progress keeps its
                            // value.
                            this._progressTimer.Stop();
                            _timerRunning = false;
                            this.CurrentStatus = $"Coarse Calibration";
                            break;
                        case ProtocolSubInstruction.DarkOffsetCalibration:
                            this._progressTimer.Stop();
                            _timerRunning = false;
                            // Dark offset calibration restarts progress at zero. Three estimate
                            // values map to fixed totals, and any other value keeps the current
                            // total.
                            CurrentProtocolStep = 0;
                            if (EstimateDuration == 24)
                            {
                                NumberOfProtocolSteps = 226;
                            }
                            else if (EstimateDuration == 8)
                            {
                                NumberOfProtocolSteps = 66;
                            }
                            else if (EstimateDuration == 2)
                            {
                                NumberOfProtocolSteps = 28;
                            }
                            this.CurrentStatus = $"Dark Offset Calibration";
                            break;
                        case ProtocolSubInstruction.FineCalibration:
                            // Fine and gain calibration change only the text, so the timer state
                            // and progress carry on from the previous phase.
                            this.CurrentStatus = $"Fine Calibration";
                            break;
                        case ProtocolSubInstruction.GainCalibration:
                            this.CurrentStatus = $"Ref. Gain Calibration";
                            break;
                        case ProtocolSubInstruction.OptimizeRamp:
                            // Ramp optimization and calibration start clear both the total and the
                            // status text.
                            NumberOfProtocolSteps = 0;
                            this.CurrentStatus = "";
                            break;
                        case ProtocolSubInstruction.CalibrationStart:
                            NumberOfProtocolSteps = 0;
                            this.CurrentStatus = "";
                            break;
                        case ProtocolSubInstruction.PauseInProgress:
                            // A pause stops a running timer and advances _currentCommand by one.
                            // The handler has also flagged a new sub-step, so the first tick after
                            // the timer restarts advances once more.
                            if (_timerRunning)
                            {
                                _progressTimer.Stop();
                                _timerRunning = false;
                                _currentCommand++;
                            }
                            _pauseOccured = true;
                            _pauseStartTime = System.DateTime.Now;
                            this.CurrentStatus = "Pause...";
                            break;
                        default:
                            break;
                    }
                }

                // A second lookup handles custom cycle instructions. The status shows the
                // one-based command number out of the command count and the operation. Example:
                // loop 1 of 4 commands shows Command, a line break, then 2 of 4 followed by the
                // operation.
                CustomCycleInstruction cm = Assay.Protocol.Instructions.First(i => i.Position == protocolIndex) as CustomCycleInstruction;
                if (cm != null)
                {
                    this.CurrentOperation = instruction;
                    this.CurrentStatus = $"Command\n{loop + 1} of {cm.InstrumentCommands.Count}: {this.CurrentOperation}";
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private ProtocolSubInstruction _currentOperation;
        /// <summary>
        /// EndTime and TotalProtocolTime are raised along with it, so bound times refresh on every
        /// operation change.
        /// </summary>
        public ProtocolSubInstruction CurrentOperation
        {
            get { return _currentOperation; }
            set
            {
                if (_currentOperation == value) return;
                _currentOperation = value;
                RaisePropertyChanged(() => CurrentOperation);
                RaisePropertyChanged(() => EndTime);
                RaisePropertyChanged(() => TotalProtocolTime);
            }
        }

        /// <summary>
        /// Removes the timing entries of the pause before the given cycle, the last in the list:
        /// its equilibrate entry, with the baseline's minutes, when it has one, then the pause entry.
        /// </summary>
        private void RemovePauseTimings(int cycle)
        {
            // cycle must be in PauseBeforeCycles; both callers check that first.
            if (EquilibrateAfterPauses[PauseBeforeCycles.IndexOf(cycle)])
            {
                int numLoops = ConfigurationService.Get<int>(ConfigurationSetting.BaselineLoopCount);
                int numMeasure = ConfigurationService.Get<int>(ConfigurationSetting.BaselineMinutes);
                int numWait = ConfigurationService.Get<int>(ConfigurationSetting.BaselineCycleDurationMinutes);
                _timingList.RemoveAt(_timingList.Count() - 1);
                NumberOfProtocolSteps -= numLoops * (numWait + numMeasure);
            }
            _timingList.RemoveAt(_timingList.Count() - 1);
        }

        private int _currentCycle;
        public int CurrentCycle
        {
            get { return _currentCycle; }
            set
            {
                if (_currentCycle == value) return;
                _currentCycle = value;
                RaisePropertyChanged(() => CurrentCycle);
            }
        }
        private int _cycleCount;
        /// <summary>
        /// Clamps the count to the range 0 to 99. It then trims or extends _timingList and the
        /// total by whole cycles: always for measurement instructions, and for injection
        /// instructions only with MeasureAfterInjection.
        /// </summary>
        public int CycleCount
        {
            get { return _cycleCount; }
            set
            {
                // The early exit compares the raw value. An out-of-range value that clamps to the
                // current count still raises the change events, without touching the timings.
                if (_cycleCount == value) return;
                int oldCount = _cycleCount;

                if (value < 0)
                {
                    _cycleCount = 0;
                }
                else if (value > 99)
                {
                    _cycleCount = 99;
                }
                else
                {
                    _cycleCount = value;
                }

                if (_cycleCount < oldCount)
                {
                    if (Instruction is MeasurementInstruction)
                    {
                        double measurementTime = (Instruction as MeasurementInstruction).MeasureTime.TotalMinutes;
                        double mixTime = (Instruction as MeasurementInstruction).MixTime.TotalMinutes;
                        double waitTime = (Instruction as MeasurementInstruction).WaitTime.TotalMinutes;
                        // Cycles are removed from the end in the reverse order they were added
                        // (equilibrate and pause entries, then measure, wait, mix), so the list's
                        // last entries always belong to the highest cycle.
                        for (int i = oldCount; i > _cycleCount; i--)
                        {
                            // Pause entries sit right after the phases of cycle i - 1, so they are
                            // removed before that cycle's phase entries. They are taken only while
                            // the list still has an entry past _currentCommand, which always holds
                            // before any sub-step has started.
                            if (PauseBeforeCycles.Contains(i - 1) && _timingList.Count() - 1 > _currentCommand)
                                RemovePauseTimings(i - 1);

                            if (measurementTime != 0)
                                _timingList.RemoveAt(_timingList.Count() - 1);

                            if (waitTime != 0)
                                _timingList.RemoveAt(_timingList.Count() - 1);

                            if (mixTime != 0)
                                _timingList.RemoveAt(_timingList.Count() - 1);
                        }
                        // The total drops by whole cycles of phase minutes; RemovePauseTimings has
                        // already subtracted any pause equilibration minutes. Example: going from
                        // 5 to 3 cycles of 6 minutes each removes 12.
                        NumberOfProtocolSteps -= ((oldCount - _cycleCount) * (measurementTime + waitTime + mixTime));
                    }
                    else if (Instruction is InjectionInstruction)
                    {
                        // Without MeasureAfterInjection an injection instruction has no cycle
                        // entries, so nothing is trimmed and the total stays as it is.
                        if ((Instruction as InjectionInstruction).MeasureAfterInjection)
                        {
                            double measurementTime = (Instruction as InjectionInstruction).MeasureTime.TotalMinutes;
                            double mixTime = (Instruction as InjectionInstruction).MixTime.TotalMinutes;
                            double waitTime = (Instruction as InjectionInstruction).WaitTime.TotalMinutes;
                            for (int i = oldCount; i > _cycleCount; i--)
                            {
                                if (PauseBeforeCycles.Contains(i - 1))
                                    RemovePauseTimings(i - 1);

                                if (measurementTime != 0)
                                    _timingList.RemoveAt(_timingList.Count() - 1);

                                if (waitTime != 0)
                                    _timingList.RemoveAt(_timingList.Count() - 1);

                                if (mixTime != 0)
                                    _timingList.RemoveAt(_timingList.Count() - 1);
                            }
                            NumberOfProtocolSteps -= ((oldCount - _cycleCount) * (measurementTime + waitTime + mixTime));
                        }
                    }
                }
                else
                {
                    if (Instruction is MeasurementInstruction)
                    {

                        double measurementTime = (Instruction as MeasurementInstruction).MeasureTime.TotalMinutes;
                        double mixTime = (Instruction as MeasurementInstruction).MixTime.TotalMinutes;
                        double waitTime = (Instruction as MeasurementInstruction).WaitTime.TotalMinutes;
                        // New cycles are appended after the last entry, including any pause
                        // entries, each boundary adding one phase's minutes to the previous one.
                        // Zero-minute phases get no entry, which matches the counting in
                        // InsertPause. Example: 0, 1, 3, 6 growing from 1 to 2 cycles appends 7,
                        // 9, 12 and adds 6 to the total.
                        for (int i = oldCount; i < _cycleCount; i++)
                        {
                            if (mixTime != 0)
                                _timingList.Add((mixTime + _timingList[_timingList.Count() - 1]));

                            if (waitTime != 0)
                                _timingList.Add((waitTime + _timingList[_timingList.Count() - 1]));

                            if (measurementTime != 0)
                                _timingList.Add((measurementTime + _timingList[_timingList.Count() - 1]));
                        }
                        NumberOfProtocolSteps += ((_cycleCount - oldCount) * (measurementTime + waitTime + mixTime));
                    }
                    else if (Instruction is InjectionInstruction)
                    {
                        if ((Instruction as InjectionInstruction).MeasureAfterInjection)
                        {
                            double measurementTime = (Instruction as InjectionInstruction).MeasureTime.TotalMinutes;
                            double mixTime = (Instruction as InjectionInstruction).MixTime.TotalMinutes;
                            double waitTime = (Instruction as InjectionInstruction).WaitTime.TotalMinutes;
                            // Same appending for injection instructions that measure after
                            // injection.
                            for (int i = oldCount; i < _cycleCount; i++)
                            {
                                if (mixTime != 0)
                                    _timingList.Add((mixTime + _timingList[_timingList.Count() - 1]));

                                if (waitTime != 0)
                                    _timingList.Add((waitTime + _timingList[_timingList.Count() - 1]));

                                if (measurementTime != 0)
                                    _timingList.Add((measurementTime + _timingList[_timingList.Count() - 1]));
                            }
                            NumberOfProtocolSteps += ((_cycleCount - oldCount) * (measurementTime + waitTime + mixTime));
                        }
                    }
                }

                RaisePropertyChanged(() => CycleCount);
                RaisePropertyChanged(() => Description);
            }
        }

        public string InstructionName
        {
            // The name is stored on the instruction.
            get { return Instruction.InstructionName; }
            set
            {
                if (Instruction.InstructionName == value) return;
                Instruction.InstructionName = value;
                RaisePropertyChanged(() => InstructionName);
                // Description is raised as well, since in this class it returns the name.
                RaisePropertyChanged(() => Description);
            }
        }
        #endregion

        #region Event Handling
        /// <summary>
        /// Runs on a thread-pool thread every second while started. It compares the stored
        /// cumulative progress with the total: once progress is past the total, the timer stops and
        /// the total is passed to the setter. Otherwise the minutes since _startTime are passed,
        /// and the setter adds the sub-step base.
        /// </summary>
        private void OnProgressTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                var runTime = DateTime.Now - _startTime;
                if (CurrentProtocolStep > NumberOfProtocolSteps)
                {
                    _progressTimer.Stop();
                    _timerRunning = false;
                    CurrentProtocolStep = NumberOfProtocolSteps;
                }
                else
                {
                    // Example: 90 seconds after the event the value is 1.5, and with a base of 3
                    // the stored progress becomes 4.5.
                    CurrentProtocolStep = runTime.TotalMinutes;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Sees every run event from the event aggregator. Only events for this view model's assay
        /// and position, plus a few calibration cases, drive the timer, progress and status.
        /// change.Instruction carries a position and change.ProtocolIndex carries the sub-step
        /// kind.
        /// </summary>
        private void OnProtocolItemChangeEvent(ProtocolItemChange change)
        {
            try
            {
                if (change != null)
                {
                    // Events for other assays are dropped by file name before any state changes.
                    if (change.AssayFileName != Assay.FileName) // this is not my event
                    {
                        return;
                    }
                    else
                    {
                        TraceHelper.WriteDebug("OnProtocolItemChangeEvent; Protocol Idx: {0} Loop Count: {1} Step: {2}", change.Instruction, change.LoopStatus, change.ProtocolIndex);
                    }

                    var myPosition = change.Instruction;
                    // Leaving an equilibration for a mix, wait or measure hands the measured
                    // length to SetEquilibratonTime. Every view model of the assay does this, but
                    // only one that handled the Equilibrate status has a recent _equilibrateStart.
                    // On one that never did, the default start gives a span far over one minute,
                    // which is ignored.
                    if (_previousIndex == ProtocolSubInstruction.Equilibrate)
                    {
                        if (change.ProtocolIndex == ProtocolSubInstruction.Mix || change.ProtocolIndex == ProtocolSubInstruction.Wait || change.ProtocolIndex == ProtocolSubInstruction.Measure)
                        {
                            SetEquilibratonTime(DateTime.Now - _equilibrateStart);
                        }
                    }

                    // Recorded before the None and CommandStart check, so one of those arriving
                    // between Equilibrate and Mix breaks the check above.
                    _previousIndex = change.ProtocolIndex;

                    if (change.ProtocolIndex == ProtocolSubInstruction.None || change.ProtocolIndex == ProtocolSubInstruction.CommandStart)
                    {
                        //these are status variables ignored by the GUI.. or just meant to be ignored by. and should not be passed to the GUI
                        return;
                    }

                    // Accepted events are: own-position events other than Equilibrate and
                    // OptimizeRamp, Equilibrate at the own position, Equilibrate at position 0 for
                    // a calibration at position 1, and OptimizeRamp for any calibration, whatever
                    // position it names.
                    bool isMyEvent = (this.Position == myPosition) && change.ProtocolIndex != ProtocolSubInstruction.Equilibrate && change.ProtocolIndex != ProtocolSubInstruction.OptimizeRamp;
                    if (isMyEvent || (change.ProtocolIndex == ProtocolSubInstruction.Equilibrate && (this.Instruction is CalibrationInstruction) && myPosition == 0 && this.Position == 1)
                        || (change.ProtocolIndex == ProtocolSubInstruction.OptimizeRamp && (this.Instruction is CalibrationInstruction))
                        || (change.ProtocolIndex == ProtocolSubInstruction.Equilibrate && (this.Position == myPosition))
                        )
                    {
                        // Recomputed only while the timer is stopped: true for the listed run
                        // kinds and false for any other, such as CalibrationStart. While the timer
                        // runs, the flag keeps its value.
                        if (!_timerRunning)
                        {
                            IsActiveAndRunning =
                                change.ProtocolIndex == ProtocolSubInstruction.Mix
                                || change.ProtocolIndex == ProtocolSubInstruction.Measure
                                || change.ProtocolIndex == ProtocolSubInstruction.Wait
                                || change.ProtocolIndex == ProtocolSubInstruction.Stabilize
                                || change.ProtocolIndex == ProtocolSubInstruction.OptimizeRamp
                                || change.ProtocolIndex == ProtocolSubInstruction.Equilibrate
                                || change.ProtocolIndex == ProtocolSubInstruction.CoarseCalibration
                                || change.ProtocolIndex == ProtocolSubInstruction.FineCalibration
                                || change.ProtocolIndex == ProtocolSubInstruction.GainCalibration
                                || change.ProtocolIndex == ProtocolSubInstruction.DarkOffsetCalibration
                                || change.ProtocolIndex == ProtocolSubInstruction.PauseInProgress;
                        }
                        // Instructions without a timing list restart progress at zero on each
                        // event, except during coarse, fine and gain calibration, where the value
                        // carries on. Timed types keep their cumulative progress.
                        if (!(Instruction is MeasurementInstruction) && !(Instruction is InjectionInstruction) &&
                            !(Instruction is CustomCycleInstruction) &&
                            change.ProtocolIndex != ProtocolSubInstruction.CoarseCalibration &&
                            change.ProtocolIndex != ProtocolSubInstruction.FineCalibration &&
                            change.ProtocolIndex != ProtocolSubInstruction.GainCalibration )
                        {
                            CurrentProtocolStep = 0;
                        }

                        // Every accepted event restarts the elapsed time that the ticks measure
                        // from.
                        _startTime = DateTime.Now;
                        if (IsActiveAndRunning)
                        {
                            if (Instruction is MeasurementInstruction || Instruction is InjectionInstruction ||
                                Instruction is CustomCycleInstruction)
                            {
                                // Each of these kinds owns a timing entry, so the next progress
                                // change moves to the next entry.
                                if (change.ProtocolIndex == ProtocolSubInstruction.Mix ||
                                    change.ProtocolIndex == ProtocolSubInstruction.Wait ||
                                    change.ProtocolIndex == ProtocolSubInstruction.Measure ||
                                    change.ProtocolIndex == ProtocolSubInstruction.Equilibrate ||
                                    change.ProtocolIndex == ProtocolSubInstruction.PauseInProgress)
                                {
                                    _newCommand = true;
                                }
                            }

                            // Calibration phases run without starting the timer here.
                            // SetCurrentStatus also stops it for coarse and dark offset
                            // calibration.
                            if (change.ProtocolIndex != ProtocolSubInstruction.CoarseCalibration &&
                                change.ProtocolIndex != ProtocolSubInstruction.FineCalibration &&
                                change.ProtocolIndex != ProtocolSubInstruction.GainCalibration &&
                                change.ProtocolIndex != ProtocolSubInstruction.DarkOffsetCalibration && !_timerRunning)
                            {
                                _progressTimer.Start();
                                _timerRunning = true;
                            }
                            // Status is built for this view model's own Position, not for the
                            // position the event named.
                            SetCurrentStatus(change.LoopStatus, Position, change.ProtocolIndex, change.EstimateDuration);
                        }
                    }
                    else if (!_timerRunning)
                    {
                        // A rejected event clears the flag only while the timer is stopped, so a
                        // running instruction stays active when events for other positions arrive.
                        IsActiveAndRunning = false;
                    }

                    // Times are raised again for every event of this assay that is not None or
                    // CommandStart.
                    RaisePropertyChanged(() => EndTime);
                    RaisePropertyChanged(() => TotalProtocolTime);

                }
                else
                {
                    // A null event marks this instruction inactive and leaves the timer and
                    // progress as they are.
                    IsActiveAndRunning = false;
                    TraceHelper.WriteWarning("OnProtocolItemChangeEvent; Protocol Step: Invalid");
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        public virtual string Description
        {
            get { return InstructionName; }
        }

        public bool IsLocked
        {
            // The lock state is stored on the instruction, and a real change also calls
            // UpdateCommands.
            get { return Instruction.IsLocked; }
            set
            {
                if (Instruction.IsLocked == value) return;
                Instruction.IsLocked = value;
                RaisePropertyChanged(() => IsLocked);
                this.UpdateCommands();
            }
        }

        public bool IsHidden
        {
            get { return Instruction.IsHidden; }
        }
        public bool IsEnabled
        {
            // Reads and writes the instruction's own flag, so every view model sharing the
            // instruction sees the same value.
            get { return Instruction.IsEnabled; }
            set
            {
                if (Instruction.IsEnabled == value) return;
                Instruction.IsEnabled = value;
                RaisePropertyChanged(() => IsEnabled);
                this.UpdateCommands();
            }
        }

        /// <summary>
        /// Spans over one minute are ignored. A shorter one sets the duration of every
        /// EquilibrateCommand in Commands to zero and raises IsActiveAndRunning once per such
        /// command. Example: an equilibration that took 40 seconds zeroes them, while one of 15
        /// minutes leaves them unchanged.
        /// </summary>
        public void SetEquilibratonTime(TimeSpan newTime)
        {
            if(newTime.TotalMinutes > 1)
            {
                return;
            }
            foreach (ICommandViewModelBase x in this.Commands)
            {
                if (x.Command is EquilibrateCommand)
                {
                    x.Duration = TimeSpan.FromMinutes(0);
                    RaisePropertyChanged(() => IsActiveAndRunning);
                }
            }
        }

        /// <summary>
        /// Owned by this view model: Dispose disposes each entry and clears the collection, and
        /// only this class can replace it.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ICommandViewModelBase> Commands { get; private set; }

        #region IXfeViewModel members

        /// <summary>
        /// Explicit interface member that forwards to the base Icon.
        /// </summary>
        string IInstructionViewModel.Icon { get => base.Icon; set => base.Icon = value; }

        #endregion
        #endregion
    }
}
