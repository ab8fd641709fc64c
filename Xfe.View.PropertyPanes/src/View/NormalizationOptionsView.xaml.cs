/*
 * Code-behind for a grid of numeric well values, twelve fields wide, that keeps the grid in step
 * with its NormalizationOptionsViewModel. When the DataContext changes, it subscribes to the view
 * model's PropertyChanged and collapses the fields beyond the plate's column count. Later
 * notifications carry command names and run paste, undo, redo or select-all on the grid. Keyboard
 * handlers move the active cell and put it straight into edit mode, and the row, column and corner
 * buttons build selections with Ctrl and Shift. Every selection path marks only cells whose field
 * is visible, and every path that changes values ends with a call to the view model's DataChanged.
 */
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors.Events;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Windows;
using Infragistics.Windows.Editors;
using Xfe.View.PropertyPanes.ViewModel;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure;

namespace Xfe.View.PropertyPanes.View
{
    /// <summary>
    /// Command that selects every cell of a XamDataGrid passed as its parameter, limited to visible
    /// fields; the view creates a fresh instance for each "SelectAllCommand" notification because
    /// the command keeps no state.
    /// </summary>
    public class NormalizationOptionsViewCommand : System.Windows.Input.ICommand
    {
        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // A null parameter, or one that is not a XamDataGrid, does nothing.
            var grid = parameter as XamDataGrid;
            if (grid != null)
                IterateRecords(grid.Records);
        }
        #endregion 

        /// <summary>
        /// Assigns IsSelected on every cell, so cells in collapsed fields are actively deselected
        /// rather than skipped. It assumes each record is a DataRecord; any other record type makes
        /// the cast throw.
        /// </summary>
        public void IterateRecords(RecordCollectionBase records)
        {
            foreach (var item in records)
            {
                foreach (var cell in ((DataRecord)item).Cells)
                {
                    cell.IsSelected = cell.Field.Visibility == Visibility.Visible;
                }
            }

        }
    }

    /// <summary>
    /// View used for manually entering the normalization values of each plate well
    /// </summary>
    public partial class NormalizationOptionsView
    {
        /// <summary>
        /// Re-entrance guard: ValidateDouble writes Text, which raises TextChanged and calls
        /// ValidateDouble again; while this flag is set, the nested call does nothing.
        /// </summary>
        private bool _rewritingText;
        /// <summary>
        /// Last text that parsed as a number, written back when a parse fails; it starts as "1".
        /// </summary>
        private string _lastValue;

        public NormalizationOptionsView()
        {
            _rewritingText = false;
            _lastValue = "1";
            InitializeComponent();


            // The handler runs for every new DataContext, so each view model assigned later is
            // subscribed and its assay's column count applied.
            DataContextChanged += NormalizationOptionsView_DataContextChanged;
        }

        private void NormalizationOptionsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Columns are hidden at once so the grid matches the plate size before any "Is96"
                // notification arrives.
                var viewModel = DataContext as NormalizationOptionsViewModel;
                if (viewModel != null)
                {
                    viewModel.PropertyChanged += VMPropertyChanged;

                    HideColumns(viewModel.Assay);
                }
                
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Negative input is not allowed here, so a typed minus sign is flipped away rather than
        /// rejected.
        /// </summary>
        private void Factor_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox myTextBox = sender as TextBox;
            ValidateDouble(myTextBox, false);
        }

        /// <summary>
        /// This method validates the input in the textbox and prevents a text input if the string is not a double
        /// </summary>
        public void ValidateDouble(TextBox myTextBox, bool NegativeAllowed = true)
        {

            // The caret is captured before parsing so the catch block can put it back one position
            // left, where the rejected character was. Example: "1.5" with "x" typed at the end
            // gives "1.5x" and caret 4; the parse fails, the text reverts to "1.5" and the caret
            // goes to 3.
            int currentCaret = 0;
            try
            {
                if (!_rewritingText)
                {
                    currentCaret = myTextBox.SelectionStart;
                    // NumberStyles.Any accepts signs, group separators, currency symbols and
                    // exponents in the current UI culture. Empty text throws, so deleting the last
                    // character restores _lastValue instead of leaving the box empty.
                    var value = double.Parse(myTextBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentUICulture);

                    if (!NegativeAllowed && value < 0)
                    {
                        // Example: "-3" becomes 3 and is written back as "3".
                        value *= -1;
                    }


                    _rewritingText = true;
                    int len = myTextBox.Text.Length;
                    // Text that ends in the decimal separator, or in a zero after it, is left as
                    // typed, so that fractions such as 1.05 can be entered digit by digit.
                    string separator = System.Globalization.CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator;
                    // Text with no decimal separator, or not ending in the separator or "0", is
                    // rewritten in canonical form, e.g. "007" becomes "7". "2." and "2.50" are
                    // kept as typed.
                    if (currentCaret <= len && !(myTextBox.Text.Contains(separator) && (myTextBox.Text.EndsWith(separator) || myTextBox.Text.EndsWith("0"))))
                    {
                        // Each assignment that changes Text raises TextChanged; the nested calls
                        // see _rewritingText set and return without work.
                        myTextBox.Text = "0";
                        myTextBox.Text = value.ToString(System.Globalization.CultureInfo.CurrentUICulture);
                        // Puts the caret back at the index it had before the text was rewritten.
                        myTextBox.SelectionStart = currentCaret;
                    }
                    _lastValue = myTextBox.Text;
                    _rewritingText = false;

                }
            }
            catch (Exception)
            {
                // Writing the old text raises TextChanged again; that nested call parses the
                // restored value successfully.
                myTextBox.Text = _lastValue;
                if (currentCaret > 0)
                {
                    currentCaret--;
                }
                myTextBox.SelectionStart = currentCaret;

            }
        }
        /// <summary>
        /// The view model asks for grid operations by raising PropertyChanged with a command name,
        /// because those operations need the control itself. Paste, undo and redo change values
        /// without an edit-mode-ended event, so each is followed by NotifyDataChanged.
        /// </summary>
        private void VMPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                switch (e.PropertyName)
                {
                    // The plate format changed, so the visible column count is recomputed from the
                    // assay.
                    case "Is96":
                        var viewModel = sender as NormalizationOptionsViewModel;
                        if (viewModel == null)
                            break;

                        HideColumns(viewModel.Assay);
                        break;
                    case "PasteCommand":
                        DataGrid.ExecuteCommand(DataPresenterCommands.Paste);
                        NotifyDataChanged();
                        break;
                    case "SelectAllCommand":
                        new NormalizationOptionsViewCommand().Execute(this.DataGrid);
                        break;
                    case "UndoCommand":
                        DataGrid.ExecuteCommand(DataPresenterCommands.Undo);
                        NotifyDataChanged();
                        break;
                    case "RedoCommand":
                        DataGrid.ExecuteCommand(DataPresenterCommands.Redo);
                        NotifyDataChanged();
                        break;

                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

        }

        /// <summary>
        /// This method hides columns that the user does not need to enter values for in the Manual Plate View. The reason we must hide certain columns is because the columns will be generated by default.
        /// </summary>
        /// <param name="assay">The assay in question</param>
        private void HideColumns(XfeAssay assay)
        {
            // The first field layout is taken to hold twelve fields; the first ColumnCount are
            // made visible and the rest collapsed. Example: ColumnCount 6 gives cols 6, so fields
            // 0–5 are shown and 6–11 collapsed. ColumnCount 12 or more gives cols of zero or less,
            // so all twelve are shown. A null assay or plate throws, and the exception goes to
            // HandleException.
            try
            {
                var cols = 12 - assay.Plate.ColumnCount;
                for (int i = 0; i < 12 - Math.Max(cols, 0); i++)
                {
                    DataGrid.FieldLayouts[0].Fields[i].Visibility = Visibility.Visible;
                }
                if (cols > 0)
                {
                    for (int i = 12 - cols; i < 12; i++)
                    {
                        DataGrid.FieldLayouts[0].Fields[i].Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }


        }
     
        private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Tab, the arrow keys and Return each move the active cell and open the new active cell
        /// for editing; Return moves down like Down. Marking the key handled stops the editor and
        /// grid from also acting on it. With no active cell, the key passes through untouched.
        /// </summary>
        private void DataGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Tab)
                {
                    // move to the next cell and start editing it
                    var grid = (XamDataGrid)sender;
                    if (grid.ActiveCell != null)
                    {
                        DataGrid.ExecuteCommand(DataPresenterCommands.CellNextByTab);
                        // ActiveCell is read after the command runs, so this is the cell just
                        // moved to.
                        CellStartEditing(grid.ActiveCell);
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.Up)
                {
                    var grid = (XamDataGrid)sender;
                    if (grid.ActiveCell != null)
                    {
                        DataGrid.ExecuteCommand(DataPresenterCommands.CellAbove);
                        CellStartEditing(grid.ActiveCell);
                        e.Handled = true;
                    }
                } 
                else if (e.Key == Key.Down || e.Key == Key.Return)
                {
                    var grid = (XamDataGrid)sender;
                    if (grid.ActiveCell != null)
                    {
                        DataGrid.ExecuteCommand(DataPresenterCommands.CellBelow);
                        CellStartEditing(grid.ActiveCell);
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.Right)
                {
                    var grid = (XamDataGrid)sender;
                    if (grid.ActiveCell != null)
                    {
                        DataGrid.ExecuteCommand(DataPresenterCommands.CellRight);
                        CellStartEditing(grid.ActiveCell);
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.Left)
                {
                    var grid = (XamDataGrid)sender;
                    if (grid.ActiveCell != null)
                    {
                        DataGrid.ExecuteCommand(DataPresenterCommands.CellLeft);
                        CellStartEditing(grid.ActiveCell);
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Finds the ValueEditor inside the cell's presenter and switches it to edit mode; when
        /// none is found, nothing happens.
        /// </summary>
        private void CellStartEditing(Cell cell)
        {
            var editor = Utilities.GetDescendantFromType(CellValuePresenter.FromCell(cell), typeof(ValueEditor), true) as ValueEditor;
            if (editor != null)
            {
                editor.IsInEditMode = true;
            }
        }

        /// <summary>
        /// The button handlers call this before changing the selection so the active cell leaves
        /// edit mode first; a null cell is ignored.
        /// </summary>
        private void CellEndEditing(Cell cell)
        {
            if (cell == null)
                return;
            var editor = Utilities.GetDescendantFromType(CellValuePresenter.FromCell(cell), typeof(ValueEditor), true) as ValueEditor;
            if (editor != null)
            {
                editor.IsInEditMode = false;
            }
        }

        /// <summary>
        /// This method handles the button that selects the entire plate
        /// </summary>
        private void HeaderPrefixArea_OnClick(object sender, RoutedEventArgs e)
        {
            CellEndEditing(DataGrid.ActiveCell);
            // Toggle: when every visible cell is already selected, the click clears the selection;
            // otherwise it selects all visible cells.
            if (AllRecordsSelected())
            {
                DataGrid.SelectedItems.Cells.Clear();
            }
            else
            {
                SelectAllCells(DataGrid.Records);
            }
        }

        /// <summary>
        /// Cells in collapsed fields are ignored. With no records at all the result is true, so a
        /// click only clears the selection.
        /// </summary>
        private bool AllRecordsSelected()
        {
            CellEndEditing(DataGrid.ActiveCell);
            foreach (Record item in DataGrid.Records)
            {
                foreach (Cell cell in ((DataRecord)item).Cells)
                {
                    if (cell.Field.Visibility == Visibility.Visible && !cell.IsSelected)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private void RecordSelectorButton_OnClick(object sender, RoutedEventArgs e)
        {
            CellEndEditing(DataGrid.ActiveCell);

            var button = sender as Button;
            if (button != null)
            {
                var content = button.Tag as string;
                if (content != null)
                {
                
                    // The button's Tag is a one-letter row name; subtracting 65, the code of 'A',
                    // gives the row index, so "A" is 0 and "C" is 2. Convert.ToChar needs a
                    // single-character string.
                    int row = Convert.ToChar(content) - 65;
                    var record = DataGrid.Records[row] as DataRecord;
                    if (record != null)
                    {
                        // A plain click replaces the selection, Ctrl adds the row to it, and Shift
                        // extends it as a range.
                        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
                        {
                            //clear the cells if we aren't using the ctrl key
                            DataGrid.SelectedItems.Cells.Clear();
                        }
                        // The range is anchored at the record of the first cell in the selection,
                        // and the selection is cleared before filling, so only the contiguous rows
                        // remain. Example: row A selected, then Shift-click D: startIndex 0, row
                        // 3, rows 0–3 selected.
                        if (DataGrid.SelectedItems.Cells.Count > 0 && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                        {
                            //if we are using the shift key, select every cell from the last cell clicked to the cell now clicked
                            int startIndex = DataGrid.SelectedItems.Cells[0].Record.Index;
                            DataGrid.SelectedItems.Cells.Clear();
                            if (startIndex > row)
                            {
                                //if the record selected is above the cell already selecting
                                for (int i = row; i <= startIndex; ++i)
                                {
                                    foreach (var cell in ((DataRecord)DataGrid.Records[i]).Cells)
                                    {
                                        cell.IsSelected = cell.Field.Visibility == Visibility.Visible;
                                    }
                                }
                            }
                            else
                            {
                                for (int i = startIndex; i <= row; ++i)
                                {
                                    foreach (var cell in ((DataRecord)DataGrid.Records[i]).Cells)
                                    {
                                        cell.IsSelected = cell.Field.Visibility == Visibility.Visible;
                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach (var cell in record.Cells)
                            {
                                cell.IsSelected = cell.Field.Visibility == Visibility.Visible;
                            }
                        }
                    }
                }
            }
        }

        private void HeaderButton_OnClick(object sender, RoutedEventArgs e)
        {
            CellEndEditing(DataGrid.ActiveCell);

            var button = sender as LabelPresenter;
            if (button != null)
            {
                var content = button.Content as string;

                if (content != null)
                {
                    // Header captions run from "1" to "12", so subtracting one gives the
                    // zero-based column index.
                    var col = Convert.ToInt32(content) - 1;

                    if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
                    {
                        //clear the cells if we aren't using the ctrl key
                        DataGrid.SelectedItems.Cells.Clear();
                    }
                    if (DataGrid.SelectedItems.Cells.Count > 0 && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    {
                        //find the first selected cell in the first row

                        var tempRecord = DataGrid.Records[0] as DataRecord;
                        int startCol = -1;
                        // The anchor is the first selected column in the first record; if that
                        // record has no selected cell, the field index of the first selected cell
                        // is used. Example: column "3" selected (anchor 2), then Shift-click "7"
                        // (col 6): columns 2–6 are selected.
                        for (int j = 0; j < tempRecord.Cells.Count && startCol < 0; ++j)
                        {
                            if (tempRecord.Cells[j].IsSelected)
                            {
                                startCol = j;
                            }
                        }
                        if (startCol < 0)
                        {
                            startCol = DataGrid.SelectedItems.Cells[0].Field.Index;
                        }

                        DataGrid.SelectedItems.Cells.Clear();
                        if (startCol > col)
                        {
                            //if the column selected is to the left of the cell already selecting
                            for (int i = col; i <= startCol; ++i)
                            {
                                SelectColumn(i);
                            }
                        }
                        else
                        {
                            for (int i = startCol; i <= col; ++i)
                            {
                                SelectColumn(i);
                            }
                        }
                    }
                    else
                    {
                        SelectColumn(col);

                    }
                }
            }
        }

        /// <summary>
        /// Sets IsSelected for the cell at index col in every record, so a column in a collapsed
        /// field is deselected instead. Records are assumed to be DataRecords.
        /// </summary>
        public void SelectColumn(int col)
        {
            for (int i = 0; i < DataGrid.Records.Count; ++i)
            {
                var cell = (DataGrid.Records[i] as DataRecord).Cells[col];
                cell.IsSelected = cell.Field.Visibility == Visibility.Visible;
            }
        }

        private void SelectAllButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataGrid != null)
            {
                SelectAllCells(DataGrid.Records);
            }
            
        }

        /// <summary>
        /// Clears the current selection first, then selects every visible cell of the given
        /// records.
        /// </summary>
        public void SelectAllCells(RecordCollectionBase records)
        {
            DataGrid.SelectedItems.Cells.Clear();
            foreach (Record item in records)
            {
                foreach (Cell cell in ((DataRecord)item).Cells)
                {
                    cell.IsSelected = cell.Field.Visibility == Visibility.Visible;
                }
            }

        }

        /// <summary>
        /// Starting to edit a cell replaces any multi-cell selection with that cell alone.
        /// </summary>
        private void numEditor_EditModeStarting(object sender, EditModeStartingEventArgs e)
        {
            var cell = Utilities.GetAncestorFromType((sender as XamNumericEditor), typeof(CellValuePresenter), true) as CellValuePresenter;
            if (cell != null)
            {
                DataGrid.SelectedItems.Cells.Clear();
                cell.IsSelected = true;
            }
        }

        /// <summary>
        /// Selecting the whole text means typing replaces the old value instead of appending to it.
        /// </summary>
        private void numEditor_EditModeStarted(object sender, EditModeStartedEventArgs e)
        {
            ((ISupportsSelectableText)sender).SelectAll();
        }

        /// <summary>
        /// Each finished edit commits one cell value, so the view model is told its data changed.
        /// </summary>
        private void numEditor_EditModeEnded(object sender, EditModeEndedEventArgs e)
        {
            NotifyDataChanged();
        }

        /// <summary>
        /// Only cells in visible fields are set to null; values in collapsed fields keep their
        /// contents. The view model is notified even when DataGrid is null.
        /// </summary>
        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataGrid != null)
            {
                foreach (Record item in DataGrid.Records)
                {
                    foreach (Cell cell in ((DataRecord)item).Cells)
                    {
                        if (cell.Field.Visibility == Visibility.Visible)
                        cell.Value = null;
                    }
                }
            }
            NotifyDataChanged();
        }

        /// <summary>
        /// If the DataContext is not a NormalizationOptionsViewModel, nothing is notified.
        /// </summary>
        private void NotifyDataChanged()
        {
            var vm = DataContext as NormalizationOptionsViewModel;
            if (vm != null)
                vm.DataChanged();
            
        }
    }
}
