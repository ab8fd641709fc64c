using System;
using System.ComponentModel.Composition;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Runtime.ViewModel
{
    /// <summary>The dialog that edits the number of cycles of one protocol item while the assay runs.</summary>
    public interface IModifyNumCycleWindow
    {
    }

    /// <summary>
    /// The instruction editor of the run monitor: changes the cycle count of the protocol item it is
    /// given and tells the run through <see cref="ProtocolItemEditEvent" />, with the time the
    /// later steps move by.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ModifyNumCycleViewModel : WidgetViewModelBase<IModifyNumCycleWindow>
    {
        private XfeAssay _assay;
        private IInstructionViewModel _protocolItem;
        private int _numCycles;

        public ModifyNumCycleViewModel()
        {
            ApplyCommand = new RelayCommand(ExecuteApply, CanApply);
        }

        public override string Name
        {
            get { return "Edit Cycles"; }
        }

        public RelayCommand ApplyCommand { get; private set; }

        /// <summary>The cycle count the dialog shows; it starts at the item's count.</summary>
        public int NumCycles
        {
            get { return _numCycles; }
            set
            {
                _numCycles = value;
                RaisePropertyChanged(() => NumCycles);
                ApplyCommand.OnCanExecuteChanged();
            }
        }

        /// <summary>Cycles already run (or running) cannot be taken away.</summary>
        public int MinCycles
        {
            get { return _protocolItem == null ? 0 : Math.Max(0, _protocolItem.CurrentCycle); }
        }

        public void SetAssay(XfeAssay assay)
        {
            _assay = assay;
        }

        public void SetProtocolItem(IInstructionViewModel protocolItem)
        {
            _protocolItem = protocolItem;
            _numCycles = protocolItem == null ? 0 : protocolItem.CycleCount;
            RaisePropertyChanged(() => NumCycles);
            RaisePropertyChanged(() => MinCycles);
        }

        public void ExecuteShowWidgetDialog()
        {
            ExecuteShowWidgetDialog(null);
        }

        private bool CanApply(object arg)
        {
            return _protocolItem != null && _protocolItem.IsEditable && NumCycles >= MinCycles && NumCycles != _protocolItem.CycleCount;
        }

        /// <summary>
        /// Publishes the edit; the later steps move by the duration of one cycle times the change,
        /// in minutes.
        /// </summary>
        private void ExecuteApply(object arg)
        {
            try
            {
                var oldCycles = _protocolItem.CycleCount;
                var minutesPerCycle = oldCycles > 0 ? _protocolItem.Duration.TotalMinutes / oldCycles : 0;

                EventAggregator.GetEvent<ProtocolItemEditEvent>().Publish(new ProtocolEditEventArgs
                {
                    OldCycleCount = oldCycles,
                    NewCycleCount = NumCycles,
                    ProtocolIndex = _protocolItem.Position,
                    TimeDelta = (NumCycles - oldCycles) * minutesPerCycle
                });

                ExecuteCloseWidgetDialog(arg);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
    }
}
