/*
 * Wraps a MeasurementInstruction model and exposes its mix, wait and measure times and its cycle
 * count as bindable properties that read and write the model directly. Each setter that accepts a
 * value rebuilds the Commands list from the model through RefreshCommands, then raises
 * notifications for the property, Commands, Duration and Description. LoadCommands expands each
 * cycle into mix, wait and measure commands, and adds an interrupt and an optional equilibrate
 * command for cycles listed in PauseBeforeCycles. RefreshCommands carries the occurred and active
 * markers across that rebuild by index position. IDataErrorInfo validation checks values against
 * the recommended minimums of the instrument type that matches the assay.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;

using Xfe.View.Runtime.ViewModel.Commands;

using CommonServiceLocator;

namespace Xfe.View.Runtime.ViewModel.Instructions
{
    /// <summary>
    /// View model for a measure instruction, which must contain a mix command, a wait command and a measure command.
    /// </summary>
    public class MeasureInstructionViewModel :
        ProtocolInstructionBaseViewModel,
        IMeasureInstructionViewModel,
        IDataErrorInfo
    {
        /// <summary>
        /// The single store for times and cycle count; the properties below hold no copies of their
        /// own.
        /// </summary>
        private readonly MeasurementInstruction _measureModel;
        private bool _isCycleEditorExpanded;
        /// <summary>
        /// These flags let the first assignment to MixTime and MeasureTime run in full even when
        /// the value equals the model's current one.
        /// </summary>
        private bool FirstMixSet = true;
        private bool FirstMeasureSet = true;

        /// <summary>
        /// Creates a new instance of the MeasureInstructionViewModel class.
        /// </summary>
        /// <param name="xfeAssay">The Assay The measure instruction belongs to.</param>
        /// <param name="instruction">The MeasurementInstruction model.</param>
        public MeasureInstructionViewModel(IXfeAssay xfeAssay, MeasurementInstruction instruction)
            : base(xfeAssay, instruction)
        {
            // Must be set before the property assignments below, because their setters rebuild
            // commands from this model.
            _measureModel = instruction;
            // Writing the model's own values back through the setters passes the equality checks
            // because of the first-set flags, so commands are built and notifications raised
            // during construction.
            MeasureTime = instruction.MeasureTime;
            MixTime = instruction.MixTime;
            Icon = "/XFE.Presentation.Styles;component/Images/measure-Icon-64.png";
            LoadCommands();
            IsEditable = !instruction.IsLocked;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="source">The MeasureInstructionViewModel to copy.</param>
        public MeasureInstructionViewModel(MeasureInstructionViewModel source) : base(source)
        {
            var model = source._measureModel;
            if (model != null)
            {
                // The copy gets a fresh model, so the setters below write to it and not to the
                // source's instance. The cycle count is set first, so the rebuilds triggered by
                // the time setters already use the copied count.
                _measureModel = new MeasurementInstruction();
                MeasurementCycleCount = model.LoopCount;
                WaitTime = model.WaitTime;
                MeasureTime = model.MeasureTime;
                MixTime = model.MixTime;
            }

            // Points the base class at the new model rather than at the source's.
            Instruction = _measureModel;
            InstructionName = model.InstructionName;
            Icon = "/XFE.Presentation.Styles;component/Images/measure-Icon-64.png";
            LoadCommands();
            IsEditable = !source.IsLocked;
        }

        /// <summary>
        /// Gets the Total Measure Time
        /// </summary>
        public TimeSpan TotalMeasureTime
        {
            // Computed on each read from the model, so it reflects the latest setter changes
            // without a separate notification.
            get { return AssayHelper.GetTotalDuration(_measureModel); }
        }

        /// <summary>
        /// Gets the description of the measure instruction.
        /// </summary>
        public override string Description
        {
            get
            {
                // The TimeSpan values use default TimeSpan formatting. For example, a three-minute
                // mix appears as 00:03:00 rather than as a plain minute count.
                return string.Format(
                    "Mix for {0} minutes, then wait {1} minutes, then measure for {2} minutes. Repeat {3} times.",
                    MixTime, WaitTime, MeasureTime, MeasurementCycleCount);
            }
        }

        /// <summary>
        /// Gets or sets whether or not the cycle editor is expanded.
        /// </summary>
        public bool IsCycleEditorExpanded
        {
            get { return _isCycleEditorExpanded; }
            set
            {
                _isCycleEditorExpanded = value;
                // Notifies on every assignment, even when the value is unchanged.
                RaisePropertyChanged(() => IsCycleEditorExpanded);
            }
        }

        /// <summary>
        /// Property validation.
        /// </summary>
        /// <param name="columnName">The name of the property to validate.</param>
        /// <returns>An error message if invalid, else an empty string.</returns>
        public string this[string columnName]
        {
            get
            {
                var result = string.Empty;

                // The first instrument type whose Id matches the assay's instrument supplies the
                // limits.
                var locator = ServiceLocator.Current.GetInstance<IAppAndInstrumentLocator>();
                IInstrumentType type = null;
                foreach (var instType in locator.Instruments)
                {
                    if (instType.Id == Assay.Instrument)
                    {
                        type = instType;
                        break;
                    }
                }

                // With no matching instrument type, every property, including the cycle count, is
                // reported valid.
                if (type == null)
                {
                    return result;
                }

                var mingMixTime = type.RecommendedMinMixTime.TotalMinutes;
                var mingMeasureTime = type.RecommendedMinMeasureTime.TotalMinutes;

                switch (columnName)
                {
                    case "MeasurementCycleCount":
                        // Only these three property names are validated; any other name yields an
                        // empty string.
                        if (MeasurementCycleCount <= 0)
                            result = "MeasurementCycleCount must be greater than 0";
                        break;
                    case "MeasureTime":
                        // The comparison is strict, so a value exactly at the minimum passes. The
                        // F2 format shows, for example, a 2.5-minute minimum as 2.50.
                        if (MeasureTime.TotalMinutes < mingMeasureTime)
                            result = "MeasureTime must be greater than " + mingMeasureTime.ToString("F2") + " minutes";
                        break;
                    case "MixTime":
                        if (MixTime.TotalMinutes < mingMixTime)
                            result = "MixTime must be greater than " + mingMixTime.ToString("F2") + " minutes";
                        break;
                }

                return result;
            }
        }

        /// <summary>
        /// Tell ViewModel to refresh commands
        /// </summary>
        public override void RefreshCommands()
        {
            // Snapshots which commands had occurred and which was active, so they can be restored
            // after LoadCommands replaces the list.
            var occurredCommands = new List<int>();
            // The expected list length is three commands per cycle, plus one per pause, plus one
            // more per pause that equilibrates. Example: 4 cycles with a pause at cycle 2 that
            // equilibrates gives 12 + 1 + 1 = 14. It is computed from the already-updated model,
            // so it can differ from the length of the current list.
            int totalCount = _measureModel.LoopCount * 3;
            int counter = 0;
            int currentIndex = -1;

            // add 1 instruction command per pause being injected
            for (int i = 0; i < _measureModel.LoopCount; ++i)
            {
                if (_measureModel.PauseBeforeCycles.Contains(i))
                {
                    ++totalCount;

                    // Finds the position of cycle i in PauseBeforeCycles, which indexes the
                    // parallel EquilibrateAfterPauses list. Example: with pauses {1, 3} and i = 3,
                    // the index is 1.
                    int indexOfSection = 0;
                    foreach (int val in _measureModel.PauseBeforeCycles)
                    {
                        if (val == i)
                        {
                            break;
                        }
                        ++indexOfSection;
                    }

                    if (_measureModel.EquilibrateAfterPauses[indexOfSection])
                    {
                        ++totalCount;
                    }
                }
            }

            // At most totalCount existing commands are scanned. If several are active, the last
            // one seen wins.
            foreach (var commandVM in Commands)
            {
                if (counter < totalCount)
                {
                    if (commandVM.HasOccured)
                    {
                        occurredCommands.Add(commandVM.IndexPosition);
                    }

                    if (commandVM.IsActive)
                    {
                        currentIndex = commandVM.IndexPosition;
                    }

                    ++counter;
                }
            }

            // Rebuilds the list from the model, which discards the occurred and active state of
            // every command.
            LoadCommands();

            // State is restored by index position. Positions beyond the new list are dropped, for
            // example after the cycle count is reduced.
            foreach (int i in occurredCommands)
            {
                if (i < Commands.Count)
                {
                    Commands[i].HasOccured = true;
                }
            }

            if (currentIndex >= 0 && currentIndex < Commands.Count)
            {
                Commands[currentIndex].IsActive = true;
            }

        }

        /// <summary>
        /// Rebuilds Commands entirely from the model, in cycle order.
        /// </summary>
        private void LoadCommands()
        {
            Commands.Clear();

            // A single running index across all cycles keeps each IndexPosition equal to the
            // command's position in the list, which RefreshCommands relies on when restoring
            // state.
            int commandIndex = 0;

            for (int i = 0; i < _measureModel.LoopCount; ++i)
            {
                Commands.Add(new MixCommandViewModel(new MixCommand { Duration = _measureModel.MixTime, IndexPosition = commandIndex }, assayInstrument));
                ++commandIndex;

                Commands.Add(new WaitCommandViewModel(new WaitCommand { Duration = _measureModel.WaitTime, IndexPosition = commandIndex }, assayInstrument));
                ++commandIndex;

                Commands.Add(new MeasureCommandViewModel(new MeasureCommand { Duration = _measureModel.MeasureTime, IndexPosition = commandIndex }, assayInstrument));
                ++commandIndex;

                // The interrupt for a listed cycle is appended after that cycle's measure command.
                if (_measureModel.PauseBeforeCycles.Contains(i))
                {
                    // The interrupt carries a zero duration.
                    Commands.Add(new InterruptCommandViewModel(new InterruptCommand { Duration = TimeSpan.FromSeconds(0), IndexPosition = commandIndex }, assayInstrument));
                    ++commandIndex;

                    int indexOfSection = 0;
                    foreach (int val in _measureModel.PauseBeforeCycles)
                    {
                        if (val == i)
                        {
                            break;
                        }
                        ++indexOfSection;
                    }

                    if (_measureModel.EquilibrateAfterPauses[indexOfSection])
                    {
                        // Configuration is read on each rebuild. The equilibrate duration in
                        // minutes is interval × settling measurements × measurements per cycle.
                        // For example, 2 × 3 × 1 gives 6 minutes.
                        int measurementsPerCycle = ConfigurationService.Get<int>(ConfigurationSetting.MeasurementsPerCycle);
                        int measurementInterval = ConfigurationService.Get<int>(ConfigurationSetting.MeasurementInterval);
                        int settlingMeasurements = ConfigurationService.Get<int>(ConfigurationSetting.SettlingMeasurements);

                        Commands.Add(new EquilibrateCommandViewModel(new EquilibrateCommand { Duration = TimeSpan.FromMinutes((measurementInterval * settlingMeasurements) * measurementsPerCycle), IndexPosition = commandIndex }, assayInstrument));
                        ++commandIndex;
                    }
                }
            }
        }

        public TimeSpan MixTime
        {
            get { return _measureModel.MixTime; }
            set
            {
                // Apart from the first assignment, setting the same value does nothing.
                if (_measureModel.MixTime == value && !FirstMixSet)
                    return;

                FirstMixSet = false;

                _measureModel.MixTime = value;
                RaisePropertyChanged(() => MixTime);
                // Rebuilding the commands here keeps each mix command's Duration in step with the
                // model.
                RefreshCommands();
                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }

        public TimeSpan WaitTime
        {
            get { return _measureModel.WaitTime; }
            set
            {
                // Unlike the mix and measure setters, this one has no first-set flag, so an equal
                // value is always ignored.
                if (_measureModel.WaitTime == value)
                    return;

                _measureModel.WaitTime = value;
                RefreshCommands();
                RaisePropertyChanged(() => WaitTime);
                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }

        public TimeSpan MeasureTime
        {
            get { return _measureModel.MeasureTime; }
            set
            {
                // Apart from the first assignment, setting the same value does nothing.
                if (_measureModel.MeasureTime == value && !FirstMeasureSet)
                    return;

                this.FirstMeasureSet = false;

                _measureModel.MeasureTime = value;
                // Rebuilding the commands here keeps each measure command's Duration in step with
                // the model.
                RefreshCommands();
                RaisePropertyChanged(() => MeasureTime);
                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }

        public int MeasurementCycleCount
        {
            get { return _measureModel.LoopCount; }
            set
            {
                if (_measureModel.LoopCount == value)
                    return;

                // Counts outside 1 to 99 are ignored without notifying, so the model keeps its
                // previous loop count.
                if (value <= 0 || value > 99)
                    return;

                // A new count changes how many commands LoadCommands produces, three per cycle
                // plus any pause commands.
                _measureModel.LoopCount = value;
                RefreshCommands();
                RaisePropertyChanged(() => MeasurementCycleCount);
                RaisePropertyChanged(() => Commands);
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => Description);
            }
        }
    }
}
