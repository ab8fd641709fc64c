/*
 * Presents a cycle instruction as a list of command view models and keeps that list in step with
 * the wrapped CustomCycleInstruction. LoadCommands rebuilds the list from the model's
 * InstrumentCommands in IndexPosition order and subscribes to each item's PropertyChanged, so a
 * Duration change re-raises Duration and Description here. The copy constructor builds a fresh
 * CustomCycleInstruction from the source's mix, wait and measure commands. Reorder and
 * RefreshCommands both end in LoadCommands, and RefreshCommands restores the HasOccured and
 * IsActive flags by list position afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using CommonServiceLocator;

using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;


using Xfe.View.Runtime.ViewModel.Commands;


namespace Xfe.View.Runtime.ViewModel.Instructions
{
    public class CustomInstructionViewModel : ProtocolInstructionBaseViewModel, ICustomInstructionViewModel
    {
        /// <summary>
        /// Model whose InstrumentCommands are the source of the Commands list; LoadCommands reads
        /// it, so it must be set before LoadCommands is first called.
        /// </summary>
        readonly CustomCycleInstruction _customCycleModel;
        ICommandViewModelBase _selectedCommand;

        public CustomInstructionViewModel(IXfeAssay xfeAssay, CustomCycleInstruction instruction): base(xfeAssay, instruction)
        {
            Icon = "/XFE.Presentation.Styles;component/Images/cycle-Icon-64.png";
            Name = "Cycle";
            _customCycleModel = instruction;
            LoadCommands();
            IsEditable = true;
            IsEnabled = true;
        }
        public CustomInstructionViewModel(CustomInstructionViewModel source)
            : base(source)
        {
            Icon = "/XFE.Presentation.Styles;component/Images/cycle-Icon-64.png";

            CustomCycleInstruction orig = source.Instruction as CustomCycleInstruction;
            if (orig != null)
            {
                // Only InstructionName is carried onto the new instruction; its commands are added
                // one by one below.
                var newcustomCycle = new CustomCycleInstruction
                {
                    InstructionName = orig.InstructionName,
                };

                _customCycleModel = newcustomCycle;

                foreach (var commandBase in orig.InstrumentCommands.ToArray())
                {
                    // CopyCycleCommand returns null for calculation and interrupt commands, so
                    // those are left out of the copy.
                    var cmd = CopyCycleCommand(commandBase);
                    if (cmd != null)
                    {
                        _customCycleModel.InstrumentCommands.Add(cmd);
                    }
                }
            }

            LoadCommands();
            // Points Instruction at the new copy instead of the source's instruction.
            Instruction = _customCycleModel;
            IsEditable = true;
            IsEnabled = source.IsEnabled;
        }

        

        public override TimeSpan Duration
        {
            // Sums each command's duration in seconds, so a 30 s mix and a 90 s wait give 120 s.
            get { return TimeSpan.FromSeconds(Commands.Sum(cmd => cmd.Duration.TotalSeconds)); }
        }

        public TimeSpan TotalMeasureTime
        {
            get { return AssayHelper.GetTotalDuration(_customCycleModel); }
        }

        public ICommandViewModelBase SelectedCommand
        {
            get { return _selectedCommand; }
            set
            {
                // Skips the change notification and UpdateCommands when the same command is
                // assigned again.
                if (_selectedCommand == value)
                {
                    return;
                }
                _selectedCommand = value;
                RaisePropertyChanged(() => SelectedCommand);
                UpdateCommands();
            }
        }


#region implemented methods

        public override void RefreshCommands()
        {
            // LoadCommands replaces every view model, which loses their HasOccured and IsActive
            // flags, so their positions are recorded first.
            List<int> hasOccured = new List<int>();
            int isActiveIndex = -1;
            int position = 0;

            foreach (var command in Commands)
            {
                if (command.HasOccured)
                {
                    hasOccured.Add(position);
                }

                if (command.IsActive)
                {
                    isActiveIndex = position;
                }
                position++;
            }


            LoadCommands();


            foreach (var index in hasOccured)
            {
                // Guards against a rebuilt list that is shorter than the old one.
                if (index < Commands.Count)
                {
                    Commands[index].HasOccured = true;
                }
            }

            // Only the last active position found is restored.
            if (isActiveIndex >= 0)
            {
                Commands[isActiveIndex].IsActive = true;
            }

        }

#endregion

        void LoadCommands()
        {
            // Unhooks the old view models so they stop calling CmdPropertyChanged once they are
            // discarded.
            foreach (var command in Commands)
            {
                ((CommandViewModelBase) command).PropertyChanged -= CmdPropertyChanged;
            }

            Commands.Clear();

            foreach (var command in _customCycleModel.InstrumentCommands.OrderBy(p => p.IndexPosition).ToList())
            {
                // Each check is separate, so a command of any other type gets no view model and is
                // skipped.
                if (command is MixCommand)
                {
                    Commands.Add(new MixCommandViewModel(command, assayInstrument));

                }
                if (command is WaitCommand)
                {
                    Commands.Add(new WaitCommandViewModel(command, assayInstrument));
                }

                if (command is MeasureCommand)
                {
                    Commands.Add(new MeasureCommandViewModel(command, assayInstrument));

                }

                if (command is CalculationCommand)
                {
                    Commands.Add(new CalculateCommandViewModel(command, assayInstrument));

                }

                if (command is InterruptCommand)
                {
                    Commands.Add(new InterruptCommandViewModel(command, assayInstrument));
                }

            }

            foreach (var command in Commands)
            {
                ((CommandViewModelBase) command).PropertyChanged += CmdPropertyChanged;

            }
            // The list has changed, so the summed duration may differ.
            RaisePropertyChanged(() => Duration);
        }

        void CmdPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Duration")
            {
                RaisePropertyChanged(() => Duration);

                // Description is built from the commands' descriptions, so it is raised together
                // with Duration.
                RaisePropertyChanged(() => Description);
            }

        }

        public void Reorder(int oldIndex, int newIndex)
        {
            var item = Commands.FirstOrDefault(i => i.IndexPosition == oldIndex);
            if (item != null)
            {
                // Sets a half step below newIndex so that sorting by ColumnPosition puts the item
                // just before the command at newIndex; newIndex 2 gives 1.5, which sorts between 1
                // and 2.
                item.ColumnPosition = newIndex - 0.5;
            }
            Reorder();
        }

        void Reorder()
        {
            // Keeps the selection, since LoadCommands replaces the view models it points to.
            ICommandViewModelBase save = SelectedCommand;

            List<ICommandViewModelBase> cmds = Commands.ToList().OrderBy(p => p.ColumnPosition).ToList();
            for (int i = 0; i < cmds.Count; i++)
            {
                // Renumbers from 1 in ColumnPosition order before LoadCommands rebuilds the list
                // sorted by IndexPosition.
                cmds[i].IndexPosition = i + 1;
            }
            LoadCommands();
            UpdateCommands();
            // Reselects by matching the saved IndexPosition, because the old view model is gone;
            // the result is null if nothing was selected or no command has that position.
            SelectedCommand = Commands.FirstOrDefault(c => save != null && c.IndexPosition == save.IndexPosition);
        }

        /// <summary>
        /// Copies only Duration onto a new mix, wait or measure command and returns null for any
        /// other type.
        /// </summary>
        static InstrumentCommandBase CopyCycleCommand(InstrumentCommandBase cmd)
        {
            InstrumentCommandBase copy = null;
            if (cmd is MixCommand)
            {
                MixCommand command = cmd as MixCommand;
                copy = new MixCommand
                {
                    Duration = command.Duration,
                };
            }
            else
            {
                if (cmd is WaitCommand)
                {
                    WaitCommand command = cmd as WaitCommand;
                    copy = new WaitCommand
                    {
                        Duration = command.Duration,
                    };
                }
                else
                {
                    if (cmd is MeasureCommand)
                    {
                        MeasureCommand command = cmd as MeasureCommand;
                        copy = new MeasureCommand
                        {
                            Duration = command.Duration,
                        };
                    }
                }
            }

            return copy;
        }

        public override string Description
        {
            get
            {
                // Appends each description with a trailing comma, and the last comma is then cut
                // off: "Mix,Wait," becomes "Mix,Wait". An empty list leaves the string empty.
                string desc = Commands.Aggregate("", (current, cmd) => current + (cmd.Description + ","));
                if (!string.IsNullOrWhiteSpace(desc))
                {
                    desc = desc.Substring(0, desc.Length - 1);
                }

                return string.Format("Each of the following commands are performed in order: {0}", desc);
            }
        }
    }
}
