/*
 * Handles the running-assay screen's commands, its reactions to instrument and protocol-edit
 * events, and group selection across wells and chart series. Each command has a Can method and an
 * Execute method. The Can method checks the security service and the assay's state, and the
 * Execute method asks the user to confirm before calling the instrument controller or opening a
 * dialog. Protocol edit and interrupt handlers change one protocol item, shift the later estimated
 * injection periods by the reported time delta, then recompute and announce the estimated
 * completion time. Selection requests from the chart are sent to the UI thread and then applied to
 * wells, line chart series and group detail data together.
 */
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Views;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.LineChart;
using MIRONO.Widgets.StatusWidget.ViewModel;
using Xfe.View.Base.ViewModel;
using Xfe.View.Runtime.ViewModel.Instructions;

namespace Xfe.View.Runtime.ViewModel
{
    public partial class AssayMonitorViewModel : AssayBaseViewModel, IXfeLineChartData, INotifyPropertyChanged, IAssayMonitorViewModel, IDisposable, IViewControl, IXfePlateGrid, ISecondaryWellRateData, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Command objects exposed for binding. The private setters mean only this class can
        /// replace them.
        /// </summary>
        public RelayCommand ShowOptionsDialogCommand { get; private set; }
        public RelayCommand CancelRunningAssayCommand { get; private set; }
        public RelayCommand PauseRunningAssayCommand { get; private set; }
        public RelayCommand OnMouseDownCommand { get; private set; }
        public RelayCommand ShowProtocolPopupCommand { get; private set; }
        public RelayCommand ShowInstructionEditPopupCommand { get; private set; }

        /// <summary>
        /// Saves only an assay that has run, then attaches the configuration files to it. An assay
        /// that has not run is left untouched and nothing is written. allowOverwrite is passed
        /// straight through to FileManager.Save.
        /// </summary>
        void Save(bool allowOverwrite = false)
        {
            if (Assay.HasRun())
            {
                FileManager.Save(Assay, Assay.FileName, allowOverwrite, false, true, false, true);
                FileManager.AddConfigurationFilesToAssay(Assay);
            }
        }

        /// <summary>
        /// The assay name is ignored. Completion of any assay clears _executeEvents.
        /// </summary>
        private void OnAssayExecutionCompleted(string assayName)
        {
            _executeEvents = false;
        }

        /// <summary>
        /// Only three statuses do more than write a trace line. Error publishes a Failed assay
        /// state change, Running publishes a Running one, and AutomationModeChange raises a change
        /// notification for AutomationMode. Both published events carry the current Assay.
        /// </summary>
        private void OnSystemStatusChangeEvent(SystemStatusChange statusChange)
        {
            try
            {
                switch (statusChange.Status)
                {
                    case SystemStatusChangeEventType.Offline:          // 0,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Offline"); break;
                    case SystemStatusChangeEventType.BarcodeOffline:   // 1,  
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = BarcodeOffline"); break;
                    case SystemStatusChangeEventType.BarcodeConnected: // 2,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = BarcodeConnected"); break;
                    case SystemStatusChangeEventType.BarcodeListChange:// 3,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = BarcodeListChange"); break;

                    case SystemStatusChangeEventType.CartridgeBarcodeDecoded:// 4,  
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = CartridgeBarcodeDecoded"); break;
                    case SystemStatusChangeEventType.PlateBarcodeDecoded:    // 5,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = PlateBarcodeDecoded"); break;
                    case SystemStatusChangeEventType.BarcodeTimeout:         // 6,  
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = BarcodeTimeout"); break;
                    case SystemStatusChangeEventType.BarcodeImageCaptured:   // 7,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = BarcodeImageCaptured"); break;
                    case SystemStatusChangeEventType.Connected:           // 8,  
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Connected"); break;
                    case SystemStatusChangeEventType.Connecting:          // 9,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Connecting"); break;
                    case SystemStatusChangeEventType.Error:               // 10, 
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Error"); 
                        EventAggregator.GetEvent<AssayStateChangeEvent>().Publish(new AssayStateChangeEventArgs() { ChangeType = AssayStateChangeType.Failed, Assay = Assay }); break;
                    case SystemStatusChangeEventType.Communicating:       // 11,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Communicating"); break;
                    case SystemStatusChangeEventType.Running:             // 12,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Running");
                        EventAggregator.GetEvent<AssayStateChangeEvent>().Publish(new AssayStateChangeEventArgs() { ChangeType = AssayStateChangeType.Running, Assay = Assay });
                        break;  
                    case SystemStatusChangeEventType.Idle:                // 13, 
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Idle"); break;
                    case SystemStatusChangeEventType.Import:              // 14,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Import"); break;
                    case SystemStatusChangeEventType.Cancelled:           // 15,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Cancelled"); break;
                    case SystemStatusChangeEventType.DeviceChange:        // 16, 
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = DeviceChange"); break;
                    case SystemStatusChangeEventType.Paused:              // 17,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Paused"); break;
                    case SystemStatusChangeEventType.Query:               // 18,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Query"); break;
                    case SystemStatusChangeEventType.Information:         // 19, 
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Information"); break;
                    case SystemStatusChangeEventType.NotConnected:        // 20,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = NotConnected"); break;
                    case SystemStatusChangeEventType.Busy:                // 21,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = Busy"); break;
                    case SystemStatusChangeEventType.NeedRestart:         // 22,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = NeedRestart"); break;
                    case SystemStatusChangeEventType.NeedReboot:          // 23,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = NeedReboot"); break;
                    case SystemStatusChangeEventType.AutomationModeChange:// 24,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = AutomationModeChange"); RaisePropertyChanged(() => AutomationMode); break;
                    case SystemStatusChangeEventType.StartSaving:         // 25,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = StartSaving"); break;
                    case SystemStatusChangeEventType.EndSaving:           // 26,  
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = EndSaving"); break;
                    case SystemStatusChangeEventType.KitBarcodeDecoded:   // 28,
                        TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = KitBarcodeDecoded"); break;

                    // Any status without a case of its own is traced as NotListed, then throws.
                    // The catch below passes that exception to ExceptionHelper.HandleException, so
                    // an unknown status is reported without leaving this handler.
                    default: TraceHelper.WriteDebug($"OnSystemStatusChangeEvent; Status = NotListed"); throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
       
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the new value equals
        /// the old one.
        /// </summary>
        public Visibility HypoxiaIconVisibility { get { return _hypoxiaIconVisibility; } set { _hypoxiaIconVisibility = value; RaisePropertyChanged(() => HypoxiaIconVisibility); } }

        /// <summary>
        /// Only stores the reference. Selection flags and chart series are not touched here.
        /// </summary>
        public virtual void SetSelectedWell(IWellViewModel SelectedWell)
        {
            _selectedWell = SelectedWell;
        }
        public bool ShowOptionsDialog
        {
            get { return _showOptionsDialog; }
            set { _showOptionsDialog = value; RaisePropertyChanged(() => ShowOptionsDialog); }
        }
        /// <summary>
        /// Returns false when no SecurityService is available, when the user lacks
        /// View_RunTimeChartSettings, or when the check throws. A thrown exception is handled and
        /// the result stays false.
        /// </summary>
        public virtual bool CanShowOptionsDialog(object arg)
        {
            bool result = false;

            try
            {
                if ((SecurityService != null) && (SecurityService.CanDo(Permission.View_RunTimeChartSettings)))
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }

        /// <summary>
        /// A new options window is built on every call, because _chartOptions is cleared after use.
        /// Its DataContext is the shared Settings object, so edits made in the dialog go straight
        /// into Settings.
        /// </summary>
        public virtual void ExecuteShowOptionsDialog(object arg)
        {
            try
            {
                TraceHelper.WriteDebug($"ExecuteShowOptionsDialog;");

                if (_chartOptions == null)
                {
                    _chartOptions = new XfeLineChartOptions();
                    _chartOptions.DataContext = Settings;
                }

                // ShowDialog blocks until the user closes the window. Close and the reset to null
                // then run, so the next call opens a fresh window.
                _chartOptions.ShowDialog();
                _chartOptions.Close();

                _chartOptions = null;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Cancelling needs the Assay_Cancel permission, and the assay must not be complete. A
        /// missing SecurityService or a thrown exception gives false.
        /// </summary>
        public virtual bool CanCancelRunningAssay(object arg)
        {
            bool result = false;

            try
            {
                if ((SecurityService != null) && (SecurityService.CanDo(Permission.Assay_Cancel)) && !AssayComplete)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }
        /// <summary>
        /// Nothing happens unless the user answers Yes. If they do, an audit entry is written first
        /// when the compliance service supplies an audit trail, and the instrument is then told to
        /// cancel. The cancel request is sent even when there is no audit trail.
        /// </summary>
        public virtual void ExecuteCancelRunningAssay(object arg)
        {
            try
            {
                var dialogResult = DialogService.Question("Cancel Assay", "Are you sure you want to cancel the Assay?", "Yes", "No");
                if (dialogResult)
                {
                    TraceHelper.WriteDebug($"ExecuteCancelRunningAssay;");

                    var auditTrail = ComplianceService.Get<IProvideAuditTrail>();
                    if (auditTrail != null)
                    {
                        auditTrail.AddAuditTrailEntry("User has elected to cancel the assay", this.GetType().Name);
                    }

                    InstrumentController.CancelAssay();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Three tests must all pass. The security test needs Assay_Pause and an incomplete assay.
        /// The instruction must be a measure or injection step. Its previous cycle index must not
        /// be listed in PauseBeforeCycles.
        /// </summary>
        public virtual bool CanPauseRunningAssay(object arg)
        {
            bool result = false;

            try
            {
                if ((SecurityService != null) && (SecurityService.CanDo(Permission.Assay_Pause)) && !AssayComplete)
                {
                    result = true;
                }

                // Instruction type narrows the permission result: only a measure or injection
                // step that is not at a planned pause keeps it.
                if (CurrentInstruction is CalibrationInstructionViewModel)
                {
                    result = false;
                }
                else if (CurrentInstruction is MeasureInstructionViewModel)
                {
                    // CurrentCycle is compared one lower than its value. For example, with
                    // CurrentCycle 3 and PauseBeforeCycles {2}, Contains(2) is true and pausing is
                    // refused, because a pause is already planned there.
                    if ((CurrentInstruction as MeasureInstructionViewModel).PauseBeforeCycles.Contains((CurrentInstruction as MeasureInstructionViewModel).CurrentCycle - 1))
                    {
                        result = false;
                    }
                }
                else if (CurrentInstruction is InjectionInstructionViewModel)
                {
                    if ((CurrentInstruction as InjectionInstructionViewModel).PauseBeforeCycles.Contains((CurrentInstruction as InjectionInstructionViewModel).CurrentCycle - 1))
                    {
                        result = false;
                    }
                }
                else
                {
                    // This branch covers every other instruction type and a null
                    // CurrentInstruction, since an is test on null is false. In both cases pausing
                    // is refused, even when the permission check passed.
                    result = false;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }
        /// <summary>
        /// Asks for confirmation with a message box whose positive button pauses the assay.
        /// IsConfirmed is nullable, so a dialog closed without an answer counts as not confirmed
        /// and the instrument is not paused.
        /// </summary>
        public virtual void ExecutePauseRunningAssay(object arg)
        {
            try
            {
                var msgVM = new MessageBoxViewModel(ClientAttentionRequest.AssayPause)
                {
                    IsAssayDialog = false,
                    Title = "Pause Assay",
                    Description = @"",
                    PositiveButtonLabel = "Pause Assay",
                    NegativeButtonLabel = "Continue",
                    IsNegativeButtonVisible = true
                };
                msgVM.ExecuteShowWidgetDialog(this);

                if (msgVM.IsConfirmed ?? false)
                {
                    TraceHelper.WriteDebug($"ExecutePauseRunningAssay;");
                    InstrumentController.PauseAssay();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

        }
        /// <summary>
        /// Always enabled. The Execute method filters out arguments that are not groups.
        /// </summary>
        public virtual bool CanOnMouseDown(object arg)
        {
            return true;
        }
        /// <summary>
        /// Only a WellGroupViewModel argument toggles a group's selection. Clicks on anything else,
        /// or a null argument, do nothing.
        /// </summary>
        public virtual void ExecuteOnMouseDown(object arg)
        {
            try
            {
                var well = arg as WellGroupViewModel;
                if (well != null)
                {
                    ToggelGroupSelection(well);
                }                
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        /// <summary>
        /// Needs the View_ProtocolSummary permission. A missing SecurityService or an exception
        /// gives false.
        /// </summary>
        public virtual bool CanShowProtocolPopup(object arg)
        {
            bool result = false;

            try
            {
                if ((SecurityService != null) && (SecurityService.CanDo(Permission.View_ProtocolSummary)))
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }
        /// <summary>
        /// arg must be an IInstructionViewModel, because its IsComplete is read right away. Errors
        /// here go to ShowException, not HandleException, so the user sees them.
        /// </summary>
        public virtual void ExecuteShowProtocolPopup(object arg)
        {
            try
            {
                SelectedInstruction = arg as IInstructionViewModel;
                // A completed instruction is locked against editing. CanShowInstructionEditPopup
                // then returns false for it.
                if (SelectedInstruction.IsComplete)
                    SelectedInstruction.IsEditable = false;
                // Setting the flag to false before true always produces a false-to-true
                // transition, even when the popup flag was already true.
                ShowProtocolPopup = false;
                ShowProtocolPopup = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }
        /// <summary>
        /// Needs InstructionEditor_View, and is then narrowed by the selected instruction. If no
        /// instruction is selected, only the permission decides.
        /// </summary>
        public virtual bool CanShowInstructionEditPopup(object arg)
        {
            bool result = false;

            try
            {
                if ((SecurityService != null) && (SecurityService.CanDo(Permission.InstructionEditor_View)))
                {
                    result = true;
                }
                if (SelectedInstruction != null && !SelectedInstruction.IsEditable)
                    result = false;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }
        /// <summary>
        /// The null check keeps a second editor from opening while one is active. The editor is
        /// resolved from the service locator and made modal. It receives the assay before the
        /// protocol item, then blocks in ExecuteShowWidgetDialog, and is disposed and cleared once
        /// the dialog returns.
        /// </summary>
        public virtual void ExecuteShowInstructionEditPopup(object arg)
        {
            try
            {
                if (_instructionEditor == null)
                {
                    _instructionEditor = ServiceLocator.Current.GetInstance<ModifyNumCycleViewModel>();
                    _instructionEditor.IsModal = true;
                    _instructionEditor.SetAssay(Assay);
                    _instructionEditor.SetProtocolItem(SelectedInstruction);
                    _instructionEditor.ExecuteShowWidgetDialog();
                    if (_instructionEditor != null)
                        _instructionEditor.Dispose();

                    _instructionEditor = null;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// ProtocolIndex is 1-based, so index 1 reads ProtocolItems[0]. The new cycle count is
        /// written to the view model and, for a measurement period, to LoopCount. For an injection
        /// instruction it also sets MeasureAfterInjection to whether the count is above zero.
        /// </summary>
        private void OnProtocolItemEdit(ProtocolEditEventArgs e)
        {
            var protocolItem = ProtocolItems[e.ProtocolIndex - 1];
            if (protocolItem != null)
            {
                var beforeNumCycles = protocolItem.CycleCount;
                var newNumCycles = e.NewCycleCount;

                protocolItem.CycleCount = e.NewCycleCount;
                //Set the Measurement's Loop Count property to match the stepper
                var item = protocolItem.Instruction as MeasurementPeriod;
                if (item != null)
                {
                    item.LoopCount = e.NewCycleCount;
                    if (protocolItem.Instruction is InjectionInstruction)
                    {
                        if (e.NewCycleCount > 0)
                        {
                            (protocolItem.Instruction as InjectionInstruction).MeasureAfterInjection = true;
                        }
                        else
                        {
                            (protocolItem.Instruction as InjectionInstruction).MeasureAfterInjection = false;
                        }
                    }
                }

                // Commands are refreshed only when the cycle count actually changed. For example,
                // a change from 3 to 5 refreshes them, while 3 to 3 does not.
                if (beforeNumCycles != newNumCycles)
                {
                    protocolItem.RefreshCommands();
                }

                // For the running item, the status is set again with the zero-based cycle, so the
                // display reflects the new cycle total.
                if (protocolItem.IsActiveAndRunning)
                {
                    protocolItem.SetCurrentStatus(protocolItem.CurrentCycle - 1, e.ProtocolIndex, protocolItem.CurrentOperation);
                }
                
                // For an injection item, First finds the display period with the same
                // ProtocolIndex and throws if there is none. For any other item targetPeriod stays
                // null, and every estimated period is shifted.
                IDisplayPeriod targetPeriod = null;
                if (protocolItem is InjectionInstructionViewModel)
                {
                    targetPeriod = Injections.First(i => i.ProtocolIndex == e.ProtocolIndex);
                }

                // Only estimated periods other than the edited one are moved, and only those at or
                // after its protocol index. A shift that would leave Start at zero or below is
                // skipped. For example, Start 100 with delta -30 becomes 70, while delta -120
                // leaves 100 unchanged.
                foreach (var period in Injections)
                {
                    if (period.IsEstimated && period != targetPeriod)
                    {
                        if (targetPeriod == null || period.ProtocolIndex >= targetPeriod.ProtocolIndex)
                        {
                            if (period.Start + e.TimeDelta > 0)
                            {
                                period.Start += e.TimeDelta;
                            }
                        }
                    }
                }

            }
            // These three calls run even when the looked-up item is null, so the estimated
            // completion and the instruction list are always recomputed and announced.
            CalculateEstimatedTime();
            RaisePropertyChanged(() => EstimatedTimeOfCompletion);
            RefreshProtocolInstructions();
        }

        /// <summary>
        /// Mirrors OnProtocolItemEdit. Instead of changing the cycle count, it inserts a pause at
        /// LoopPosition and always refreshes the item's commands. The same ProtocolIndex lookup,
        /// status reset and shifting of later estimated periods follow.
        /// </summary>
        private void OnProtocolItemInsertInterrupt(ProtocolInsertInterruptEventArgs e)
        {
            var protocolItem = ProtocolItems[e.ProtocolIndex - 1];
            if (protocolItem != null)
            {
                protocolItem.InsertPause(e.LoopPosition);
                protocolItem.RefreshCommands();

                if (protocolItem.IsActiveAndRunning)
                {
                    protocolItem.SetCurrentStatus(protocolItem.CurrentCycle - 1, e.ProtocolIndex, protocolItem.CurrentOperation);
                }

                IDisplayPeriod targetPeriod = null;
                if (protocolItem is InjectionInstructionViewModel)
                {
                    targetPeriod = Injections.First(i => i.ProtocolIndex == e.ProtocolIndex);
                }

                foreach (var period in Injections)
                {
                    if (period.IsEstimated && period != targetPeriod)
                    {
                        if (targetPeriod == null || period.ProtocolIndex >= targetPeriod.ProtocolIndex)
                        {
                            if (period.Start + e.TimeDelta > 0)
                            {
                                period.Start += e.TimeDelta;
                            }
                        }
                    }
                }
            }

            CalculateEstimatedTime();
            RaisePropertyChanged(() => EstimatedTimeOfCompletion);
            RefreshProtocolInstructions();
        }

        /// <summary>
        /// Acts on CurrentInstruction rather than on an item looked up by index. Dispatcher.Invoke
        /// runs the removal, command refresh and time recalculation on the UI thread and waits
        /// until they finish.
        /// </summary>
        private void OnProtocolItemRemoveInterrupt(ProtocolItemRemoveInterruptEventArgs e)
        {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CurrentInstruction.RemoveEquilibrateInPause(e.LoopPosition);
                    CurrentInstruction.RefreshCommands();
                    CalculateEstimatedTime();
                    RaisePropertyChanged(() => EstimatedTimeOfCompletion);
                    RefreshProtocolInstructions();
                });
        }

        /// <summary>
        /// Only the estimated completion is recomputed and announced. No protocol item or display
        /// period is changed.
        /// </summary>
        private void OnProtocolIsInterrupted(ProtocolIsInterruptedEventArgs e)
        {
            CalculateEstimatedTime();
            RaisePropertyChanged(() => EstimatedTimeOfCompletion);
        }


        #region IXfeViewModelChart
        /// <summary>
        /// When called off the UI thread, it queues itself through BeginInvoke with the same
        /// arguments and returns at once. The selection is applied later on the UI thread.
        /// </summary>
        public void Select(SourceType type, int key, bool onOff)
        {
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => Select(type, key, onOff)));
                return;
            }

            try
            {
                if (type == SourceType.Group)
                {
                    GroupSelection(key, onOff);
                }
                else if (type == SourceType.Well)
                {
                    // In well display mode the key is passed on as a well key. In group mode the
                    // key is treated as a channel, and each well on that channel that belongs to a
                    // group selects that whole group.
                    if (SelectectedDisplayMode.SourceType == SourceType.Well)
                    {
                        WellSelection(key, onOff);
                    }
                    else
                    {
                        // Keys equal to or above the well count are ignored. For example, with 96
                        // wells key 96 does nothing, while key 95 is matched against each well's
                        // Channel.
                        if (Wells.Count > key)
                        {
                            foreach (var well in Wells)
                            {
                                if (well.Group != null)
                                {
                                    if (well.Channel == key)
                                    {
                                        GroupSelection(well.Group.Ordinal, onOff);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        
        #endregion

        /// <summary>
        /// Sets one selection flag for a group everywhere it appears: the line chart series, the
        /// group details rate data and the individual wells. In group display mode the primary
        /// series is matched on its Key. In well display mode it is matched on its WellGroup's
        /// Ordinal.
        /// </summary>
        void GroupSelection(int ordinal, bool onOff, bool includeWells = true)
        {
            var requestedWells = new List<int>();

            // Current well selection
            if (Wells != null)
            {
                requestedWells.AddRange(from well in Wells where well.Group != null && well.Group.Ordinal == ordinal select well.Channel);
            }

            // Line Chart 
            if (LineChartPrimarySeries != null)
            {
                if (SelectectedDisplayMode.SourceType == SourceType.Group)
                {
                    foreach (var chartGroup in LineChartPrimarySeries.Where(chartGroup => chartGroup.Key == ordinal))
                    {
                        chartGroup.IsSelected = onOff;
                    }

                    // The ECAR series is assumed present whenever the primary series is; only the
                    // primary series is null-checked. It is matched by each series' group, as its
                    // own display mode may show wells.
                    foreach (var chartGroup in LineChartEcarSeries.Where(chartGroup => chartGroup.WellGroup.Ordinal == ordinal))
                    {
                        chartGroup.IsSelected = onOff;
                    }
                }
                else
                {
                    foreach (var chartItem in LineChartPrimarySeries.Where(chartItem => chartItem.WellGroup.Ordinal == ordinal))
                    {
                        chartItem.IsSelected = onOff;
                    }

                    foreach (var chartItem in LineChartEcarSeries.Where(chartItem => chartItem.WellGroup.Ordinal == ordinal))
                    {
                        chartItem.IsSelected = onOff;
                    }
                }
            }

            // Group Details
            if (GroupDetailsData != null)
            {
                foreach (var chartItem in GroupDetailsGroupRateData.Where(chartGroup => chartGroup.Key == ordinal))
                {
                    chartItem.IsSelected = onOff;
                }
            }

            // Every well whose group has this ordinal takes the same flag. Wells without a group
            // are skipped.
            foreach (var well in Wells.Where(w => w.Group != null && w.Group.Ordinal == ordinal))
            {
                well.IsSelected = onOff;
            }
                        
        }
    }
}
