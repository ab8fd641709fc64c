/*
 * Code-behind for a plate grid control that shows a collection of well view models and builds
 * clickable row and column header buttons. It forwards user actions on wells and headers to the
 * view model held in DataContext. The headers are rebuilt whenever they load, the DataContext
 * changes or ItemsSource is replaced, and each button's Tag carries the row or column number that
 * OnButtonClick parses. Mouse and tooltip handlers pass the well under the pointer to the view
 * model to exclude, highlight or select it. Static helpers render an offscreen instance to a
 * bitmap, write plate values to an Excel workbook and assemble a single-page report visual.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Views;
using Infragistics.Documents.Excel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using System.Collections.Generic;
using MIRONO.Presentation.Controls.GroupList;
using MIRONO.Presentation.Controls.Output;

namespace MIRONO.Presentation.Controls.WellMap
{
	/// <summary>
	/// Interaction logic for XfePlateGrid.xaml
	/// </summary>
    public partial class XfePlateGrid : UserControl
	{
        /// <summary>
        /// Holds the well last pressed with the mouse, set in UIElement_OnMouseDown and read when
        /// the image menu item is clicked. It stays null until a well is pressed.
        /// </summary>
        IWellViewModel _selectedWell = null;
        /// <summary>
        /// Replacing the collection hands it straight to WellListControl and rebuilds the headers;
        /// a null value is passed on in the same way.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource",
																									typeof(ObservableCollection<IWellViewModel>),
																									typeof(XfePlateGrid),
                                                                                                    new FrameworkPropertyMetadata(null, ItemsSourcePropertyChanged));
		/// <summary>
		/// TitlePropertyChanged applies each change to the title text element.
		/// </summary>
		public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", 
				                                                                                typeof(string),
				                                                                                typeof(XfePlateGrid), 
																								new FrameworkPropertyMetadata(null,TitlePropertyChanged));
		/// <summary>
		/// InitializeComponent must run first so the named header panels exist before handlers are
		/// attached. All three hooks rebuild the headers, which is harmless because each rebuild
		/// clears them first.
		/// </summary>
		public XfePlateGrid()
		{
			InitializeComponent();

			ColumnHeaders.Loaded += columnHeaders_Loaded;
			RowHeaders.Loaded += rowHeaders_Loaded;
			DataContextChanged += XfePlateGrid_DataContextChanged;
		}

		private void rowHeaders_Loaded(object sender, RoutedEventArgs e)
		{
			OnXfePlateGridLoaded();
		}

		private void columnHeaders_Loaded(object sender, RoutedEventArgs e)
		{
			OnXfePlateGridLoaded();
		}
 
		void XfePlateGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            OnXfePlateGridLoaded();
        }

		public ObservableCollection<IWellViewModel> ItemsSource
		{
			get { return (ObservableCollection<IWellViewModel>)GetValue(XfePlateGrid.ItemsSourceProperty); }
			set { SetValue(XfePlateGrid.ItemsSourceProperty, value); }
		}

        private static void ItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (XfePlateGrid)d;
            var items = (ObservableCollection<IWellViewModel>) e.NewValue;

            control.WellListControl.ItemsSource = items;
            
            control.OnXfePlateGridLoaded();
        }

		public string Title
		{
			get { return (string)GetValue(TitleProperty); }
			set { SetValue(TitleProperty, value); }
		}

        private static void TitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var control = (XfePlateGrid)d;

                // A null, empty or whitespace title collapses the title element to zero height
                // instead of showing a blank line. A later non-blank title sets the text and
                // restores automatic height.
                if (String.IsNullOrWhiteSpace((string)e.NewValue))
                {
                    control.title.Height = 0;
                }
                else
                {
                    var newValue = (string)e.NewValue;

                    control.title.Height = double.NaN;
                    control.title.Text = newValue;
                }
            }
            catch (Exception error)
            {
                ExceptionHelper.HandleException(error);
            }   
        }

        private void Control_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                var viewModel = DataContext as IViewControl;

                if (viewModel == null)
                {
                    return;
                }

                var control = sender as Control;

                if (control == null)
                {
                    return;
                }

                var queript = control.DataContext as IWellViewModel;

                if (queript == null)
                {
                    return;
                }
            }
            catch (Exception error)
            {
                ExceptionHelper.HandleException(error);
            } 
        }

        /// <summary>
        /// Releasing the left button on a well flips that channel's exclusion state. Other buttons,
        /// a DataContext that isn't an IViewControl, or a sender without a well do nothing.
        /// </summary>
        private void Control_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton != MouseButton.Left)
                {
                    return;
                }

                var viewModel = DataContext as IViewControl;

                if (viewModel == null)
                {
                    return;
                }

                var control = sender as Control;

                if (control == null)
                {
                    return;
                }

                var well = control.DataContext as IWellViewModel;

                if (well == null)
                {
                    return;
                }

                viewModel.Exclude(well.Channel, !well.IsExcluded);
            }
            catch (Exception error)
            {
                ExceptionHelper.HandleException(error);
            }
        }

        private void FrameworkElement_OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
            try
            {
                var viewModel = DataContext as IViewControl;

                if (viewModel == null)
                {
                    return;
                }

                var control = sender as FrameworkElement;

                if (control == null)
                {
                    return;
                }

                var well = control.DataContext as IWellViewModel;

                if (well == null)
                {
                    return;
                }

                // The well raises a change notification before its channel is highlighted;
                // FrameworkElement_OnToolTipClosing clears the same highlight when the tooltip
                // closes.
                well.RaisePropertyChanged();

                viewModel.Highlight(SourceType.XampView, well.Channel, true);
            }
            catch (Exception error)
            {
                ExceptionHelper.HandleException(error);
            }
        }

        private void FrameworkElement_OnToolTipClosing(object sender, ToolTipEventArgs e)
        {
            try
            {
                var viewModel = DataContext as IViewControl;

                if (viewModel == null)
                {
                    return;
                }

                var control = sender as FrameworkElement;

                if (control == null)
                {
                    return;
                }

                var well = control.DataContext as IWellViewModel;

                if (well == null)
                {
                    return;
                }

                viewModel.Highlight(SourceType.XampView, well.Channel, false);
            }
            catch (Exception error)
            {
                ExceptionHelper.HandleException(error);
            }
        }

		/// <summary>
		/// Rebuilds both header strips from the panels' Columns and Rows counts, clearing first so
		/// repeated calls don't add duplicates. Column buttons read 1, 2, ... with tags C1, C2,
		/// ..., and row buttons read A, B, ... (65 is the code of A) with tags R1, R2, .... The
		/// numbers are one-based so OnButtonClick can pass them on directly. FindResource throws if
		/// a style key is missing.
		/// </summary>
		private void OnXfePlateGridLoaded()
		{
			ColumnHeaders.Children.Clear();

			for (int i = 0; i < ColumnHeaders.Columns; i++)
			{
				var button = new Button
				{
                    Content = (i + 1).ToString(CultureInfo.InvariantCulture),
					Tag = "C" + (i + 1)
				};

                button.Style = (Style)FindResource("AgilentPlateGridColumnHeaderButtonStyle");

				button.Click += OnButtonClick;

                ColumnHeaders.Children.Add(button);
			}

			RowHeaders.Children.Clear();

			for (int i = 0; i < RowHeaders.Rows; i++)
			{
				var button = new Button
				{
                    Content = ((char)(65 + i)).ToString(CultureInfo.InvariantCulture),
					Tag = "R" + (i + 1)
				};

                button.Style = (Style)FindResource("AgilentPlateGridRowHeaderButtonStyle"); 
				
                button.Click += OnButtonClick;

                RowHeaders.Children.Add(button);
			}

			// A grid of exactly eight wells in total gets a fixed width of 100 and is centred
			// instead of stretching.
			if ((ColumnHeaders.Columns * RowHeaders.Rows) == 8)
            {
                WellsGrid.Width = 100;
                WellsGrid.HorizontalAlignment = HorizontalAlignment.Center;
            }
		}

		/// <summary>
		/// Splits the tag into its letter and the number after it, so R3 calls ToggleRow(3) and C12
		/// calls ToggleColumn(12). The number must parse before the letter is checked, so an A tag
		/// also needs digits after it to reach ToggleAll. Nothing happens when DataContext is not
		/// an IXfePlateGrid.
		/// </summary>
		void OnButtonClick(object sender, RoutedEventArgs e)
		{
			try
			{
                var viewModel = DataContext as IXfePlateGrid;
                var button = sender as Button;

                if (viewModel != null && button != null && button.Tag != null)
				{
                    int location;
					bool parsed = int.TryParse(button.Tag.ToString().Substring(1), out location);

					if (!parsed)
					{
						return;
					}

					if (button.Tag.ToString().StartsWith("R"))
					{
						viewModel.ToggleRow(location);
					}
					else if (button.Tag.ToString().StartsWith("C"))
					{
						viewModel.ToggleColumn(location);
					}
					else if (button.Tag.ToString().StartsWith("A"))
					{
						viewModel.ToggleAll();
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

        /// <summary>
        /// Renders a new grid that is never shown in a window. ItemsSource is bound one way to the
        /// property path given in binding, and the title and size are set before any layout runs.
        /// </summary>
        public static BitmapSource Export(object viewModel, string binding, string title, int width, int height)
        {
            TraceHelper.WriteInfo("Export; Exporting Plate Grid {0}x{1}", width, height);
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            var plateGridControl = new XfePlateGrid
                                        {
                                            DataContext = viewModel
                                        };
            BindingOperations.SetBinding(plateGridControl, XfePlateGrid.ItemsSourceProperty,
                        new Binding(binding)
                        {
                            Source = viewModel,
                            Mode = BindingMode.OneWay
                        });
            plateGridControl.Title = title;
            plateGridControl.Width = width;
            plateGridControl.Height = height;

            // Dispatcher.Invoke returns only after this delegate runs at Render priority, so
            // queued work of higher priority, such as pending bindings, is processed first. The
            // wait that follows lasts at most 2500 ms.
            plateGridControl.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => 
                                                                                     { 
                                                                                        autoResetEvent.Set(); 
                                                                                     }));
            autoResetEvent.WaitOne(2500);
            // Measure and arrange the surface
            // VERY IMPORTANT
            plateGridControl.Measure(new Size(width, height));
            plateGridControl.Arrange(new Rect(new Size(width, height)));
            plateGridControl.UpdateLayout();
            // Headers are rebuilt once the size is known, and layout runs again so the new buttons
            // are measured before the control is captured at 96 DPI.
            plateGridControl.OnXfePlateGridLoaded();
            plateGridControl.UpdateLayout();
            return XfeHelper.GetBitmapImageOfUserControl(plateGridControl, 96, 96);
        }

        /// <summary>
        /// Creates an interactive Excel file based on current values of a PlateGrid.
        /// </summary>
        /// <param name="assay">To be included in this file.</param>
        /// <param name="wells">WellsViewModel values from current assay.</param>
        /// <param name="selectedDataTypeName">The current DataType selected</param>
        /// <param name="selectedMeasurementNumber">The current measurement period selected</param>
        /// <param name="isNormalized">Is the current instrument normalized?</param>
        /// <param name="isBackgroundCorrectionOn">Are the raw data in the Well objects background corrected?</param>
        /// <param name="dialogService">Dialog Service to retrieve file name.</param>
        public static void PlateGridExport(IXfeAssay assay, 
                                           IEnumerable<IWellViewModel> wells,
                                           string selectedDataTypeName, 
                                           int selectedMeasurementNumber,
                                           bool isNormalized, 
                                           bool isBackgroundCorrectionOn,
                                           IDialogService dialogService)
        {
            // A cancelled or blank file name ends the export before any workbook is built.
            var filename = dialogService.GetSaveFileName("Export to Excel", "Excel|*.xlsx", "", true);

            if (String.IsNullOrWhiteSpace(filename))
            {
                return;
            }

            XfeAssay xAssay = assay as XfeAssay;
            Workbook workbook = new Workbook();
            Worksheet worksheet = workbook.Worksheets.Add("PlateGrid");
            // The sheet puts labels in A1:A6 with their values in B1:B6, column numbers across row
            // 7 from column B, row letters down column A from row 8, and well values in the block
            // starting at B8.
            workbook.SetCurrentFormat(WorkbookFormat.Excel2007);

            // Labels
            worksheet.GetCell("A1").Value = "assay";
            worksheet.GetCell("A1").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            worksheet.GetCell("A2").Value = "Created";
            worksheet.GetCell("A2").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            worksheet.GetCell("A3").Value = "Instrument ID";
            worksheet.GetCell("A3").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            worksheet.GetCell("A4").Value = "Analyte";
            worksheet.GetCell("A4").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            worksheet.GetCell("A5").Value = "Measurement";
            worksheet.GetCell("A5").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            worksheet.GetCell("A6").Value = "Background";
            worksheet.GetCell("A6").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;

            // Assay Metadata
            worksheet.GetCell("B1").Value = xAssay.Name;
            worksheet.GetCell("B2").Value = xAssay.LastRunOn.HasValue ? xAssay.LastRunOn.Value.ToString("g") : "";
            worksheet.GetCell("B3").Value = xAssay.InstrumentSerialNumber;
            worksheet.GetCell("B4").Value = selectedDataTypeName;
            // Measurement 3 on a normalized instrument reads "3 Normalized".
            worksheet.GetCell("B5").Value = selectedMeasurementNumber + (isNormalized ? " Normalized" : "");
            worksheet.GetCell("B6").Value = isBackgroundCorrectionOn ? "On" : "Off";

            // Header Formatting
            for (int columns = 1; columns <= xAssay.Plate.ColumnCount; columns++)
            {
                // Plate column 1 lands in B7 (65 + 1 is B) and column 12 in M7, leaving column A
                // free for the row letters.
                string cellLocation = string.Format("{0}7", Convert.ToChar(65 + columns));
                worksheet.GetCell(cellLocation).Value = columns;
                worksheet.GetCell(cellLocation).CellFormat.Alignment = HorizontalCellAlignment.Center;
                worksheet.GetCell(cellLocation).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            }
            for (int rows = 1; rows <= xAssay.Plate.RowCount; rows++)
            {
                // Plate row 1 goes in A8 with label A (64 + 1), and row 2 goes in A9 with label B,
                // lining up with the data rows.
                string cellLocation = string.Format("A{0}", rows + 7);
                worksheet.GetCell(cellLocation).CellFormat.Alignment = HorizontalCellAlignment.Right;
                worksheet.GetCell(cellLocation).CellFormat.VerticalAlignment = VerticalCellAlignment.Center;
                worksheet.GetCell(cellLocation).Value = Convert.ToChar(64 + rows);
                worksheet.GetCell(cellLocation).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            }

            // Data
            foreach (IWellViewModel well in wells)
            {
                // Well name/position conversion
                string cellLocation = string.Format("{0}{1}", Convert.ToChar(66 + well.ColumnIndex), well.RowIndex + 8);
                // ColumnIndex and RowIndex are zero-based here, so a well at ColumnIndex 2,
                // RowIndex 1 lands in D9, under header 3 and beside row label B.
                SetCellValue(worksheet.GetCell(cellLocation), well);
            }

            SetFormatting(worksheet);

            // The method has no handler, so an error while saving propagates to the caller.
            workbook.Save(filename);
        }
        
        /// <summary>
        /// The cell holds the raw Y, and its fill shows the grouping. An ungrouped well is dark
        /// gray and a locked group gets a white-on-black 6% gray pattern. Any other group gets a
        /// solid fill from the first three GroupColor entries as red, green and blue.
        /// </summary>
        private static void SetCellValue(WorksheetCell cell, IWellViewModel well)
        {
            cell.Value = well.Y;
            
            if (well.Group == null)
            {
                cell.CellFormat.Fill = CellFill.CreateSolidFill(System.Drawing.Color.DarkGray);
            }
            else if (well.Group.IsLocked)
            {
                cell.CellFormat.Fill = CellFill.CreatePatternFill(System.Drawing.Color.White, System.Drawing.Color.Black, FillPatternStyle.Gray6percent);
            }
            else
            {
                cell.CellFormat.Fill = CellFill.CreateSolidFill(new WorkbookColorInfo(System.Drawing.Color.FromArgb(well.Group.GroupColor[0], 
                                                                                                                    well.Group.GroupColor[1], 
                                                                                                                    well.Group.GroupColor[2])));
            }
            cell.CellFormat.ShrinkToFit = ExcelDefaultableBoolean.True;
            cell.CellFormat.VerticalAlignment = VerticalCellAlignment.Center;
            cell.CellFormat.Alignment = HorizontalCellAlignment.Center;
        }

        /// <summary>
        /// These are sheet-wide defaults, so every column and row gets the same size, not only the
        /// plate cells.
        /// </summary>
        private static void SetFormatting(Worksheet worksheet)
        {
            worksheet.DefaultColumnWidth = 5000;
            worksheet.DefaultRowHeight = 1000;
        }

        /// <summary>
        /// Builds a report header from the data type, assay name, full run date and time and
        /// measurement text. It also builds a group legend bound to viewModel, with measurement
        /// details when the group settings ask for them, and hands element, header and legend to
        /// the report service.
        /// </summary>
        public static Visual GetOutput(FrameworkElement frameworkElement, ViewModelBase viewModel, IXfeAssay assay, string selectedDataTypeName, int selectedMeasurementNumber, bool isNormalized, GroupOptionsViewModelBase groupSettings, IReportService reportService)
        {
            OutputHeader outputHeader = new OutputHeader();
            outputHeader.title.Text = string.Format("{0}", selectedDataTypeName);
            outputHeader.subtitle.Text = assay.Name;
            outputHeader.trititle.Text = assay.LastRunOn.HasValue ? assay.LastRunOn.Value.ToString("G") : "";
            outputHeader.quadtitle.Text = "Measurement: " + selectedMeasurementNumber + (isNormalized ? " Normalized" : "");
            
            GroupLegend groupTable = new GroupLegend();
            groupTable.DataContext = viewModel;

            if (groupSettings != null && groupSettings.ShowMeasurmentDetails)
            {
                groupTable.ShowMeasurements();
            }

            // GroupList is limited in height, need to override that value
            if (frameworkElement.Name == "xfeGroupList")
            {
                // For the group list, the legend itself becomes the main content at the list's
                // current width, and the legend slot is passed as null so it isn't shown twice.
                groupTable.Width = frameworkElement.ActualWidth;
                frameworkElement = groupTable;
                groupTable = null;
                // Force visual to render
                frameworkElement.Dispatcher.Invoke(DispatcherPriority.Loaded, new Action(() => { }));
                // Measuring with unbounded space lets the legend take its full natural height, and
                // arranging at DesiredSize fixes that size for the report.
                frameworkElement.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                frameworkElement.Arrange(new Rect(frameworkElement.DesiredSize));
            }

            Visual visual = reportService.GetSinglePageReportVisual(frameworkElement, outputHeader, groupTable);
            
            return visual;
        }
        
        private void ViewImageMenuItemClick(object sender, RoutedEventArgs e)
        {
            // Opens a modal image view for the last pressed well; nothing happens before any well
            // has been pressed.
            if (_selectedWell != null)
            {
                var imageView = new ImageView() { DataContext = _selectedWell };
                imageView.ShowDialog();
            }
        }

        /// <summary>
        /// Any mouse button records the well under the pointer and passes it, possibly null, to the
        /// view model's SetSelectedWell.
        /// </summary>
        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var viewModel = DataContext as IViewControl;

            if (viewModel == null)
            {
                return;
            }

            var control = sender as Control;

            if (control == null)
            {
                return;
            }

            _selectedWell = control.DataContext as IWellViewModel;
            viewModel.SetSelectedWell(_selectedWell);
        }
        
	}
}
