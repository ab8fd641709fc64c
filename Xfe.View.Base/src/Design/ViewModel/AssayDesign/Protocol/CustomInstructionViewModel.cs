/*
 * Presents a custom cycle instruction as an editable, ordered list of mix, wait, measure and
 * interrupt command view models built from the cycle's InstrumentCommands. Every edit (add, paste,
 * duplicate, remove, move, drag reorder) changes the model list or the positions first, then calls
 * LoadCommands to rebuild the view-model list from the model sorted by IndexPosition. Moves work
 * by giving a command a fractional ColumnPosition, sorting on it and renumbering IndexPosition
 * 1..n. Each rebuilt child is hooked so its Duration changes re-raise this instruction's Duration
 * and Description. Each Add/Move/Remove/Duplicate action is gated by a SecurityService permission,
 * and UpdateCommands refreshes those gates whenever the selection changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using Xfe.View.Base.ViewModel.Protocol;
using Xfe.View.Base.ViewModel.Protocol.Commands;

namespace Xfe.View.Design.ViewModel.AssayDesign.Protocol
{
    public class CustomInstructionViewModel : ProtocolInstructionBaseViewModel, ICustomInstructionViewModel
    {
        /// <summary>
        /// The cycle model that owns the instrument commands; every rebuild reads from it, so it
        /// must be assigned before LoadCommands runs.
        /// </summary>
        private readonly CustomCycleInstruction _customCycleModel;

        /// <summary>
        /// Backing field for SelectedCommand; several CanExecute checks and all move, remove and
        /// duplicate actions act on this item.
        /// </summary>
        private ICommandViewModelBase _selectedCommand;

        public CustomInstructionViewModel(IXfeAssay IXfeAssay, CustomCycleInstruction instruction) : base(IXfeAssay, instruction)
        {

            Icon = "/XFE.Presentation.Styles;component/Images/cycle-Icon-64.png";
            Name = "Cycle";             
            _customCycleModel  = instruction;
            // Runs after the model field is set because LoadCommands reads it; the relay commands
            // are created afterwards.
            LoadCommands();             
            AddMixCommand = new RelayCommand(ExecuteAddMix, CanAddMix);
            AddWaitCommand = new RelayCommand(ExecuteAddWait, CanAddWait);
            AddInterruptCommand = new RelayCommand(ExecuteAddInterrupt, CanAddInterrupt);          
            AddMeasureCommand = new RelayCommand(ExecuteAddMeasure, CanAddMeasure);
            MoveItemDownCommand = new RelayCommand(ExecuteMoveItemDown, CanMoveItemDown);
            MoveItemUpCommand = new RelayCommand(ExecuteMoveItemUp, CanMoveItemUp);
            RemoveItemCommand = new RelayCommand(ExecuteRemoveItem, CanRemoveItem);
            DuplicateItemCommand = new RelayCommand(ExecuteDuplicateItem, CanDuplicateItem);
            IsEditable = true;
            IsEnabled = true;
        }

        /// <summary>
        /// Copy constructor: builds a separate cycle model from the source's instruction so edits
        /// here do not change the source's command list.
        /// </summary>
        public CustomInstructionViewModel(CustomInstructionViewModel obj) : base(obj)
        {
            Icon = "/XFE.Presentation.Styles;component/Images/cycle-Icon-64.png";
            AddMixCommand = new RelayCommand(ExecuteAddMix, CanAddMix);
            AddWaitCommand = new RelayCommand(ExecuteAddWait, CanAddWait);
            AddMeasureCommand = new RelayCommand(ExecuteAddMeasure, CanAddMeasure);
            AddInterruptCommand = new RelayCommand(ExecuteAddInterrupt, CanAddInterrupt);
            MoveItemDownCommand = new RelayCommand(ExecuteMoveItemDown, CanMoveItemDown);
            MoveItemUpCommand = new RelayCommand(ExecuteMoveItemUp, CanMoveItemUp);
            RemoveItemCommand = new RelayCommand(ExecuteRemoveItem, CanRemoveItem);
            DuplicateItemCommand = new RelayCommand(ExecuteDuplicateItem, CanDuplicateItem);
            if (obj.Instruction is CustomCycleInstruction)
            {

                var instruction = (CustomCycleInstruction)obj.Instruction;

                // make a deep copy of the model
                _customCycleModel = new CustomCycleInstruction { InstructionName = instruction.InstructionName };

                // Each copied command keeps its source IndexPosition so the copy has the same
                // order; commands that CopyCycleCommand cannot copy get null back and are left
                // out.
                foreach (var cmd in instruction.InstrumentCommands)
                {

                    var newcmd = CopyCycleCommand(cmd);
                    if (newcmd !=null)
                    {
                        newcmd.IndexPosition = cmd.IndexPosition;
                        _customCycleModel.InstrumentCommands.Add(newcmd);
                    }
                }
            }
            
            // Rebuilds the view models from the copied model, then points Instruction at the copy
            // rather than the source's model.
            LoadCommands();
            Instruction = _customCycleModel;
            IsEditable = true;
            IsEnabled = obj.IsEnabled;
    }

        /// <summary>
        /// Keeps the HasOccured flags across a rebuild: it records the IndexPosition of each
        /// flagged command, rebuilds, then flags the command at list index position minus one. For
        /// example, flags at positions 1 and 3 with only two commands after the rebuild restore
        /// only the first, because 3 is outside 1..Count.
        /// </summary>
        public override void RefreshCommands()
        {
            List<int> occurances =  new List<int>();
             foreach (var item in Commands)
             {
                 if (item.HasOccured)
                 {
                     occurances.Add(item.IndexPosition);
                 }
             }


            LoadCommands();
             foreach (var item in occurances)
             {
                 // Positions are 1-based, so the check keeps only values that map to an existing
                 // index 0..Count-1.
                 if (item > 0 && item <= Commands.Count)
                 {
                     Commands[item - 1].HasOccured = true;
                 }
             }
        }

        /// <summary>
        /// Rebuilds Commands from the model, sorted by IndexPosition, so list order and positions
        /// match. Handlers come off the old view models before Clear so discarded ones stop
        /// forwarding Duration changes here; each new one gets the handler attached. The casts
        /// require every entry to be a CommandViewModelBase.
        /// </summary>
        private void  LoadCommands()
        {
            foreach (var cmd in Commands)
            {
             ((CommandViewModelBase)cmd).PropertyChanged -= CmdPropertyChanged;
            }

            // Need to clear out the command viewmodel list
            Commands.Clear();

            // Model commands that are none of the four handled types get no view model, so
            // Commands can hold fewer entries than the model list.
            foreach (var command in _customCycleModel.InstrumentCommands.OrderBy(p => p.IndexPosition).ToList())
            {
                if (command is MixCommand)
                {
                    Commands.Add(new MixCommandViewModel(command, assayInstrument,Assay));
                }
                if (command is WaitCommand)
                {                    
                    Commands.Add(new WaitCommandViewModel(command, assayInstrument, Assay));
                }
                if (command is MeasureCommand)
                {
                   
                    Commands.Add(new MeasureCommandViewModel(command, assayInstrument, Assay));
                }
                if (command is InterruptCommand)
                {                   
                    Commands.Add(new InterruptCommandViewModel(command, assayInstrument, Assay));
                }
            }

            foreach (var cmd in Commands)
            {
                ((CommandViewModelBase)cmd).PropertyChanged += CmdPropertyChanged;
            }

            // Duration is computed from Commands, so it must be re-raised after every rebuild.
            RaisePropertyChanged(() => Duration);
        }

        /// <summary>
        /// Sum of the child durations in seconds, e.g. a 30 s mix plus a 60 s wait gives 90 s; an
        /// interrupt added with zero duration leaves it unchanged.
        /// </summary>
        public override TimeSpan Duration
        {
            get { return TimeSpan.FromSeconds(Commands.Sum(cmd => cmd.Duration.TotalSeconds)); }
        }

        public TimeSpan TotalMeasureTime
        {
            get
            {
                return AssayHelper.GetTotalDuration(_customCycleModel);
            }
        }

        public ICommandViewModelBase SelectedCommand
        {
            get
            {
                return _selectedCommand;
            }

            // Re-setting the same item returns early and raises nothing; a real change refreshes
            // CanExecute, since the move, remove and duplicate checks depend on the selection.
            set
            {
                if (_selectedCommand == value)
                {
                    return;
                }

                _selectedCommand = value;
                RaisePropertyChanged(() => SelectedCommand);
                UpdateCommands();
            }
        }

        /// <summary>
        /// A child Duration change alters this instruction's total and its Description text, which
        /// includes each child's description, so both are re-raised.
        /// </summary>
        private void CmdPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Duration")
            {
                RaisePropertyChanged(() => Duration);

                RaisePropertyChanged(() => Description);
            }
        }


        /// <summary>
        /// Copies the selected command's model rather than the argument passed in.
        /// </summary>
        public override void ExecuteCopy(object arg)
        {
            base.ExecuteCopy(SelectedCommand.Command);        
        }

        /// <summary>
        /// Cut puts the command on the clipboard through the base, then removes it, which still
        /// asks the user to confirm.
        /// </summary>
        public override void ExecuteCut(object arg)
        {
            base.ExecuteCut(SelectedCommand.Command);
            ExecuteRemoveItem(SelectedCommand);
        }

        /// <summary>
        /// Duplicate at this level reinserts whatever the clipboard holds, the same as paste.
        /// </summary>
        public override void ExecuteDuplicate(object arg)
        {
           ExecutePaste(arg);
        }

        /// <summary>
        /// Reads the clipboard entry stored under this format name; the as-cast gives null when it
        /// is absent or not a command, and nothing happens then. A fresh copy is added so the model
        /// never holds the clipboard object itself.
        /// </summary>
        public override  void ExecutePaste(object arg)
        {
            var cmd = System.Windows.Clipboard.GetData("SeahorseClipboardObject") as InstrumentCommandBase;
            if (cmd != null)
            {
                var newcmd = CopyCycleCommand(cmd);
                if (newcmd == null)
                    return;
                _customCycleModel.InstrumentCommands.Add(newcmd);
                LoadCommands();
                RaisePropertyChanged(() => Duration);
            }
        }

        /// <summary>
        /// Gives the dragged command a ColumnPosition half a step past the target so sorting places
        /// it there. For example, moving position 2 to 4 sets 4.5, which sorts after a value of 4
        /// and before 5; moving 4 to 1 sets 0.5, which sorts before 1.
        /// </summary>
        public void Reorder(int oldIndex, int newIndex)
        {
            var oldCmd = Commands.FirstOrDefault(i => i.IndexPosition == oldIndex);

            if (newIndex > oldIndex)
            {
                if (oldCmd != null) oldCmd.ColumnPosition = newIndex + 0.5;
            }
            else
            {
                if (oldCmd != null) oldCmd.ColumnPosition = newIndex - 0.5;
            }
            Reorder();
        }

        /// <summary>
        /// Sorts the current view models by ColumnPosition and renumbers IndexPosition 1..n in that
        /// order. The rebuild then sorts the model by IndexPosition, so the new numbers set the new
        /// order. The selection is restored by position afterwards because the rebuild replaces
        /// every view model.
        /// </summary>
        private void Reorder()
        {
            var save = SelectedCommand;
            var list = Commands.ToList().OrderBy(p => p.ColumnPosition).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                list[i].IndexPosition = i+1;
            }
            LoadCommands();
            UpdateCommands();

            if(save!=null)
                SelectedCommand = Commands.FirstOrDefault(c => c.IndexPosition == save.IndexPosition);
        }

        /// <summary>
        /// Makes a new command of the same type carrying only Duration; mix, wait and measure are
        /// handled, and any other type, such as an interrupt, returns null. Callers skip it when
        /// null.
        /// </summary>
        private static InstrumentCommandBase CopyCycleCommand(InstrumentCommandBase cmd)
        {
            InstrumentCommandBase newCmd = null;
            if (cmd is MixCommand)
            {
                var existingMix = cmd as MixCommand;

                newCmd = new MixCommand { Duration = existingMix.Duration };
            }
            else if (cmd is WaitCommand)
            {
                var existingWait = cmd as WaitCommand;

                newCmd = new WaitCommand { Duration = existingWait.Duration };
            }
            else if (cmd is MeasureCommand)
            {
                var existingMeasure = cmd as MeasureCommand;

                newCmd = new MeasureCommand {Duration = existingMeasure.Duration};
            }
            return newCmd;
        }

        #region UpdateCommands
        /// <summary>
        /// Returns early while the relay commands are still unassigned, as before the constructors
        /// create them; otherwise it refreshes the base commands, then this class's add, move and
        /// remove commands.
        /// </summary>
        public override void UpdateCommands()
        {
            if (AddMixCommand == null) return;

            base.UpdateCommands();

            AddMixCommand.OnCanExecuteChanged();
            AddWaitCommand.OnCanExecuteChanged();
            AddInterruptCommand.OnCanExecuteChanged();

            MoveItemDownCommand.OnCanExecuteChanged();
            MoveItemUpCommand.OnCanExecuteChanged();
            RemoveItemCommand.OnCanExecuteChanged();

            AddMeasureCommand.OnCanExecuteChanged();          
        }

        public RelayCommand AddMixCommand { get; private set; }
        /// <summary>
        /// Allowed only when the security service is present and grants the permission; a thrown
        /// exception is handled and leaves the result false.
        /// </summary>
        public virtual bool CanAddMix(object arg)
        {
            var canExecute = false;

            try
            {
                if (SecurityService == null) return false;

                if (SecurityService.CanDo(MIRONO.Client.Domain.Permission.Protocol_Add_Cycle_Fluidics))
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
        /// Checks the default mix time against CanAddThisDuration and warns instead of adding when
        /// it is refused. The new mix takes position Count+1, e.g. 4 when three commands exist, so
        /// it sorts last and the final entry after the rebuild is the one selected.
        /// </summary>
        public virtual void ExecuteAddMix(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteAddMix;");

                var assayDuration = AssayHelper.GetAssayTotalTimeDuration(Assay);
                var thisDuration = new TimeSpan();
                thisDuration += assayInstrument.DefaultMixTime;

                if (!CanAddThisDuration(thisDuration))
                {
                    DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                    return;
                }

                _customCycleModel.InstrumentCommands.Add(new MixCommand { Duration = assayInstrument.DefaultMixTime, IndexPosition = _customCycleModel.InstrumentCommands.Count + 1 });
                LoadCommands();

                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => CommandCount);

                //Select it
                SelectedCommand = Commands[Commands.Count-1];
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand AddWaitCommand { get; private set; }
        /// <summary>
        /// Same pattern as CanAddMix, but with the cycle wait permission.
        /// </summary>
        public virtual bool CanAddWait(object arg)
        {
            var canExecute = false;

            try
            {
                if (SecurityService == null) return false;

                if (SecurityService.CanDo(MIRONO.Client.Domain.Permission.Protocol_Add_Cycle_Wait))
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
        /// Same flow as adding a mix, using the default wait time for both the duration check and
        /// the new command, which is appended last and selected.
        /// </summary>
        public virtual void ExecuteAddWait(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteAddWait;");

                var assayDuration = AssayHelper.GetAssayTotalTimeDuration(Assay);
                var thisDuration = new TimeSpan();
                thisDuration += assayInstrument.DefaultWaitTime;

                if (!CanAddThisDuration(thisDuration))
                {
                    DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                    return;
                }

                _customCycleModel.InstrumentCommands.Add(new WaitCommand { Duration = assayInstrument.DefaultWaitTime, IndexPosition = _customCycleModel.InstrumentCommands.Count + 1 });
                LoadCommands();

                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => CommandCount);

                //Select it
                SelectedCommand = Commands[Commands.Count-1];

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand AddMeasureCommand { get; private set; }
        /// <summary>
        /// Same pattern as CanAddMix, but with the cycle measure permission.
        /// </summary>
        public virtual bool CanAddMeasure(object arg)
        {
            var canExecute = false;

            try
            {
                if (SecurityService == null) return false;

                if (SecurityService.CanDo(MIRONO.Client.Domain.Permission.Protocol_Add_Cycle_Measure))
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
        /// Appends a measure with the default measure time at position Count+1; unlike mix and
        /// wait, no duration check is made and the selection is left as it was.
        /// </summary>
        public virtual void ExecuteAddMeasure(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteAddMeasure;");

                _customCycleModel.InstrumentCommands.Add(new MeasureCommand { Duration = assayInstrument.DefaultMeasureTime, IndexPosition = _customCycleModel.InstrumentCommands.Count + 1 });
               LoadCommands();

                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => CommandCount);

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand AddInterruptCommand { get; private set; }
        /// <summary>
        /// Same pattern as CanAddMix, but with the cycle interrupt permission.
        /// </summary>
        public virtual bool CanAddInterrupt(object arg)
        {
            var canExecute = false;

            try
            {
                if (SecurityService == null) return false;

                if (SecurityService.CanDo(MIRONO.Client.Domain.Permission.Protocol_Add_Cycle_Interrupt))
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
        /// Appends a zero-length interrupt at the end; the duration check is not needed because the
        /// total does not grow, and the selection is not changed.
        /// </summary>
        public virtual void ExecuteAddInterrupt(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteAddInterrupt;");

                _customCycleModel.InstrumentCommands.Add(new InterruptCommand { Duration = TimeSpan.FromSeconds(0), IndexPosition = _customCycleModel.InstrumentCommands.Count + 1 });
                LoadCommands();

                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => CommandCount);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand MoveItemDownCommand { get; private set; }
        /// <summary>
        /// Positions run 1..Count, so moving down needs a selected command that is not last, plus
        /// the move-down permission.
        /// </summary>
        public virtual bool CanMoveItemDown(object arg)
        {
            var canExecute = false;
            try
            {
                if (SecurityService == null) return false;
                if (SecurityService.CanDo(MIRONO.Client.Domain.Permission.Protocol_Edit_Cycle_Move_Down)
                    && SelectedCommand != null
                    && SelectedCommand.IndexPosition < Commands.Count)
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
        /// Adding 1.5 moves the command past its next neighbour, e.g. position 2 gets 3.5 and sorts
        /// between 3 and 4; Reorder then renumbers it to 3.
        /// </summary>
        public virtual void ExecuteMoveItemDown(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteMoveItemDown;");

                if (SelectedCommand != null)
                    SelectedCommand.ColumnPosition = SelectedCommand.ColumnPosition + 1.5;

                Reorder();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand MoveItemUpCommand { get; private set; }
        /// <summary>
        /// Moving up needs a selected command past position 1, plus the move-up permission.
        /// </summary>
        public virtual bool CanMoveItemUp(object arg)
        {
            var canExecute = false;
            try
            {
                if (SecurityService == null) return false;
                if (SecurityService.CanDo(MIRONO.Client.Domain.Permission.Protocol_Edit_Cycle_Move_Up)
                    && SelectedCommand != null
                    && SelectedCommand.IndexPosition > 1)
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
        /// Subtracting 1.5 moves the command before its previous neighbour, e.g. 3 gets 1.5 and
        /// sorts between 1 and 2, then becomes 2 after Reorder.
        /// </summary>
        public virtual void ExecuteMoveItemUp(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteMoveItemUp;");

                if (SelectedCommand != null)
                    SelectedCommand.ColumnPosition = SelectedCommand.ColumnPosition - 1.5;

                Reorder();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Counts model commands, so it can differ from Commands.Count when a model command has no
        /// view model; the setter does nothing.
        /// </summary>
        public int CommandCount
        {
            get { return _customCycleModel.InstrumentCommands.Count; }
            set { }
        }

        public RelayCommand RemoveItemCommand { get; private set; }
        /// <summary>
        /// Needs a selected command and the remove-instruction permission.
        /// </summary>
        public virtual bool CanRemoveItem(object arg)
        {
            var canExecute = false;
            try
            {
                if (SecurityService == null) return false;

                if (SecurityService.CanDo(MIRONO.Client.Domain.Permission.Assay_Design_Protocol_Cycle_Remove_Instruction)
                    && SelectedCommand != null)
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
        /// After confirmation, it removes the first model command whose position matches the
        /// selection, then rebuilds and renumbers to close the gap. For example, removing 2 from 1,
        /// 2, 3 leaves 1, 2. The first remaining command becomes selected, or null when the list is
        /// empty.
        /// </summary>
        public virtual void ExecuteRemoveItem(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteRemoveItem;");
                if (SelectedCommand != null)
                {
                    if (!DialogService.Question("Are you sure?", "Are you sure you want to remove this command from the instruction?", "Yes", "No"))
                        return;

                    foreach (var instrumentCommand in _customCycleModel.InstrumentCommands)
                    {
                        if (instrumentCommand.IndexPosition == SelectedCommand.IndexPosition)
                        {
                            _customCycleModel.InstrumentCommands.Remove(instrumentCommand);
                            // Leaving the loop right after Remove avoids enumerating a collection
                            // that has just changed.
                            break;
                        }

                    }
                }

                LoadCommands();
                Reorder();

                SelectedCommand = Commands.FirstOrDefault();
                RaisePropertyChanged(() => Duration);
                RaisePropertyChanged(() => CommandCount);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        
        public RelayCommand DuplicateItemCommand { get; private set; }
        /// <summary>
        /// Needs a selected command and the duplicate-command permission.
        /// </summary>
        public virtual bool CanDuplicateItem(object arg)
        {
            var canExecute = false;
            try
            {
                if (SecurityService == null) return false;

                if (SecurityService.CanDo(MIRONO.Client.Domain.Permission.Assay_Design_Protocol_Cycle_Edit_Duplicate_Command)
                    && SelectedCommand != null)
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
        /// Inserts a same-duration copy at model list index equal to the selection's 1-based
        /// position, just after it when list order matches positions. The type copied depends on
        /// the command parameter: a mix or wait view model; any other parameter inserts nothing but
        /// still rebuilds. The new item is then selected by 0-based index oldIndex, e.g. a
        /// selection at position 2 selects Commands[2], the third entry.
        /// </summary>
        public virtual void ExecuteDuplicateItem(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteDuplicateItem;");
                var oldIndex = -1;

                if (SelectedCommand != null)
                {
                    oldIndex = SelectedCommand.IndexPosition;

                    var assayDuration = AssayHelper.GetAssayTotalTimeDuration(Assay);
                    var thisDuration = new TimeSpan();
                    thisDuration += SelectedCommand.Duration;

                    // A duplicate adds the selected command's duration to the assay, so the same
                    // limit check as adding a new command applies.
                    if (!CanAddThisDuration(thisDuration))
                    {
                        DialogService.ShowWarning("Assay Error", DurationErrorString, "Ok");
                        return;
                    }

                    if (arg is MixCommandViewModel)
                    {
                        _customCycleModel.InstrumentCommands.Insert(SelectedCommand.IndexPosition,
                            new MixCommand
                            {
                                Duration = SelectedCommand.Duration,
                                IndexPosition = SelectedCommand.IndexPosition + 1
                            });
                    }
                    else if (arg is WaitCommandViewModel)
                    {
                        _customCycleModel.InstrumentCommands.Insert(SelectedCommand.IndexPosition,
                            new WaitCommand
                            {
                                Duration = SelectedCommand.Duration,
                                IndexPosition = SelectedCommand.IndexPosition
                            });
                    }

                }

                LoadCommands();
                Reorder();

                if (oldIndex > 0)
                {
                    SelectedCommand = Commands[oldIndex];
                }
                RaisePropertyChanged(() => Duration);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        /// <summary>
        /// Joins the child descriptions with commas and drops the trailing comma, e.g. "A,B,"
        /// becomes "A,B". With no commands only the lead-in sentence is returned.
        /// </summary>
        public override string Description
        {
            get
            {
                var ret = Commands.Aggregate("", (current, cmd) => current + (cmd.Description + ","));
                if (!string.IsNullOrWhiteSpace(ret))
                {
                    ret = ret.Substring(0, ret.Length - 1);
                }
                return string.Format("Each of the following commands are performed in order: {0}", ret);
            }
        }
    }
}
