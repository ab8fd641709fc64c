/*
 * Code-behind for a WPF view that lists protocol instructions in an items control bound to a
 * live-filtered default collection view of the view model's ProtocolDesignItems. Infragistics
 * drag-and-drop handlers decide whether a move is allowed and hand accepted drops to the view
 * model's Reorder, refusing moves that involve the first position, locked instructions or
 * calibration instructions. Touch events on items are turned into synthetic mouse down, move and
 * up events. Context menu handlers duplicate or delete instructions, and three rename handlers
 * share state: GotFocus records the original name, KeyUp tracks the typed name and the edited
 * instruction, and LostFocus reverts case-insensitive duplicates, setting errorDisplayed and
 * messageTime so DragStart can cancel a drag begun within two seconds of the warning.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Infragistics.DragDrop;
using CommonServiceLocator;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.View.Base.ViewModel.Protocol;
using Xfe.View.Design.ViewModel.AssayDesign.Protocol;
using Mirono.View.Design.ViewModel.AssayDesign.Protocol;

namespace Xfe.View.Base.View.Protocol
{

    /// <summary>
    /// Interaction logic for AssayDesignProtocol.xaml
    /// </summary>
    public partial class AssayDesignProtocolView
    {
        /// <summary>
        /// Live-shaping view over the view model's items, replaced on each DataContext change; it
        /// is also what ProtocolItems shows.
        /// </summary>
        private ICollectionViewLiveShaping _protcolDesignItemsView;

        /// <summary>
        /// Latest name captured by nameEdit_KeyUp and checked by nameEdit_LostFocus; it starts
        /// null, and the shown code only ever sets it back to the original name, never to null.
        /// </summary>
        private string currentEditInstructionName;
        /// <summary>
        /// Text of the name editor when it gained focus, used to revert an empty or duplicate name.
        /// </summary>
        private string originalInstructionName;
        /// <summary>
        /// Instruction being renamed; cleared on each GotFocus and set by the first KeyUp after it,
        /// so it stays null if the user focuses the editor without typing.
        /// </summary>
        private ProtocolInstructionBaseViewModel editedInstruction;

        /// <summary>
        /// Set when the duplicate-name warning is shown and cleared by the next drag start, whether
        /// or not that drag was cancelled.
        /// </summary>
        private bool errorDisplayed;
        /// <summary>
        /// Time of the last duplicate-name warning, compared with DateTime.Now in
        /// DragSource_DragStart.
        /// </summary>
        private DateTime messageTime;

        /// <summary>
        /// Creates a new instance of the <see cref="AssayDesignProtocolView"/>.
        /// </summary>
        public AssayDesignProtocolView()
        {
            InitializeComponent();
            // The items source and the property-changed subscription can only be set once a view
            // model arrives, so all wiring happens in this handler.
            DataContextChanged += AssayDesignProtocolViewDataContextChanged;
        }

        /// <summary>
        /// Updates data context.
        /// </summary>
        private void AssayDesignProtocolViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var vm = DataContext as AssayDesignProtocolViewModel;
                if (vm != null)
                {
                    // GetDefaultView returns the shared default view for the collection; if that
                    // view does not implement ICollectionViewLiveShaping the cast throws and the
                    // catch below handles it, leaving the items source unchanged.
                    _protcolDesignItemsView =
                        (ICollectionViewLiveShaping)CollectionViewSource.GetDefaultView(vm.ProtocolDesignItems);
                    // With live filtering on Position, an item is re-checked against the view's
                    // filter whenever its Position changes, not only when the collection changes;
                    // no filter is set here.
                    _protcolDesignItemsView.LiveFilteringProperties.Add("Position");
                    _protcolDesignItemsView.IsLiveFiltering = true;

                    ProtocolItems.ItemsSource = (System.Collections.IEnumerable)_protcolDesignItemsView;

                    // Feeds VMPropertyChanged, which scrolls to newly added instructions.
                    vm.PropertyChanged += VMPropertyChanged;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }



        private void VMPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // Only a NewInstructionIndex change triggers scrolling; all other view-model
                // changes are ignored here.
                if (e.PropertyName == "NewInstructionIndex")
                {
                    var vm = DataContext as AssayDesignProtocolViewModel;

                    if (vm != null && ProtocolItems.Items.Count > 0)
                    {
                        // An index past the end is clamped to the last item: with 5 items and
                        // index 7 the view scrolls to item 4, while index 2 scrolls to item 2.
                        if (ProtocolItems.Items.Count > vm.NewInstructionIndex)
                        {
                            ProtocolItems.ScrollIntoView(ProtocolItems.Items[vm.NewInstructionIndex]);
                        }
                        else
                        {
                            ProtocolItems.ScrollIntoView(ProtocolItems.Items[ProtocolItems.Items.Count - 1]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Deals with drag and drop in protocol.
        /// </summary>
        private void DragSource_Drop(object sender, DropEventArgs e)
        {
            try
            {
                // The drag and drop elements are Borders whose DataContext is the instruction they
                // display.
                var dropTargetBorder = e.DropTarget as Border;
                var dragSourceBorder = e.DragSource as Border;
                var assayDesignProtocolViewModel = DataContext as AssayDesignProtocolViewModel;
                if ((dropTargetBorder != null) && (dragSourceBorder != null) &&
                    (assayDesignProtocolViewModel != null))
                {
                    var dropTargetInstruction = dropTargetBorder.DataContext as ProtocolInstructionBaseViewModel;
                    var dragSourceInstruction = dragSourceBorder.DataContext as ProtocolInstructionBaseViewModel;

                    // dont move calibrate instructions
                    if (dropTargetInstruction is CalibrationInstructionViewModel || dragSourceInstruction is CalibrationInstructionViewModel)
                    {
                        // Calibration instructions can be neither dragged nor used as a drop
                        // target, so the drop ends before any other check.
                        return;
                    }

                    // dont move first instruction
                    if (dragSourceInstruction != null && dropTargetInstruction != null &&
                        dropTargetInstruction.Position >= 1 && dragSourceInstruction.Position != 0 &&
                        !dragSourceInstruction.IsLocked && !dropTargetInstruction.IsLocked)
                    {
                        // Reorder receives the column positions, not Position; the source value is
                        // cast to int.
                        assayDesignProtocolViewModel.Reorder((int)dragSourceInstruction.ColumnPosition,
                            dropTargetInstruction.ColumnPosition);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Set drag and drop indicator in protocol.
        /// </summary>
        private void DragSource_DragOver(object sender, DragDropMoveEventArgs e)
        {
            try
            {
                var dropTargetBorder = e.DropTarget as Border;
                var dragSourceBorder = e.DragSource as Border;
                var assayDesignProtocolViewModel = DataContext as AssayDesignProtocolViewModel;
                if ((dropTargetBorder != null) && (dragSourceBorder != null) &&
                    (assayDesignProtocolViewModel != null))
                {
                    var dropTargetInstruction = dropTargetBorder.DataContext as ProtocolInstructionBaseViewModel;
                    var dragSourceInstruction = dragSourceBorder.DataContext as ProtocolInstructionBaseViewModel;

                    // dont move first instruction
                    if (dragSourceInstruction != null && dropTargetInstruction != null &&
                        dropTargetInstruction.Position >= 1 && dragSourceInstruction.Position != 0 &&
                        !dragSourceInstruction.IsLocked && !dropTargetInstruction.IsLocked && !(dropTargetInstruction is CalibrationInstructionViewModel))
                    {
                        e.OperationType = OperationType.Move;
                    }
                    else
                    {
                        // When the borders or view model are missing, neither branch runs and the
                        // operation type is left as it was.
                        e.OperationType = OperationType.DropNotAllowed;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Manage drag and drop in protocol.
        /// </summary>
        private void DragSource_DragLeave(object sender, DragDropEventArgs e)
        {
            try
            {
                var dragSourceBorder = e.DragSource as Border;
                var assayDesignProtocolViewModel = DataContext as AssayDesignProtocolViewModel;
                if ((dragSourceBorder != null) && (assayDesignProtocolViewModel != null))
                {
                    // Leaving a target always shows the drop as not allowed until a DragOver over
                    // a valid target sets it again.
                    e.OperationType = OperationType.DropNotAllowed;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Start drag in protocol.
        /// </summary>
        private void DragSource_DragStart(object sender, DragDropStartEventArgs e)
        {
            try
            {
                var dragSourceBorder = e.DragSource as Border;
                var assayDesignProtocolViewModel = DataContext as AssayDesignProtocolViewModel;
                if ((dragSourceBorder != null) && (assayDesignProtocolViewModel != null))
                {
                    // A drag started less than two seconds after the duplicate-name warning is
                    // cancelled; for example a warning at 10:00:00.0 and a drag start at
                    // 10:00:01.5 gives 1.5 seconds, so the drag is cancelled.
                    if (errorDisplayed)
                    {
                        if ((DateTime.Now - messageTime).TotalSeconds < 2)
                        {
                            // cancel drag if user clicks MessageBox to aquire focus (Infragistics bug)
                            e.Cancel = true;
                        }
                    }
                    var sourceInstruction = dragSourceBorder.DataContext as ProtocolInstructionBaseViewModel;
                    // An unlocked instruction at Position 0 and any calibration instruction cannot
                    // start a drag; a locked Position 0 instruction passes here but DragOver and
                    // Drop still refuse it.
                    if ((sourceInstruction != null && sourceInstruction.Position == 0 && !sourceInstruction.IsLocked) ||
                        sourceInstruction is CalibrationInstructionViewModel)
                    {
                        // dont move first and calibrate instructions
                        e.Cancel = true;
                    }
                }
                // Reset on every drag start, so the two-second suppression affects at most the
                // first drag after a warning.
                errorDisplayed = false;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #region Touch 
        /// <summary>
        /// Handles touch down event on a protocol edit button.
        /// </summary>
        private void bdIcon_TouchDown(object sender, TouchEventArgs e)
        {
            try
            {
                var el = sender as FrameworkElement;
                if (el == null)
                {
                    return;
                }

                // Capturing the touch device sends the later TouchMove and TouchUp to this element
                // even if the finger leaves it.
                el.CaptureTouch(e.TouchDevice);

                // create mouse event
                var clickEvent = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left);
                clickEvent.RoutedEvent = Mouse.MouseDownEvent;
                clickEvent.Source = el;

                el.RaiseEvent(clickEvent);

                // Marking the touch handled stops further routing of this touch event.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Handles touch move event on a protocol edit button.
        /// </summary>
        private void bdOuter_TouchMove(object sender, TouchEventArgs e)
        {
            try
            {
                var el = sender as FrameworkElement;
                if (el == null)
                {
                    return;
                }

                // Each touch move is re-raised as a mouse move on the same element; unlike the
                // down and up handlers, the touch event is not marked handled.
                var clickEvent = new MouseEventArgs(Mouse.PrimaryDevice, 0);
                clickEvent.RoutedEvent = Mouse.MouseMoveEvent;
                clickEvent.Source = el;

                el.RaiseEvent(clickEvent);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Handles touch up event on a protocol edit button.
        /// </summary>
        private void bdOuter_TouchUp(object sender, TouchEventArgs e)
        {
            try
            {
                TraceHelper.WriteDebug("bdOuter_TouchUp; Touch Up event: " + sender.GetType());
                var el = sender as FrameworkElement;
                if (el == null)
                {
                    return;
                }

                // Releases the capture taken in bdIcon_TouchDown before the synthetic mouse-up is
                // raised.
                el.ReleaseTouchCapture(e.TouchDevice);

                // create mouse event
                var clickEvent = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left);
                // Completes the synthetic click begun by the MouseDown raised on touch down.
                clickEvent.RoutedEvent = Mouse.MouseUpEvent;
                clickEvent.Source = el;

                el.RaiseEvent(clickEvent);

                e.Handled = true;
                e.Handled = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        private void bdIcon_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only writes a debug trace; the mouse-down has no other effect here.
            TraceHelper.WriteDebug("bdIcon_MouseDown;");
        }

        /// <summary>
        /// Deletes the selected instruction.
        /// </summary>
        private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Acts on the selected instruction, not on the element that was clicked.
                var protocolInstruction = ProtocolItems.SelectedItem as ProtocolInstructionBaseViewModel;
                var assayDesignProtocolViewModel = DataContext as AssayDesignProtocolViewModel;
                if (assayDesignProtocolViewModel != null && protocolInstruction != null)
                {
                    assayDesignProtocolViewModel.ExecuteRemoveProtocolItem(protocolInstruction);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Duplicate instruction
        /// </summary>
        private void DuplicateInstruction(object sender, RoutedEventArgs e)
        {
            try
            {
                var protocolInstruction = ProtocolItems.SelectedItem as ProtocolInstructionBaseViewModel;
                var assayDesignProtocolViewModel = DataContext as AssayDesignProtocolViewModel;
                if (assayDesignProtocolViewModel != null && protocolInstruction != null)
                {
                    // When the menu's element carries an instruction, that instruction is selected
                    // and duplicated; otherwise the selected one is. Either way nothing happens
                    // unless some instruction is already selected.
                    if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is ProtocolInstructionBaseViewModel)
                    {
                        ProtocolItems.SelectedItem = ((FrameworkElement)sender).DataContext;
                        assayDesignProtocolViewModel.ExecuteDuplicateInstruction(((FrameworkElement)sender).DataContext);
                    }
                    else
                    {
                        assayDesignProtocolViewModel.ExecuteDuplicateInstruction(protocolInstruction);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Delete instruction from context menu.
        /// </summary>
        private void DeleteInstruction(object sender, RoutedEventArgs e)
        {
            try
            {
                var protocolInstruction = ProtocolItems.SelectedItem as ProtocolInstructionBaseViewModel;
                var assayDesignProtocolViewModel = DataContext as AssayDesignProtocolViewModel;
                if (assayDesignProtocolViewModel != null && protocolInstruction != null)
                {
                    // Same choice as DuplicateInstruction: the element's instruction is selected
                    // and removed if present, otherwise the selected one is, and a selection must
                    // exist first.
                    if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is ProtocolInstructionBaseViewModel)
                    {
                        ProtocolItems.SelectedItem = ((FrameworkElement)sender).DataContext;
                        assayDesignProtocolViewModel.ExecuteRemoveProtocolItem(((FrameworkElement)sender).DataContext);
                    }
                    else
                    {
                        assayDesignProtocolViewModel.ExecuteRemoveProtocolItem(protocolInstruction);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #region renaming
        /// <summary>
        /// Check for duplicate name when user leaves edit name event.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Standard catch to prevent unhanded exceptions.")]
        private void nameEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            // if no lost focus happened when user types directly into active instruction
            if (currentEditInstructionName == null)
            {
                // Falls back to the selected instruction's current name; this reads SelectedItem
                // as an instruction without a null check.
                var protocolInstruction = ProtocolItems.SelectedItem as ProtocolInstructionBaseViewModel;
                currentEditInstructionName = protocolInstruction.InstructionName;
            }

            // if empty reset to original
            if (string.IsNullOrEmpty(currentEditInstructionName))
            {
                // The empty name is replaced by the one saved in nameEdit_GotFocus, and the check
                // below then runs on that restored name.
                editedInstruction.InstructionName = originalInstructionName;
                currentEditInstructionName = originalInstructionName;
            }

            var checkName = currentEditInstructionName;
            var error = false;
            var matches = 0;
            // The count includes the edited instruction itself, so two or more matches means
            // another instruction shares the name; for example "Wash" and "wash" give 2 matches
            // because both names are lower-cased before comparing.
            foreach (object item in ProtocolItems.Items)
            {
                if ((item as ProtocolInstructionBaseViewModel).InstructionName.ToLower() == checkName.ToLower())
                {
                    matches++;
                }
            }
            if (matches >= 2)
            {
                error = true;
            }

            // display error and change back name
            if (error)
            {
                try
                {
                    // The name is reverted and the drag-suppression time recorded only after
                    // ShowWarning returns; if resolving the dialog service throws, the catch skips
                    // all three steps and the duplicate name stays.
                    ServiceLocator.Current.GetInstance<IDialogService>().ShowWarning(
                        "Duplicate Instruction Name", "The name < " + checkName +
                        " > is already used by an other instruction. The instruction name will be reverted to its previous name. (Note: Instruction names are not case sensitive.)",
                        "Ok");
                    editedInstruction.InstructionName = originalInstructionName;
                    errorDisplayed = true;
                    messageTime = DateTime.Now;
                }
                catch (Exception)
                {
                    // A failure to obtain or show the dialog is only traced; the rename is not
                    // reverted.
                    TraceHelper.WriteWarning("nameEdit_LostFocus; No dialog service.");
                }
            }
        }

        /// <summary>
        /// Captures current edit name on key up.
        /// </summary>
        private void nameEdit_KeyUp(object sender, KeyEventArgs e)
        {
            // The name is read from the selected instruction rather than the TextBox, and
            // SelectedItem is assumed to be an instruction.
            var protocolInstruction = ProtocolItems.SelectedItem as ProtocolInstructionBaseViewModel;
            currentEditInstructionName = protocolInstruction.InstructionName;
            // Only the first key-up after GotFocus records the edited instruction, because
            // GotFocus clears it.
            if (editedInstruction == null)
            {
                editedInstruction = protocolInstruction;
            }
        }

        /// <summary>
        /// Reset variables when edit box opens.
        /// </summary>
        private void nameEdit_GotFocus(object sender, RoutedEventArgs e)
        {
            // Assumes the sender is a TextBox; its text at focus time becomes the fallback name
            // for LostFocus.
            originalInstructionName = (sender as TextBox).Text;
            editedInstruction = null;
        }

        #endregion

    }
}
