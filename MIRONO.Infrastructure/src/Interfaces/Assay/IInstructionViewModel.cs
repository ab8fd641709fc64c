/*
 * Defines the view model of one protocol instruction. It holds the wrapped IInstructionBase, its
 * timing and column placement, and cycle progress with pause settings per cycle. It also holds an
 * ObservableCollection of command view models. It is disposable and offers Deactivate, Refresh and
 * RefreshCommands to its owner.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MIRONO.Infrastructure.Events;

namespace MIRONO.Infrastructure.Interfaces.Assay
{
    /// <summary>
    /// Common interface to the class defining the view model of an Instruction
    /// </summary>
    public interface IInstructionViewModel : IDisposable
    {
        TimeSpan Duration { get; }
        int Position { get; set; }
        /// <summary>
        /// Declared as decimal, while ICommandViewModelBase.ColumnPosition is a double, so values
        /// passed between the two need a conversion.
        /// </summary>
        decimal ColumnPosition { get; set; }
        IInstructionBase Instruction { get; }
        void Deactivate();
        bool IsComplete { get; set; }
        string CurrentStatus { get; set; }
        int CycleCount { get; set; }
        int CurrentCycle { get; set; }
        List<int> PauseBeforeCycles { get; set; }
        List<bool> EquilibrateAfterPauses { get; set; }
        List<int> PauseTimes { get; set; }
        string Icon { get; set; }
        bool IsActiveAndRunning { get; set; }
        bool IsEditable { get; set; }
        bool IsDuplicable { get; set; }
        ProtocolSubInstruction CurrentOperation { get; set; }
        void Refresh();
        void RefreshCommands();
        /// <summary>
        /// EstimateDuration is optional and defaults to 0 when omitted.
        /// </summary>
        void SetCurrentStatus(int loop, int protocolIndex, ProtocolSubInstruction instruction, int EstimateDuration = 0);
        ObservableCollection<ICommandViewModelBase> Commands { get; }
        void InsertPause(int cycle);
        void RemoveEquilibrateInPause(int cycle);
    }
}
