/*
 * Keeps ProtocolDesignItems as a rebuilt mirror of the assay's protocol instructions. Every edit
 * goes through AssayHelper or changes the instruction list directly. LoadInstructions then
 * disposes all view models and recreates them in position order, and ProtocolChanged refreshes the
 * total time and the command states. The commands are enabled only when an assay is set, it has
 * not run and the security service grants the matching permission. Adds and duplicates first check
 * the extra time against the instrument's hour limit, and they stop after a warning when it does
 * not fit.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using Mirono.View.Design.ViewModel.AssayDesign.Protocol;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using Xfe.View.Design.ViewModel.AssayDesign.Protocol;

namespace Xfe.View.Base.ViewModel.Protocol
{
    /// <summary>
    /// The protocol step of the assay design: one view model per protocol instruction, in protocol
    /// order. Measurement and injection steps are added at the end, duplicated after their original,
    /// removed and moved; the calibration step stays first and locked steps stay as they are. A step
    /// whose time would take the protocol past the instrument's limit is refused, and so is an
    /// injection when every port is already injected by another step.
    /// </summary>
    [Export(typeof(AssayDesignProtocolViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("4")]
    public class AssayDesignProtocolViewModel : AssayBaseViewModel, IAssayDesignPart, IViewModel
    {
        /// <summary>
        /// Zero-based index into ProtocolDesignItems, not a protocol Position, which counts from 1.
        /// </summary>
        private int _newInstructionIndex;

        public AssayDesignProtocolViewModel()
        {
            Name = "Protocol";
            ProtocolDesignItems = new ObservableCollection<ProtocolInstructionBaseViewModel>();
            // Adding an injection and duplicating share the AddProtocolItem permission; adding a
            // measurement has its own.
            AddMeasurementCommand = new RelayCommand(ExecuteAddMeasurement, arg => CanEditProtocol(Permission.AddMeasure));
            AddInjectionCommand = new RelayCommand(ExecuteAddInjection, arg => CanEditProtocol(Permission.AddProtocolItem));
            RemoveProtocolItemCommand = new RelayCommand(ExecuteRemoveProtocolItem, arg => CanEditProtocol(Permission.RemoveProtocolItem));
            DuplicateInstructionCommand = new RelayCommand(ExecuteDuplicateInstruction, arg => CanEditProtocol(Permission.AddProtocolItem));
        }

        public ObservableCollection<ProtocolInstructionBaseViewModel> ProtocolDesignItems { get; private set; }

        /// <summary>The index of the step added last, which the view scrolls to.</summary>
        public int NewInstructionIndex
        {
            get { return _newInstructionIndex; }
            set
            {
                _newInstructionIndex = value;
                RaisePropertyChanged(() => NewInstructionIndex);
            }
        }

        public RelayCommand AddMeasurementCommand { get; private set; }

        public RelayCommand AddInjectionCommand { get; private set; }

        public RelayCommand RemoveProtocolItemCommand { get; private set; }

        public RelayCommand DuplicateInstructionCommand { get; private set; }

        public override void Initialize(IXfeAssay xfeAssay)
        {
            try
            {
                // An exception from the base call or from loading goes to ExceptionHelper instead
                // of propagating out of Initialize.
                base.Initialize(xfeAssay);
                LoadInstructions();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public override void SelectionChanged()
        {
            // Unlike Initialize, this rebuild does not catch exceptions.
            LoadInstructions();
        }

        private bool CanEditProtocol(Permission permission)
        {
            // Once the assay has run every edit command is disabled, whatever the permissions are.
            return Assay != null && !HasRun && SecurityService != null && SecurityService.CanDo(permission);
        }

        private void LoadInstructions()
        {
            // Every item is disposed and recreated, unchanged ones too, so no view model survives
            // a reload.
            foreach (var item in ProtocolDesignItems) item.Dispose();
            ProtocolDesignItems.Clear();
            if (Assay == null) return;

            // Order comes from Position, not from list order, and instruction types with no view
            // model are skipped, so an item's index matches Position - 1 only when every
            // instruction has one.
            foreach (var instruction in Assay.Protocol.Instructions.OrderBy(i => i.Position))
            {
                var item = CreateViewModel(instruction);
                if (item != null) ProtocolDesignItems.Add(item);
            }
        }

        private ProtocolInstructionBaseViewModel CreateViewModel(InstructionBase instruction)
        {
            if (instruction is CalibrationInstruction calibration) return new CalibrationInstructionViewModel(Assay, calibration);
            if (instruction is MeasurementInstruction measurement) return new MeasureInstructionViewModel(Assay, measurement);
            if (instruction is InjectionInstruction injection) return new InjectionInstructionViewModel(Assay, injection);
            if (instruction is CustomCycleInstruction custom) return new CustomInstructionViewModel(Assay, custom);
            return null;
        }

        /// <summary>Whether the protocol stays within the instrument's time limit with this much added.</summary>
        private bool FitsInProtocol(TimeSpan duration)
        {
            // Example: a 19.8-hour protocol plus an 18-minute step totals 20.1 hours, which a
            // 20-hour limit refuses. With no instrument there is no limit and any duration fits.
            var total = AssayHelper.GetAssayTotalTimeDuration(Assay) + duration;
            if (assayInstrument == null || total.TotalHours <= assayInstrument.AssayDurationLimitInHours) return true;

            DialogService.ShowWarning("Assay Error", "This step cannot be added to the Instrument Protocol. The maximum total time for an assay is " + assayInstrument.AssayDurationLimitInHours + " hours.", "Ok");
            return false;
        }

        private TimeSpan CycleTime(int cycles, TimeSpan mix, TimeSpan wait, TimeSpan measure)
        {
            // Example: 3 cycles of 3 minutes mix, 0 wait and 3 minutes measure gives 3 × 6 = 18
            // minutes.
            return TimeSpan.FromTicks((mix + wait + measure).Ticks * cycles);
        }

        private void InstructionAdded()
        {
            LoadInstructions();
            // Takes the new step to be the last item, which holds only when the add places it last
            // by position.
            NewInstructionIndex = ProtocolDesignItems.Count - 1;
            ProtocolChanged();
        }

        public virtual void ExecuteAddMeasurement(object arg)
        {
            try
            {
                var instrument = assayInstrument;
                // The fallbacks apply only with no instrument: 3 cycles of 3 minutes mix, no wait
                // and 3 minutes measure.
                int cycles = instrument?.DefaultCycleCount ?? 3;
                TimeSpan mix = instrument?.DefaultMixTime ?? TimeSpan.FromMinutes(3);
                TimeSpan wait = instrument?.DefaultWaitTime ?? TimeSpan.FromMinutes(0);
                TimeSpan measure = instrument?.DefaultMeasureTime ?? TimeSpan.FromMinutes(3);
                if (!FitsInProtocol(CycleTime(cycles, mix, wait, measure))) return;

                AssayHelper.AddMeasurementInstruction(Assay, "Measurement", cycles, mix, wait, measure, false);
                InstructionAdded();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>Adds an injection from the first port that no other step injects.</summary>
        public virtual void ExecuteAddInjection(object arg)
        {
            try
            {
                // Collects every port named by any injection step; SelectMany flattens steps that
                // inject several ports.
                var usedPorts = Assay.Protocol.Instructions.OfType<InjectionInstruction>().SelectMany(i => i.AssociatedPorts).ToList();
                // Free ports are sorted and the first is used. Example: ports 1 to 4 with 1 and 3
                // injected leaves 2 and 4, and port 2 is chosen.
                var freePort = Assay.Cartridge.Ports.Select(p => p.PortLocation).Where(p => !usedPorts.Contains(p)).OrderBy(p => p).ToList();
                // The port check comes before the time check, so a fully injected cartridge warns
                // about ports even when the time would also be exceeded.
                if (freePort.Count == 0)
                {
                    DialogService.ShowWarning("Assay Error", "Every port is already injected by a step of the protocol.", "Ok");
                    return;
                }

                var instrument = assayInstrument;
                int cycles = instrument?.DefaultCycleCount ?? 3;
                TimeSpan mix = instrument?.DefaultMixTime ?? TimeSpan.FromMinutes(3);
                TimeSpan wait = instrument?.DefaultWaitTime ?? TimeSpan.FromMinutes(0);
                TimeSpan measure = instrument?.DefaultMeasureTime ?? TimeSpan.FromMinutes(3);
                if (!FitsInProtocol(CycleTime(cycles, mix, wait, measure))) return;

                AssayHelper.AddInjectionInstruction(Assay, "Injection", freePort[0], cycles, mix, wait, measure, false);
                InstructionAdded();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public virtual void ExecuteRemoveProtocolItem(object arg)
        {
            try
            {
                var item = arg as ProtocolInstructionBaseViewModel;
                // Locked steps, the calibration step and an argument that is not an item view
                // model are all ignored without a message.
                if (item == null || item.IsLocked || item is CalibrationInstructionViewModel) return;

                // RemoveInstruction receives the instruction's index in the list, not its
                // Position.
                AssayHelper.RemoveInstruction(Assay, Assay.Protocol.Instructions.IndexOf((InstructionBase)item.Instruction));
                LoadInstructions();
                ProtocolChanged();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>Puts a copy of a measurement, injection or custom step right after it (an injection copy injects no port yet).</summary>
        public virtual void ExecuteDuplicateInstruction(object arg)
        {
            try
            {
                var item = arg as ProtocolInstructionBaseViewModel;
                // The time check uses the original's Duration, which the copy shares. Calibration
                // is never duplicated, but IsLocked is not checked here.
                if (item == null || item is CalibrationInstructionViewModel || !FitsInProtocol(item.Duration)) return;

                ProtocolInstructionBaseViewModel copy = null;
                if (item is MeasureInstructionViewModel measure) copy = new MeasureInstructionViewModel(measure);
                else if (item is InjectionInstructionViewModel injection) copy = new InjectionInstructionViewModel(injection);
                else if (item is CustomInstructionViewModel custom) copy = new CustomInstructionViewModel(custom);
                if (copy == null) return;

                // The copied view model only serves to clone the instruction; it is disposed once
                // the instruction is taken, and LoadInstructions builds a fresh view model for it.
                var instruction = (InstructionBase)copy.Instruction;
                // Positions count from 1, so item.Position + 1 places the copy directly after the
                // original.
                instruction.Position = item.Position + 1;
                copy.Dispose();
                AssayHelper.InsertInstruction(Assay, item.Position + 1, instruction);
                LoadInstructions();
                // Turns the 1-based position into a zero-based index. Example: duplicating the
                // step at position 3 puts the copy at position 4 and selects index 3, provided
                // positions run from 1 with no gaps.
                NewInstructionIndex = instruction.Position - 1;
                ProtocolChanged();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Moves the step at one position to another (positions count from 1); neither may be the
        /// first step, which is the calibration.
        /// </summary>
        public void Reorder(int sourcePosition, decimal targetPosition)
        {
            try
            {
                var instructions = Assay.Protocol.Instructions;
                var moved = instructions.FirstOrDefault(i => i.Position == sourcePosition);
                // The decimal target is truncated toward zero, so 3.7 becomes 3.
                int target = (int)targetPosition;
                // Position 1 is neither moved nor a target, and a target beyond the step count is
                // refused without a message.
                if (moved == null || sourcePosition <= 1 || target <= 1 || target > instructions.Count) return;

                instructions.Remove(moved);
                // Both Remove and Insert treat list order as position order, so the list must
                // already be sorted by Position. Because the count check ran before the Remove, a
                // target equal to the old count inserts at the end of the shortened list.
                instructions.Insert(target - 1, moved);
                // Every step is renumbered from list order so positions stay contiguous. Example:
                // moving position 4 to 2 in steps 1,2,3,4 gives the order 1,4,2,3, which is then
                // numbered 1 to 4.
                for (var i = 0; i < instructions.Count; i++) instructions[i].Position = i + 1;
                LoadInstructions();
                ProtocolChanged();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void ProtocolChanged()
        {
            // Tells bindings that the total protocol time may have changed after any add, remove,
            // duplicate or move.
            RaisePropertyChanged(() => TotalProtocolTime);
            UpdateCommands();
        }

        public override void UpdateCommands()
        {
            base.UpdateCommands();
            // The null-conditional calls skip commands that do not exist yet, as when this
            // override runs before the constructor body has created them.
            AddMeasurementCommand?.OnCanExecuteChanged();
            AddInjectionCommand?.OnCanExecuteChanged();
            RemoveProtocolItemCommand?.OnCanExecuteChanged();
            DuplicateInstructionCommand?.OnCanExecuteChanged();
        }

        public override void Dispose()
        {
            try
            {
                // The item view models are disposed before the base class; an exception from
                // either goes to ExceptionHelper.
                foreach (var item in ProtocolDesignItems) item.Dispose();
                ProtocolDesignItems.Clear();
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
    }
}
