/*
 * Displays a plate of wells as a grid of square cells, with numbered column header buttons,
 * lettered row header buttons and a list control that holds the wells from ItemsSource.
 * OnXfePlateGridLoaded is the shared rebuild step: header Loaded events, DataContext changes,
 * ItemsSource changes and Export all call it, and it recreates the header buttons, repaints a
 * temperature fault and calls ResizeGrid. ResizeGrid fits the cells into the available area and
 * passes the cell size to the IDataQCPlateGrid data context. That same data context also receives
 * a well's channel on left-click and on hover. Static helpers render an off-screen copy of the
 * control to a bitmap and wrap an element into a single-page report visual.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Views;
using MIRONO.Presentation.Controls.GroupList;
using MIRONO.Presentation.Controls.Output;

namespace MIRONO.Presentation.Controls.WellMap
{
    /// <summary>
    /// Interaction logic for XfeDataQCGrid.xaml
    /// </summary>
    public partial class XfeDataQCGrid : UserControl
    {
        #region PrivateMembers

        private IDataQCWellViewModel _selectedWell;
        /// <summary>
        /// Last width recorded by ResizeGrid. While it differs from the wells grid's current width,
        /// ResizeGrid fits the cells by width rather than by height.
        /// </summary>
        private double _oldWidth;
        private double _oldHeight;

        #endregion

        #region Constructor

        /// <summary>
        /// Gets called to instantiate Class
        /// </summary>
        public XfeDataQCGrid()
        {
            this._oldHeight = 0.0;
            this._oldWidth = 0.0;

            // InitializeComponent creates ColumnHeaders, RowHeaders and the other named parts, so
            // it must run before any handler is attached to them.
            this.InitializeComponent();

            // wire events here
            this.ColumnHeaders.Loaded += this.columnHeaders_Loaded;
            // Loading of either header panel, or a new DataContext, triggers a full rebuild.
            // Repeating the rebuild is harmless because it clears the header children before
            // adding new ones.
            this.RowHeaders.Loaded += this.rowHeaders_Loaded;
            this.DataContextChanged += this.XfePlateGrid_DataContextChanged;
        }

        private void rowHeaders_Loaded(object sender, RoutedEventArgs e)
        {
            this.OnXfePlateGridLoaded();
        }

        private void columnHeaders_Loaded(object sender, RoutedEventArgs e)
        {
            this.OnXfePlateGridLoaded();
        }

        private void XfePlateGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.OnXfePlateGridLoaded();
        }

        #endregion

        #region Dependency Properties

        #region ItemsSource

        /// <summary>
        /// Dependency property field
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(ObservableCollection<IDataQCWellViewModel>), typeof(XfeDataQCGrid),
                new FrameworkPropertyMetadata(null,
                    ItemsSourcePropertyChanged));

        /// <summary>
        /// Gets \ sets the ItemsSource value
        /// </summary>
        public ObservableCollection<IDataQCWellViewModel> ItemsSource
        {
            get { return (ObservableCollection<IDataQCWellViewModel>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        private static void ItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var plateGrid = (XfeDataQCGrid)d;
            var well = (ObservableCollection<IDataQCWellViewModel>)e.NewValue;

            // The new collection goes straight to WellListControl, and clearing the property
            // passes null through too. The rebuild that follows refits the cells and republishes
            // the cell size.
            plateGrid.WellListControl.ItemsSource = well;

            plateGrid.OnXfePlateGridLoaded();
        }

        #endregion

        #region Title

        /// <summary>
        /// Dependency property field
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(XfeDataQCGrid),
                new FrameworkPropertyMetadata(null,
                    TitlePropertyChanged));

        /// <summary>
        /// Gets \ sets the Title value
        /// </summary>
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        private static void TitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion

        #region TemperatureError

        /// <summary>
        /// Dependency property field
        /// </summary>
        public static readonly DependencyProperty TemperatureErrorProperty =
            DependencyProperty.Register(
                "TemperatureError",
                typeof(bool),
                typeof(XfeDataQCGrid),
                new FrameworkPropertyMetadata(false, TemperatureErrorPropertyChanged));

        /// <summary>
        /// Gets \ sets the TemperatureError value
        /// </summary>
        public bool TemperatureError
        {
            get
            {
                return (bool)GetValue(TemperatureErrorProperty);
            }
            set
            {
                SetValue(TemperatureErrorProperty, value);
            }
        }

        /// <summary>
        /// Chooses one header border brush from both temperature properties: an ignored fault gives
        /// dark navy, an active fault gives error yellow and no fault gives medium gray. The brush
        /// goes to the corner button and to every header child. Those children are expected to be
        /// the Buttons created by OnXfePlateGridLoaded; any other type throws into the catch below.
        /// </summary>
        private static void TemperatureErrorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var grid = (XfeDataQCGrid)d;

                // TryFindResource returns null for a missing key, so such a key clears the borders
                // instead of raising an error.
                Brush brush;
                if ((bool)e.NewValue)
                {
                    if (grid.IgnoreTemperatureError)
                    {
                        brush = (Brush)Application.Current.TryFindResource("AgilentDarkNavyBrush");
                    }
                    else
                    {
                        brush = (Brush)Application.Current.TryFindResource("AgilentErrorYellowBrush");
                    }
                }
                else
                {
                    brush = (Brush)Application.Current.TryFindResource("AgilentMediumGrayBrush");
                }

                // Header buttons rebuilt by OnXfePlateGridLoaded get this brush again while a
                // temperature fault is set.
                grid.cornerButton.BorderBrush = brush;
                for (var i = 0; i < grid.ColumnHeaders.Children.Count; i++)
                {
                    ((Button)grid.ColumnHeaders.Children[i]).BorderBrush = brush;
                }

                for (var i = 0; i < grid.RowHeaders.Children.Count; i++)
                {
                    ((Button)grid.RowHeaders.Children[i]).BorderBrush = brush;
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        #endregion

        #region IgnoreTemperatureError

        /// <summary>
        /// Dependency property field
        /// </summary>
        public static readonly DependencyProperty IgnoreTemperatureErrorProperty =
            DependencyProperty.Register(
                "IgnoreTemperatureError",
                typeof(bool),
                typeof(XfeDataQCGrid),
                new FrameworkPropertyMetadata(false, IgnoreTemperatureErrorPropertyChanged));

        /// <summary>
        /// Gets \ sets the IgnoreTemperatureError value
        /// </summary>
        public bool IgnoreTemperatureError
        {
            get
            {
                return (bool)GetValue(IgnoreTemperatureErrorProperty);
            }
            set
            {
                SetValue(IgnoreTemperatureErrorProperty, value);
            }
        }

        /// <summary>
        /// Applies the same three-way table as TemperatureErrorPropertyChanged, read from the other
        /// property, so the borders match whichever of the two properties is set last. For example,
        /// with TemperatureError true, setting this to true gives dark navy and setting it back to
        /// false gives error yellow. With no fault, both settings give medium gray.
        /// </summary>
        private static void IgnoreTemperatureErrorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var grid = (XfeDataQCGrid)d;

                Brush brush;
                if ((bool)e.NewValue)
                {
                    if (grid.TemperatureError)
                    {
                        brush = (Brush)Application.Current.TryFindResource("AgilentDarkNavyBrush");
                    }
                    else
                    {
                        brush = (Brush)Application.Current.TryFindResource("AgilentMediumGrayBrush");
                    }
                }
                else
                {
                    if (grid.TemperatureError)
                    {
                        brush = (Brush)Application.Current.TryFindResource("AgilentErrorYellowBrush");
                    }
                    else
                    {
                        brush = (Brush)Application.Current.TryFindResource("AgilentMediumGrayBrush");
                    }
                }


                grid.cornerButton.BorderBrush = brush;
                for (var i = 0; i < grid.ColumnHeaders.Children.Count; i++)
                {
                    ((Button)grid.ColumnHeaders.Children[i]).BorderBrush = brush;
                }

                for (var i = 0; i < grid.RowHeaders.Children.Count; i++)
                {
                    ((Button)grid.RowHeaders.Children[i]).BorderBrush = brush;
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        #endregion

        #endregion


        /// <summary>
        /// Gets called to perform action for MouseDoubleClick
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Control_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Gets the DataContext as IViewControl
                if (!(this.DataContext is IViewControl viewModel))
                {
                    return;
                }

                // Gets the Sender as a control
                if (!(sender is Control control))
                {
                    return;
                }

                // Gets the well associated with this control
                if (!(control.DataContext is IDataQCWellViewModel well))
                {
                    return;
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Gets called to perform action for MouseUp
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Control_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button release counts. The well behind the sender is toggled by its
            // channel in the IDataQCPlateGrid data context, and any failed type check simply
            // ignores the click.
            try
            {
                // Check for left button
                if (e.ChangedButton != MouseButton.Left)
                {
                    return;
                }

                // ge the plate grid
                if (!(this.DataContext is IDataQCPlateGrid grid))
                {
                    return;
                }

                // Gets the Sender as a control
                if (!(sender is Control control))
                {
                    return;
                }

                // Gets the well associated with this control
                if (!(control.DataContext is IDataQCWellViewModel well))
                {
                    return;
                }

                // Toggle this well
                grid.Toggle(well.Channel);
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        private void FrameworkElement_OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
        }

        private void FrameworkElement_OnToolTipClosing(object sender, ToolTipEventArgs e)
        {
        }

        /// <summary>
        /// Gets called to perform action for XfeDataQCLoaded
        /// </summary>
        private void OnXfePlateGridLoaded()
        {
            // ** Setup column header **

            this.ColumnHeaders.Children.Clear();
            // Column headers show 1 to Columns and carry the Tags C1, C2 and so on. Because the
            // count is read from ColumnHeaders.Columns, the panel's column count must be set
            // before this runs.
            for (var i = 0; i < this.ColumnHeaders.Columns; i++)
            {
                var button = new Button()
                {
                    Content = (i + 1).ToString(CultureInfo.InvariantCulture),
                    Tag = "C" + (i + 1).ToString()
                };
                // FindResource throws when the style key is missing, unlike the TryFindResource
                // calls elsewhere in this control.
                button.Style = (Style)this.FindResource("AgilentPlateGridColumnHeaderButtonStyle2");

                this.ColumnHeaders.Children.Add(button);
            }

            // ** Setup row header **

            this.RowHeaders.Children.Clear();
            for (var i = 0; i < this.RowHeaders.Rows; i++)
            {
                // Row headers are lettered from character code 65, which is 'A'. For example, i =
                // 0 gives content A with Tag R1, and i = 7 gives H with Tag R8.
                var button = new Button()
                {
                    Content = ((char)(65 + i)).ToString(CultureInfo.InvariantCulture),
                    Tag = "R" + (i + 1).ToString()
                };

                button.Style = (Style)this.FindResource("AgilentPlateGridRowHeaderButtonStyle2");

                this.RowHeaders.Children.Add(button);
            }

            // New buttons carry only their style's border. A current fault is therefore repainted
            // by calling the change handler directly, with old and new value both equal to the
            // current value. Without a fault nothing is repainted.
            if (this.TemperatureError)
            {
                TemperatureErrorPropertyChanged(this, new DependencyPropertyChangedEventArgs(TemperatureErrorProperty, this.TemperatureError, this.TemperatureError));
            }

            // ** 8 wells, move things a little bit
            if (this.ColumnHeaders.Columns * this.RowHeaders.Rows == 8)
            {
                // A layout of eight wells, such as 1 by 8 or 2 by 4, is centred horizontally. The
                // alignment is not set back for other counts, so once applied it stays centred.
                this.WellsGrid.HorizontalAlignment = HorizontalAlignment.Center;
                this.ResizeGrid();
            }
            else
            {
                this.ResizeGrid();
            }
        }

        /// <summary>
        /// Gets called to export the control to bitmap image
        /// </summary>
        /// <param name="viewModel">The view model to be bind with the control</param>
        /// <param name="binding">The binding of the control</param>
        /// <param name="title">The Title of the control</param>
        /// <param name="width">The width of the control</param>
        /// <param name="height">The height of the control</param>
        /// <returns>The newly creatd bitmap</returns>
        public static BitmapSource Export(object viewModel, string binding, string title, int width, int height)
        {
            TraceHelper.WriteInfo("Export; Exporting Plate Grid {0}x{1}", width, height);


            // The event lets this method wait for one Render-priority pass of the control's
            // dispatcher.
            var continueEvent = new System.Threading.AutoResetEvent(false);

            // Create the control
            var plateGridControl = new XfeDataQCGrid
            {
                DataContext = viewModel
            };

            // Setup the Binding
            BindingOperations.SetBinding(plateGridControl, XfeDataQCGrid.ItemsSourceProperty, new Binding(binding)
            {
                Source = viewModel,
                Mode = BindingMode.OneWay
            });

            // Setup other bindings
            plateGridControl.Title = title;

            plateGridControl.Width = width;
            plateGridControl.Height = height;

            // Dispatcher.Invoke is synchronous and returns only after the delegate has run at
            // Render priority, after any queued work of higher priority. The event is therefore
            // normally set already, and the 2500 ms timeout of WaitOne only bounds the wait.
            plateGridControl.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Render,
                new Action(() => continueEvent.Set()));

            continueEvent.WaitOne(2500);

            // The control belongs to no window, so layout never runs on its own. Measure, Arrange
            // and UpdateLayout give it the requested size along with real ActualWidth and
            // ActualHeight values.
            plateGridControl.Measure(new Size(width, height));
            plateGridControl.Arrange(new Rect(new Size(width, height)));
            plateGridControl.UpdateLayout();


            // The rebuild triggered by the ItemsSource binding ran before layout, when ResizeGrid
            // found no positive size and returned early. Running it again now sizes the cells, and
            // the second UpdateLayout applies those sizes before the capture.
            plateGridControl.OnXfePlateGridLoaded();
            plateGridControl.UpdateLayout();

            // Captured at 96 DPI in both directions.
            var plateGridBitmap =
                XfeHelper.GetBitmapImageOfUserControl((FrameworkElement)plateGridControl, 96, 96);

            return plateGridBitmap;
        }

        /// <summary>
        /// Gets called to perform action for PlateGridExport
        /// </summary>
        /// <param name="assay"></param>
        /// <param name="wells"></param>
        /// <param name="selectedDataTypeName"></param>
        /// <param name="selectedMeasurementNumber"></param>
        /// <param name="isNormalized"></param>
        /// <param name="isBackgroundCorrectionOn"></param>
        /// <param name="dialogService"></param>
        public static void PlateGridExport(IXfeAssay assay, IEnumerable<IDataQCWellViewModel> wells, string selectedDataTypeName,
            int selectedMeasurementNumber, bool isNormalized, bool isBackgroundCorrectionOn, IDialogService dialogService)
        {

        }

        /// <summary>
        /// Gets the single page report visual of the element with a header and a group legend
        /// </summary>
        /// <param name="frameworkElement"></param>
        /// <param name="viewModel"></param>
        /// <param name="assay"></param>
        /// <param name="selectedDataTypeName"></param>
        /// <param name="selectedMeasurementNumber"></param>
        /// <param name="isNormalized"></param>
        /// <param name="groupSettings"></param>
        /// <param name="reportService"></param>
        /// <returns></returns>
        public static Visual GetOutput(
            FrameworkElement frameworkElement,
            ViewModelBase viewModel,
            IXfeAssay assay,
            string selectedDataTypeName,
            int selectedMeasurementNumber,
            bool isNormalized, GroupOptionsViewModelBase groupSettings,
            IReportService reportService)
        {
            // Create the header
            var headerControl = new OutputHeader
            {
                title = { Text = $"{selectedDataTypeName}" },
                subtitle = { Text = assay.Name },
                trititle = { Text = assay.LastRunOn.HasValue ? assay.LastRunOn.Value.ToString("G") : "" },
                quadtitle = { Text = "Measurement: " + selectedMeasurementNumber.ToString() + (isNormalized ? " Normalized" : "") }
            };

            // Create the footer
            var footerControl = new GroupLegend
            {
                DataContext = viewModel
            };

            // Group settings are optional. Measurement details are added to the legend only when
            // settings exist and ask for them.
            if (groupSettings != null && groupSettings.ShowMeasurmentDetails)
            {
                footerControl.ShowMeasurements();
            }

            // Replace the Visual if its group list
            if (frameworkElement.Name == "xfeGroupList")
            {
                // When the element being output is the group list, the legend itself becomes the
                // page body at the list's current width. The footer is cleared so the legend does
                // not appear twice.
                footerControl.Width = frameworkElement.ActualWidth;
                frameworkElement = footerControl;
                footerControl = null;
                // An empty Invoke at Loaded priority first runs pending dispatcher work of higher
                // priority, such as bindings and layout. Measuring with unlimited space and
                // arranging at the desired size then gives the legend its natural size.
                frameworkElement.Dispatcher.Invoke(DispatcherPriority.Loaded, new Action(() => { }));
                frameworkElement.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                frameworkElement.Arrange(new Rect(frameworkElement.DesiredSize));
            }

            // Return the Visual
            return reportService.GetSinglePageReportVisual(frameworkElement, headerControl, footerControl);
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Gets called to perform action for MouseEnter
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Ctrl_MouseEnter(object sender, MouseEventArgs e)
        {
            // Enter and leave both call ToggleMouseOver with the same channel. The hover state is
            // therefore correct only while the two events arrive in pairs.
            try
            {
                // ge the plate grid
                if (!(this.DataContext is IDataQCPlateGrid grid))
                {
                    return;
                }

                // Gets the Sender as a control
                if (!(sender is Control control))
                {
                    return;
                }

                // Gets the well associated with this control
                if (!(control.DataContext is IDataQCWellViewModel well))
                {
                    return;
                }

                // Toggle this well
                grid.ToggleMouseOver(well.Channel);
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Gets called to perform action for MouseLeave
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Ctrl_MouseLeave(object sender, MouseEventArgs e)
        {
            // This is the second half of the pair: the same toggle undoes the state set on enter.
            try
            {
                // ge the plate grid
                if (!(this.DataContext is IDataQCPlateGrid grid))
                {
                    return;
                }

                // Gets the Sender as a control
                if (!(sender is Control control))
                {
                    return;
                }

                // Gets the well associated with this control
                if (!(control.DataContext is IDataQCWellViewModel well))
                {
                    return;
                }

                // Toggle this well
                grid.ToggleMouseOver(well.Channel);
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Gets called to perform action for SizeChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Every size change refits the cells.
            ResizeGrid();
        }

        private void ResizeGrid()
        {
            // With no rows or columns there is nothing to fit, and the divisions below would give
            // infinite sizes.
            if (this.ColumnHeaders.Columns == 0 ||
                this.RowHeaders.Rows == 0)
            {
                return;
            }

            var maxHeight = this.MainWellsGrid.ActualHeight - 25; // Subtract 25 for the column headers
            var maxWidth = this.MainWellsGrid.ActualWidth - 22;// 22 Width for the row headers
            // Before the first layout pass the actual sizes are 0, so this returns until the grid
            // has room.
            if (maxWidth <= 0 || maxHeight <= 0)
            {
                return;
            }

            // Check for width and height changes
            bool widthSensitive = false;
            // A changed width makes the width drive the fit; otherwise the height drives it. Cells
            // stay square, so one size serves as both the cell width and the cell height.
            if (_oldWidth != this.WellsGrid.ActualWidth)
            {
                // We have width change
                widthSensitive = true;
                _oldWidth = this.MainWellsGrid.ActualWidth;
            }

            double newWidth = 0.0;

            if (widthSensitive)
            {
                // Example: a MainWellsGrid of 1022 by 425 with 12 columns and 8 rows gives
                // columnWidth (1022 - 22) / 12 = 83.3. Because 8 x 83.3 = 667 exceeds maxHeight
                // 400, the size becomes 400 / 8 = 50. The border is then 12 x 50 + 22 = 622 wide
                // and 8 x 50 + 22 = 422 high.
                var columnWidth = (this.MainWellsGrid.ActualWidth - 22) / this.ColumnHeaders.Columns;

                // Check to see if we go beyond the row height
                if (maxHeight < this.RowHeaders.Rows * columnWidth)
                {
                    // We do, recalculate
                    var rowHeight = maxHeight / this.RowHeaders.Rows;

                    this.WellsGridBorder.Width = this.ColumnHeaders.Columns * rowHeight + 22;
                    this.WellsGridBorder.Height = this.RowHeaders.Rows * rowHeight + 22;

                    newWidth = rowHeight;
                }
                else
                {
                    // Safe to proceed
                    this.WellsGridBorder.Width = this.ColumnHeaders.Columns * columnWidth + 22;
                    this.WellsGridBorder.Height = this.RowHeaders.Rows * columnWidth + 22;

                    newWidth = columnWidth;
                }
            }
            else
            {
                // The height-driven pass mirrors the width-driven one: rows share the height left
                // after the 25-pixel header strip, and the size shrinks to maxWidth / Columns if
                // the columns would not fit. Example: 622 by 425 with 12 columns and 8 rows gives
                // rowHeight 50, and 12 x 50 = 600 fits maxWidth 600 exactly.
                var rowHeight = (this.MainWellsGrid.ActualHeight - 25) / this.RowHeaders.Rows;

                if (maxWidth < this.ColumnHeaders.Columns * rowHeight)
                {
                    // We do, recalculate
                    var columnWidth = maxWidth / this.ColumnHeaders.Columns;

                    this.WellsGridBorder.Width = this.ColumnHeaders.Columns * columnWidth + 22;
                    this.WellsGridBorder.Height = this.RowHeaders.Rows * columnWidth + 22;

                    newWidth = columnWidth;
                }
                else
                {
                    // Safe to proceed
                    this.WellsGridBorder.Width = this.ColumnHeaders.Columns * rowHeight + 22;
                    this.WellsGridBorder.Height = this.RowHeaders.Rows * rowHeight + 22;

                    newWidth = rowHeight;
                }
            }

            // Adjust some other parts
            this.WellsGrid.Width = this.WellsGridBorder.Width - 2;
            this.WellsGrid.Height = this.WellsGridBorder.Height - 2;
            this.ColumnHeaders.Width = this.WellsGrid.Width - 20;
            this.WellListControl.Width = this.ColumnHeaders.Width;

            this.RowHeaders.Height = this.WellsGrid.Height - 20;
            this.WellListControl.Height = this.RowHeaders.Height;

            // Change the Bindable Width Property
            if (!(this.DataContext is IDataQCPlateGrid grid))
            {
                // Without an IDataQCPlateGrid data context the new sizes are still applied, but no
                // cell size is published.
                return;
            }

            // The view model receives a third of the cell size; for example, 50 becomes 16.67.
            grid.SetCellWidth(newWidth / 3);
        }
    }
}
