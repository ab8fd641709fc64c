/*
 * A user control that shows a well plate with numbered column header buttons and lettered row
 * header buttons, and sends clicks on headers and wells to the view model held in DataContext. The
 * headers are rebuilt when ItemsSource changes, when either header panel loads and when
 * DataContext changes, each time from the header panels' own Columns and Rows counts. A header
 * click calls IXfePlateGrid to toggle a row, a column or every well. A left mouse-up on a well
 * flips its selection through IViewControl and keeps a single highlighted preview well, whose
 * channel is held in PreviewWellChannel and reset by ClearAllWellSelections.
 */
namespace MIRONO.Presentation.Controls.WellMap
{
    using System;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using MIRONO.Client.Domain;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Interfaces;
    using MIRONO.Infrastructure.Interfaces.Views;

    /// <summary>
    /// Interaction logic for XfePlateImageGrid.xaml
    /// </summary>
    public partial class XfePlateImageGrid : UserControl
    {
        /// <summary>
        /// The well whose control last received a mouse-down while DataContext was an IViewControl.
        /// </summary>
        private IWellViewModel _selectedWell;

        #region DependencyPropeties "ItemsSource", "Columns", "Rows"

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(ObservableCollection<IWellViewModel>), typeof(XfePlateImageGrid),
            new FrameworkPropertyMetadata(null, new PropertyChangedCallback(ItemsSourcePropertyChanged)));

        /// <summary>
        /// Has no change callback; header building reads ColumnHeaders.Columns and RowHeaders.Rows,
        /// not this property.
        /// </summary>
        public static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.Register(
                "Columns",
                typeof(int),
                typeof(XfePlateImageGrid),
                new FrameworkPropertyMetadata());

        public static readonly DependencyProperty RowsProperty =
            DependencyProperty.Register(
                "Rows",
                typeof(int),
                typeof(XfePlateImageGrid),
                new FrameworkPropertyMetadata());

        /// <summary>
        /// Gets or sets the ItemsSource property.
        /// </summary>
        public ObservableCollection<IWellViewModel> ItemsSource
        {
            get { return (ObservableCollection<IWellViewModel>)this.GetValue(ItemsSourceProperty); }
            set { this.SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Columns.
        /// </summary>
        public int Columns
        {
            get { return (int)this.GetValue(ColumnsProperty); }
            set { this.SetValue(ColumnsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Rows property.
        /// </summary>
        public int Rows
        {
            get { return (int)this.GetValue(RowsProperty); }
            set { this.SetValue(RowsProperty, value); }
        }

        /// <summary>
        /// Rebuilds the headers on any change, including a change to null.
        /// </summary>
        private static void ItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((XfePlateImageGrid)d).OnXfePlateImageGridLoaded();
        }

        #endregion

        public XfePlateImageGrid()
        {
            this.InitializeComponent();
            this.ColumnHeaders.Loaded += new RoutedEventHandler(this.columnHeaders_Loaded);
            this.RowHeaders.Loaded += this.rowHeaders_Loaded;
            this.DataContextChanged += this.XfePlateImageGrid_DataContextChanged;
        }

        private void rowHeaders_Loaded(object sender, RoutedEventArgs e)
        {
            this.OnXfePlateImageGridLoaded();
        }

        /// <summary>
        /// -1 means that no well currently holds the preview highlight.
        /// </summary>
        private int _previewWellChannel = -1;

        private void columnHeaders_Loaded(object sender, RoutedEventArgs e)
        {
            this.OnXfePlateImageGridLoaded();
        }

        private void XfePlateImageGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.OnXfePlateImageGridLoaded();
        }

        public int PreviewWellChannel
        {
            get
            {
                return _previewWellChannel;
            }
            set
            {
                _previewWellChannel = value;
            }
        }

        /// <summary>
        /// Clears each header panel before filling it, so the several events that call this never
        /// duplicate buttons. Columns get content "1".."N" and tags "C1".."CN". Rows get letters
        /// from char 65 plus the index and tags "R1".."RN", so the third row shows "C" with tag
        /// "R3". FindResource throws if either named style is missing.
        /// </summary>
        private void OnXfePlateImageGridLoaded()
        {
            // load the column headers
            this.ColumnHeaders.Children.Clear();

            for (int i = 0; i < this.ColumnHeaders.Columns; i++)
            {
                Button header = new Button()
                                    {
                                        Content = (i + 1).ToString(CultureInfo.InvariantCulture),
                                        Tag = "C" + (i + 1)
                                    };                
                header.Style = (Style)FindResource("AgilentPlateGridColumnHeaderButtonStyle");
                header.Click += this.OnButtonClick;
                this.ColumnHeaders.Children.Add(header);
            }

            // Load the row headers
            this.RowHeaders.Children.Clear();
            for (int i = 0; i < this.RowHeaders.Rows; i++)
            {
                Button rowHeaders = new Button()
                {
                    Content = ((char)(65 + i)).ToString(CultureInfo.InvariantCulture),
                    Tag = "R" + (i + 1)
                };
                rowHeaders.Style = (Style)FindResource("AgilentPlateGridRowHeaderButtonStyle");
                rowHeaders.Click += this.OnButtonClick;
                this.RowHeaders.Children.Add(rowHeaders);
            }

            // A plate of 8 wells in total, such as 2 by 4 or 1 by 8, narrows the wells grid to 100
            // and centers it; other sizes keep their layout.
            if (this.ColumnHeaders.Columns * this.RowHeaders.Rows == 8)
            {
                this.WellsGrid.Width = 100;
                this.WellsGrid.HorizontalAlignment = HorizontalAlignment.Center;
            }
        }

        /// <summary>
        /// Reads the number after the tag's first letter as a 1-based index: "R3" calls
        /// ToggleRow(3) and "C12" calls ToggleColumn(12). A tag starting with "A" calls ToggleAll,
        /// and its index is never used. Nothing happens unless DataContext is an IXfePlateGrid and
        /// the sender is a Button with a tag.
        /// </summary>
        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                IXfePlateGrid viewModel = this.DataContext as IXfePlateGrid;
                var button = sender as Button;

                if (viewModel != null && button != null && button.Tag != null)
                {
                    int index;
                    // A tag with no number after its first letter stops here, except the corner
                    // button's "A", which goes on to the ToggleAll branch below.
                    if (!int.TryParse(button.Tag.ToString().Substring(1), out index) && !button.Tag.ToString().StartsWith("A"))
                        return;

                    if (button.Tag.ToString().StartsWith("R"))
                    {
                        // The wait cursor shows only while the view model runs the toggle.
                        this.Cursor = Cursors.Wait;
                        viewModel.ToggleRow(index);
                        this.Cursor = Cursors.Arrow;
                    }
                    else if (button.Tag.ToString().StartsWith("C"))
                    {
                        this.Cursor = Cursors.Wait;
                        viewModel.ToggleColumn(index);
                        this.Cursor = Cursors.Arrow;
                    }
                    else if (button.Tag.ToString().StartsWith("A"))
                    {
                        this.Cursor = Cursors.Wait;
                        viewModel.ToggleAll();
                        this.Cursor = Cursors.Arrow;
                    }
                        
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Only a left-button release counts, and the well comes from the clicked control's
        /// DataContext. Selecting an unselected well moves the preview highlight onto it.
        /// Deselecting the preview well removes the highlight and resets PreviewWellChannel to -1.
        /// Deselecting any other well leaves the highlight where it is.
        /// </summary>
        private void Control_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton != MouseButton.Left)
                    return;
                var viewModel = DataContext as IViewControl;
                if (viewModel == null)
                    return;

                var control = sender as Control;
                if (control == null)
                    return;

                var well = control.DataContext as IWellViewModel;
                if (well == null) 
                    return;

                // set the mode to PlatePosition for selection / highlight in the WellMap
                viewModel.SelectectedDisplayMode.SourceType = SourceType.PlatePosition;

                // Read before Select so the branch below follows the state before the toggle.
                bool previouslySelected = well.IsSelected;
                // invert the selection
                viewModel.Select(SourceType.PlatePosition, well.Channel, !well.IsSelected);

                if (previouslySelected == false)
                {
                    // it has just been selected, so unhighlight the well that was previously highlighted
                    if (this.PreviewWellChannel >=0)
                    {
                        viewModel.Highlight(SourceType.PlatePosition, this.PreviewWellChannel, false);
                    }

                    // then highlight the one just selected
                    viewModel.Highlight(SourceType.PlatePosition, well.Channel, true);
                    this.PreviewWellChannel = well.Channel;
                }
                else
                {
                    // if the same well was just deselected, then just remove the preview channel well
                    if (this.PreviewWellChannel == well.Channel)
                    {
                        viewModel.Highlight(SourceType.PlatePosition, this.PreviewWellChannel, false);
                        this.PreviewWellChannel = -1;
                    }
                }                
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var viewModel = DataContext as IViewControl;
            if (viewModel == null)
                return;
            var control = sender as Control;
            if(control == null)
                return;

            _selectedWell = control.DataContext as IWellViewModel;            
        }

        /// <summary>
        /// Drops the preview highlight and then deselects channels 0 to wellCount - 1. For example,
        /// 96 clears channels 0 to 95. Highlight is called even when PreviewWellChannel is already
        /// -1. Nothing happens unless DataContext is an IViewControl.
        /// </summary>
        public void ClearAllWellSelections(int wellCount)
        {
            var viewModel = DataContext as IViewControl;
            if (viewModel == null)
                return;

            viewModel.Highlight(SourceType.PlatePosition, this.PreviewWellChannel, false);            
            this.PreviewWellChannel = -1;

            // set the mode to PlatePosition for selection / highlight in the WellMap
            viewModel.SelectectedDisplayMode.SourceType = SourceType.PlatePosition;

            for( int i = 0; i < wellCount; i++)
                viewModel.Select(SourceType.PlatePosition, i, false);
            
        }
    }
}
