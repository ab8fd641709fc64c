/*
 * A WPF user control whose handlers work on an IDataQCOptionsViewModel taken from DataContext,
 * returning early when the context is not that type. Selecting a subtest passes its test and
 * subtest names to the view model. Clicks or focus on test and error text flip the expansion flag
 * of matching list entries. Size changes resize a plate grid's row and column so square cells fit
 * the space left over, with the last seen width deciding which dimension is tried first.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Transactions;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.PropertyPanes.View
{
    /// <summary>
    /// Interaction logic for DataQCOptionsView.xaml
    /// </summary>
    public partial class DataQCOptionsView : UserControl
    {
       
        string currentTest;
        string currentSubtest;
        /// <summary>
        /// Last MainWellGrid.ActualWidth seen by the resize handler; starting at 0 makes the first
        /// usable resize count as a width change.
        /// </summary>
        double _oldWidth;
        public DataQCOptionsView()
        {
            InitializeComponent();
            this.currentTest = "";
            this.currentSubtest = "";
            _oldWidth = 0;
        }
        private void Border_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            IDataQCOptionsViewModel vm = this.DataContext as IDataQCOptionsViewModel;
            if (vm == null) return;
            var item = vm.TempFailureSelected;
         
        }

        private void subTestsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            IDataQCOptionsViewModel viewModel = this.DataContext as IDataQCOptionsViewModel;
            if (viewModel == null) return;
            // The sender's own DataContext is the per-test row item that supplies the test name,
            // and the selected item is the subtest name as a plain string. A cleared selection
            // returns without touching the view model.
            Selector listBox = sender as Selector;
            if (listBox is ListBox)
            {
                if ((listBox as ListBox).DataContext is IDataQCErrorAndWarningViewModel)
                {
                    string testName = ((listBox as ListBox).DataContext as IDataQCErrorAndWarningViewModel).TestName;
                    if (listBox.SelectedItem == null) return;
                    string subTestName = (string)listBox.SelectedItem;
                    viewModel.SetCurrentTestSelection(testName, subTestName, -1);

                    currentSubtest = subTestName;
                    currentTest = testName;
                }
            }


        }

        private void XamTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

     

        private void MainWellGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            IDataQCOptionsViewModel vm = this.DataContext as IDataQCOptionsViewModel;
            if (vm == null) return;
            // CurrentAssay is cast to XfeAssay to read the plate's row and column counts, which
            // drive every size below.
            int ColumnCount = (vm.CurrentAssay as XfeAssay).Plate.ColumnCount;
            int RowCount = (vm.CurrentAssay as XfeAssay).Plate.RowCount;
            GridLengthConverter gridLengthConverter = new GridLengthConverter();
            double parentWidth = MainWellGrid.ActualWidth - 230;// 230 for left side grid 
            double parentHeight = MainWellGrid.ActualHeight - 50;//50 for test readout
            // Caps the grid at 60 pixels per cell, plus the same fixed 25 and 22 extra pixels that
            // are added to the computed sizes below.
            GridRow.MaxHeight = RowCount * 60 + 25;
            GridColumn.MaxWidth = ColumnCount * 60 + 22;
            parentHeight = parentHeight - 64 - 10;// 64 for title grid//10 for left side top margine;
            parentWidth = parentWidth - 22; //salve roomi;
            // Returns before _oldWidth is updated, so a width seen while the space is too small
            // still counts as changed on the next usable call.
            if (parentWidth <= 0 || parentHeight <= 0) return;

            bool widthChanged = false;
            if (_oldWidth != MainWellGrid.ActualWidth)
            {
                widthChanged = true;
                _oldWidth = MainWellGrid.ActualWidth;
            }
            // Both branches end up using the smaller of width per column and height per row as the
            // cell size, so the grid fits both ways; the branch only decides which ratio is tried
            // first. Example: 8 rows by 12 columns with ActualWidth 1000 and ActualHeight 600
            // leaves 748 by 476; 748/12 = 62.33 would need 498.7 height, more than 476, so 476/8 =
            // 59.5 gives a column width of 736 and a row height of 501.
            if (widthChanged)
            {
                double widthHeightRatio = parentWidth / ColumnCount;
                if (parentHeight < RowCount * widthHeightRatio)
                {
                    double heightWidthRatio = parentHeight / RowCount;
                    double dynamicCellHeight = RowCount * heightWidthRatio + 25;
                    double dynamicCellWidth = ColumnCount * heightWidthRatio + 22;
                    // GridLengthConverter turns the double into a pixel-based GridLength.
                    GridColumn.Width = (GridLength)gridLengthConverter.ConvertFrom(dynamicCellWidth);
                    GridRow.Height = (GridLength)gridLengthConverter.ConvertFrom(dynamicCellHeight);

                }
                else
                {
                    double dynamicCellHeight = RowCount * widthHeightRatio + 25;
                    double dynamicCellWidth = ColumnCount * widthHeightRatio + 22;
                    GridColumn.Width = (GridLength)gridLengthConverter.ConvertFrom(dynamicCellWidth);
                    GridRow.Height = (GridLength)gridLengthConverter.ConvertFrom(dynamicCellHeight);
                }
            }
            else
            {
                double heightWidthRatio = parentHeight / RowCount;
                if (parentWidth < ColumnCount * heightWidthRatio)
                {
                    double widthHeightRatio = parentWidth / ColumnCount;
                    double dynamicCellHeight = RowCount * widthHeightRatio + 25;
                    double dynamicCellWidth = ColumnCount * widthHeightRatio + 22;
                    GridColumn.Width = (GridLength)gridLengthConverter.ConvertFrom(dynamicCellWidth);
                    GridRow.Height = (GridLength)gridLengthConverter.ConvertFrom(dynamicCellHeight);
                }
                else
                {
                    double dynamicCellHeight = RowCount * heightWidthRatio + 25;
                    double dynamicCellWidth = ColumnCount * heightWidthRatio + 22;
                    GridColumn.Width = (GridLength)gridLengthConverter.ConvertFrom(dynamicCellWidth);
                    GridRow.Height = (GridLength)gridLengthConverter.ConvertFrom(dynamicCellHeight);
                }
            }
        }



        private void TestName_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            IDataQCOptionsViewModel viewModel = this.DataContext as IDataQCOptionsViewModel;
            if (viewModel == null) return;
            // Matches against the clicked TextBlock's text, so every entry with that test name
            // toggles, not just the first.
            foreach (IDataQCErrorAndWarningViewModel item in viewModel.DataQCErrorsAndWarningsList)
            {
                if (item.TestName == (sender as TextBlock).Text)
                {
                    item.IsExpanded = !item.IsExpanded;
                }
            }
        }
        private void ErrorInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            IDataQCOptionsViewModel viewModel = this.DataContext as IDataQCOptionsViewModel;
            if (viewModel == null) return;

            // Only entries in the currently selected sub-error list are searched, matched on
            // SubTestError against the TextBox's text; each match toggles.
            foreach (IDataQCSubErrorAndWarningViewModel item in viewModel.SelectedSubErrorList)
            {
                if (item.SubTestError == (sender as TextBox).Text)
                {
                    item.IsExpanded = !item.IsExpanded;

                }
            }
        }
        /// <summary>
        /// Focus toggles the same way as clicking, except focus gained by a mouse press, which
        /// is left to the button release so one click toggles once.
        /// </summary>
        private void ErrorInfo_GotFocus(object sender, RoutedEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed) return;
            IDataQCOptionsViewModel viewModel = this.DataContext as IDataQCOptionsViewModel;
            if (viewModel == null) return;
            // Focus that arrives by keyboard, such as Tab, toggles here, and a later click toggles
            // again on release.
            foreach (IDataQCSubErrorAndWarningViewModel item in viewModel.SelectedSubErrorList)
            {
                if (item.SubTestError == (sender as TextBox).Text)
                {
                    item.IsExpanded = !item.IsExpanded;

                }
            }
        }
    }
}
