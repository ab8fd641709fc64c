/*
 * Animates two grid rows (Vertical orientation) or two grid columns (otherwise) of a host grid, so
 * this templated control collapses to its header or expands again while the sibling track takes
 * the freed space. OnLoaded converts both tracks to star sizes, records the parent track's size,
 * sets its minimum from the template's header grid, and then hooks SizeChanged on the
 * BorderControl part. The expand command animates the parent track either to its minimum or back
 * to a remembered size. The command never sets IsExpanded; each border resize recomputes it from
 * whether the parent track sits at its minimum.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Presentation.Controls.HeaderedContentControl
{
    /// <summary>
    /// A version of HeaderedContentControl which can be expanded and collapsed.
    /// </summary>
    [System.Windows.Markup.ContentProperty("Content")]
    public class ExpandableHeaderedContentControl : System.Windows.Controls.Control, INotifyPropertyChanged
    {
        #region Static and Instance Variables

        /// <summary>
        /// These are full-travel durations in milliseconds. ExecuteExpandButtonClick scales them by
        /// the fraction of the track sum that the parent actually moves, so a shorter move takes
        /// proportionally less time.
        /// </summary>
        private const int VERTICAL_DURATION = 280;
        private const int HORIZONTAL_DURATION = 500;

        #endregion //Static and Instance Variables - Private

        #region Private Properties

        /// <summary>
        /// These hold the parent track's pixel sizes. The initial values are captured in OnLoaded
        /// and serve as the fallback restore target, and the expanded values hold the size just
        /// before the last collapse. All four stay 0 until OnLoaded records them.
        /// </summary>
        private double initialParentColumnWidth, expandedParentColumnWidth, initialParentRowHeight, expandedParentRowHeight = 0.0;

        #endregion

        #region Static and Instance Variables

        /// <summary>
        /// Each property from here through ShowContentInHeader uses AffectsParentMeasure and
        /// AffectsRender. The defaults are: the titles are their own names, IsExpanded and both
        /// Show*Header flags are true, ShowContentInHeader is false, Orientation is Vertical and
        /// ExpandDirection is Up.
        /// </summary>
        public static readonly DependencyProperty HorizontalTitleProperty = DependencyProperty.Register("HorizontalTitle", typeof(string), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata("HorizontalTitle", FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty VerticalTitleProperty = DependencyProperty.Register("VerticalTitle", typeof(string), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata("VerticalTitle", FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty HeaderContentProperty = DependencyProperty.Register("HeaderContent", typeof(object), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ParentRowProperty = DependencyProperty.Register("ParentRow", typeof(RowDefinition), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ParentColumnProperty = DependencyProperty.Register("ParentColumn", typeof(ColumnDefinition), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty SiblingRowProperty = DependencyProperty.Register("SiblingRow", typeof(RowDefinition), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty SiblingColumnProperty = DependencyProperty.Register("SiblingColumn", typeof(ColumnDefinition), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(Orientation.Vertical, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ExpandDirectionProperty = DependencyProperty.Register("ExpandDirection", typeof(ExpandDirection), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(ExpandDirection.Up, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ShowHorizontalHeaderProperty = DependencyProperty.Register("ShowHorizontalHeader", typeof(bool), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ShowVerticalHeaderProperty = DependencyProperty.Register("ShowVerticalHeader", typeof(bool), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ShowContentInHeaderProperty = DependencyProperty.Register("ShowContentInHeader", typeof(bool), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// This property has no metadata flags, so replacing the command triggers neither a measure
        /// pass nor a render.
        /// </summary>
        public static readonly DependencyProperty ExpandButtonClickCommandProperty = DependencyProperty.Register("ExpandButtonClickCommand", typeof(RelayCommand), typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None));

        #endregion //Static and Instance Variables - Public

        #region Constructor

        static ExpandableHeaderedContentControl()
        {
            // WPF resolves the default style, and with it the template, by this type. That
            // template must supply the HorizontalHeaderGrid, VerticalHeaderGrid and BorderControl
            // parts, which OnLoaded looks up by name and casts directly.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ExpandableHeaderedContentControl), new FrameworkPropertyMetadata(typeof(ExpandableHeaderedContentControl)));
        }

        public ExpandableHeaderedContentControl()
        {            
            // Each instance gets its own command, so a click toggles only this control's tracks.
            ExpandButtonClickCommand = new RelayCommand(ExecuteExpandButtonClick, CanExpandButtonClick);
            // Setup waits for Loaded because it needs ActualHeight and ActualWidth values and the
            // applied template.
            Loaded += OnLoaded;
        }

        #endregion

        #region Private Methods

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;       
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// This runs on every Loaded event, which WPF can raise more than once, for example when
        /// the control is removed from the tree and added again.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            //create and initialize rows
            if (ParentRow != null && SiblingRow != null)
            {
                // Example: heights of 300 and 100 give a rowSum of 400, so the rows become 0.75*
                // and 0.25*. This keeps the pixel split while expressing it as fractions of the
                // sum, which the animations also use.
                double rowSum = ParentRow.ActualHeight + SiblingRow.ActualHeight;
                ParentRow.Height = new GridLength(ParentRow.ActualHeight / rowSum, GridUnitType.Star);
                SiblingRow.Height = new GridLength(SiblingRow.ActualHeight / rowSum, GridUnitType.Star);

                //calculate min height based on header height
                var headerGrid = (System.Windows.Controls.Grid)Template.FindName("HorizontalHeaderGrid", this);
                // This check runs before MinHeight is overwritten below. On a later load, a row
                // still collapsed at the header minimum therefore does not replace the recorded
                // heights with its collapsed height.
                if (Math.Round(ParentRow.ActualHeight) != ParentRow.MinHeight)
                    initialParentRowHeight = expandedParentRowHeight = ParentRow.ActualHeight;
                // The minimum is the header grid height plus this control's top and bottom margins
                // and borders, rounded so it can match the rounded ActualHeight checks. For
                // example, a 24 px header with 2+2 margins and 1+1 borders gives 30.
                ParentRow.MinHeight = Math.Round(headerGrid.ActualHeight + Margin.Top + Margin.Bottom + BorderThickness.Top + BorderThickness.Bottom);
            }

            //create and initialize columns
            if (ParentColumn != null && SiblingColumn != null)
            {
                // Columns keep their raw pixel widths as star values, which gives the same ratio:
                // 200* and 600* split like 0.25* and 0.75*.
                ParentColumn.Width = new GridLength(ParentColumn.ActualWidth, GridUnitType.Star);
                SiblingColumn.Width = new GridLength(SiblingColumn.ActualWidth, GridUnitType.Star);

                //calculate min width based on header width
                var headerGrid = (System.Windows.Controls.Grid)Template.FindName("VerticalHeaderGrid", this);
                // As with rows, this check uses the MinWidth from before the update below.
                if (Math.Round(ParentColumn.ActualWidth) != ParentColumn.MinWidth)
                    initialParentColumnWidth = expandedParentColumnWidth = ParentColumn.ActualWidth;
                // The minimum is the header grid width plus the left and right margins and
                // borders, rounded.
                ParentColumn.MinWidth = Math.Round(headerGrid.ActualWidth + Margin.Left + Margin.Right + BorderThickness.Left + BorderThickness.Right);
            }

            //set up resize for grids
            var borderPart = (System.Windows.Controls.Border)Template.FindName("BorderControl", this);
            // From here on, every resize of the border, including each frame of an animation,
            // re-evaluates IsExpanded.
            borderPart.SizeChanged += Border_SizeChanged;
        }

        /// <summary>
        /// ParentRow is required in Vertical orientation and ParentColumn otherwise. Rounding
        /// absorbs sub-pixel layout: a row at 30.4 px with MinHeight 30 rounds to 30, so IsExpanded
        /// becomes false.
        /// </summary>
        private void Border_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (Orientation == Orientation.Vertical)
            {
                IsExpanded = Math.Round(ParentRow.ActualHeight) != ParentRow.MinHeight;
            }
            else
            {
                IsExpanded = Math.Round(ParentColumn.ActualWidth) != ParentColumn.MinWidth;
            }
        }

        #endregion

        #region Public Properties

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the HorizontalTitle to display.
        /// </summary>
        public string HorizontalTitle
        {
            get { return (string)GetValue(HorizontalTitleProperty); }
            set { SetValue(HorizontalTitleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the VerticalTitle to display.
        /// </summary>
        public string VerticalTitle
        {
            get { return (string)GetValue(VerticalTitleProperty); }
            set { SetValue(VerticalTitleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Content to display. This is a dependency property.
        /// </summary>
        public System.Object Content
        {
            get { return (System.Object)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HeaderContent. Note this content is distinct from the Content as it will be displayed always.
        /// Consider using ShowContentInHeader for closed containers to display both HeaderContent and Content simultaneously.
        /// </summary>
        public System.Object HeaderContent
        {
            get { return (System.Object)GetValue(HeaderContentProperty); }
            set { SetValue(HeaderContentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ParentRow to display.
        /// </summary>
        public System.Windows.Controls.RowDefinition ParentRow
        {
            // ParentRow must be set together with SiblingRow for OnLoaded to configure the rows;
            // in Vertical orientation, the resize handler and the expand command both read it.
            get { return (System.Windows.Controls.RowDefinition)GetValue(ParentRowProperty); }
            set { SetValue(ParentRowProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ParentColumn to display.
        /// </summary>
        public System.Windows.Controls.ColumnDefinition ParentColumn
        {
            get { return (System.Windows.Controls.ColumnDefinition)GetValue(ParentColumnProperty); }
            set { SetValue(ParentColumnProperty, value); }
        }

        /// <summary>
        /// Gets or sets the SiblingRow to display.
        /// </summary>
        public System.Windows.Controls.RowDefinition SiblingRow
        {
            get { return (System.Windows.Controls.RowDefinition)GetValue(SiblingRowProperty); }
            set { SetValue(SiblingRowProperty, value); }
        }

        /// <summary>
        /// Gets or sets the SiblingColumn to display.
        /// </summary>
        public System.Windows.Controls.ColumnDefinition SiblingColumn
        {
            get { return (System.Windows.Controls.ColumnDefinition)GetValue(SiblingColumnProperty); }
            set { SetValue(SiblingColumnProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Orientation to display.
        /// </summary>
        public System.Windows.Controls.Orientation Orientation
        {
            get { return (System.Windows.Controls.Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ExpandDirection to display.
        /// </summary>
        public ExpandDirection ExpandDirection
        {
            get { return (ExpandDirection)GetValue(ExpandDirectionProperty); }
            set { SetValue(ExpandDirectionProperty, value); }
        }

        /// <summary>
        /// Gets or sets the IsExpanded to display.
        /// </summary>
        public bool IsExpanded
        {
            // After load, Border_SizeChanged rewrites this value from the parent track's size.
            // Setting it directly moves no track in this class; it only decides the direction of
            // the next button click.
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ShowHorizontalHeader to display.
        /// </summary>
        public bool ShowHorizontalHeader
        {
            get { return (bool)GetValue(ShowHorizontalHeaderProperty); }
            set { SetValue(ShowHorizontalHeaderProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ShowVerticalHeader to display.
        /// </summary>
        public bool ShowVerticalHeader
        {
            get { return (bool)GetValue(ShowVerticalHeaderProperty); }
            set { SetValue(ShowVerticalHeaderProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ShowContentInHeader to display.
        /// </summary>
        public bool ShowContentInHeader
        {
            get { return (bool)GetValue(ShowContentInHeaderProperty); }
            set { SetValue(ShowContentInHeaderProperty, value); }
        }

        public RelayCommand ExpandButtonClickCommand
        {
            get { return (RelayCommand)GetValue(ExpandButtonClickCommandProperty); }
            set { SetValue(ExpandButtonClickCommandProperty, value); }
        }
        #region Public Methods

        /// <summary>
        /// This always returns true, so the command is never disabled unless a derived class
        /// overrides it.
        /// </summary>
        public virtual bool CanExpandButtonClick(object arg)
        {
            return true;
        }

        public virtual void ExecuteExpandButtonClick(object arg)
        {
            // The target state is the opposite of IsExpanded. Only the sizes are animated here,
            // and IsExpanded catches up once Border_SizeChanged sees the result.
            bool newExpandState = !IsExpanded;

            if (Orientation == Orientation.Vertical)
            {
                //calc row sum
                double rowSum = ParentRow.ActualHeight + SiblingRow.ActualHeight;
                // rowSum, the pixel total of both rows, turns pixel targets into star fractions
                // and also scales the duration.
                if (newExpandState == true)
                {
                    //recalculate desired size of parent row (if previously expanded) 
                    //but use initial divisor to avoid weird divisor numbers (divisor small = large rows : divisor large = small rows)
                    if (expandedParentRowHeight == ParentRow.MinHeight)
                    {
                        // The stored expanded height equals the minimum, for example when the last
                        // collapse began at the minimum, so the height captured in OnLoaded is
                        // restored instead. Example: with rowSum 400, the parent at 30 and an
                        // initial height of 300, timeMod is 270/400 = 0.675, giving
                        // (int)(280*0.675) = 189 ms; the parent goes from 0.075* to 0.75* and the
                        // sibling from 0.925* to 0.25*.
                        var timeMod = Math.Abs(ParentRow.ActualHeight - initialParentRowHeight) / rowSum;
                        AnimateGridRow(ParentRow, ParentRow.ActualHeight / rowSum, initialParentRowHeight / rowSum, (int)(VERTICAL_DURATION * timeMod));
                        AnimateGridRow(SiblingRow, SiblingRow.ActualHeight / rowSum, (rowSum - initialParentRowHeight) / rowSum, (int)(VERTICAL_DURATION * timeMod));
                    }
                    else
                    {
                        // Otherwise the row returns to its height from just before the last
                        // collapse. The sibling gets exactly the remainder, so the two fractions
                        // still add up to 1.
                        var timeMod = Math.Abs(ParentRow.ActualHeight - expandedParentRowHeight) / rowSum;
                        AnimateGridRow(ParentRow, ParentRow.ActualHeight / rowSum, expandedParentRowHeight / rowSum, (int)(VERTICAL_DURATION * timeMod));
                        AnimateGridRow(SiblingRow, SiblingRow.ActualHeight / rowSum, (rowSum - expandedParentRowHeight) / rowSum, (int)(VERTICAL_DURATION * timeMod));
                    }
                }
                else
                {
                    //set expanded parent row height
                    expandedParentRowHeight = ParentRow.ActualHeight;

                    //animate all grids
                    var timeMod = Math.Abs(ParentRow.ActualHeight - ParentRow.MinHeight) / rowSum;
                    // Example: with rowSum 400, the parent at 300 and MinHeight 30, timeMod is
                    // 0.675, giving 189 ms; the parent goes from 0.75* to 0.075* and the sibling
                    // from 0.25* to 0.925*. A parent already at its minimum gives a timeMod of 0,
                    // so the move takes no time.
                    AnimateGridRow(ParentRow, ParentRow.ActualHeight / rowSum, ParentRow.MinHeight / rowSum, (int)(VERTICAL_DURATION * timeMod));
                    AnimateGridRow(SiblingRow, SiblingRow.ActualHeight / rowSum, (rowSum - ParentRow.MinHeight) / rowSum, (int)(VERTICAL_DURATION * timeMod));
                }
            }
            else
            {
                //calc column sum
                double columnSum = ParentColumn.ActualWidth + SiblingColumn.ActualWidth;
                // This branch mirrors the vertical one, using widths, MinWidth,
                // HORIZONTAL_DURATION and the pixel total of both columns.
                if (newExpandState == true)
                {
                    //recalculate desired size of parent column (if previously expanded) 
                    //but use initial divisor to avoid weird divisor numbers (divisor small = large rows : divisor large = small rows)
                    if (expandedParentColumnWidth == ParentColumn.MinWidth)
                    {
                        // Example: with columnSum 800, the parent at 40 and an initial width of
                        // 240, timeMod is 0.25, giving 125 ms; the parent goes from 0.05* to 0.3*.
                        var timeMod = Math.Abs(ParentColumn.ActualWidth - initialParentColumnWidth) / columnSum;
                        AnimateGridColumn(ParentColumn, ParentColumn.ActualWidth / columnSum, initialParentColumnWidth / columnSum, (int)(HORIZONTAL_DURATION * timeMod));
                        AnimateGridColumn(SiblingColumn, SiblingColumn.ActualWidth / columnSum, (columnSum - initialParentColumnWidth) / columnSum, (int)(HORIZONTAL_DURATION * timeMod));
                    }
                    else
                    {
                        var timeMod = Math.Abs(ParentColumn.ActualWidth - expandedParentColumnWidth) / columnSum;
                        AnimateGridColumn(ParentColumn, ParentColumn.ActualWidth / columnSum, expandedParentColumnWidth / columnSum, (int)(HORIZONTAL_DURATION * timeMod));
                        AnimateGridColumn(SiblingColumn, SiblingColumn.ActualWidth / columnSum, (columnSum - expandedParentColumnWidth) / columnSum, (int)(HORIZONTAL_DURATION * timeMod));
                    }
                }
                else
                {
                    //set expanded parent column width
                    expandedParentColumnWidth = ParentColumn.ActualWidth;

                    //animate all grids
                    var timeMod = Math.Abs(ParentColumn.ActualWidth - ParentColumn.MinWidth) / columnSum;
                    // This collapses the column to MinWidth after the current width has been saved
                    // above as the next restore target.
                    AnimateGridColumn(ParentColumn, ParentColumn.ActualWidth / columnSum, ParentColumn.MinWidth / columnSum, (int)(HORIZONTAL_DURATION * timeMod));
                    AnimateGridColumn(SiblingColumn, SiblingColumn.ActualWidth / columnSum, (columnSum - ParentColumn.MinWidth) / columnSum, (int)(HORIZONTAL_DURATION * timeMod));
                }
            }
        }

        #endregion //Public Methods

        #region Private Methods

        /// <summary>
        /// This runs a star-unit animation on the row's Height, where from and to are fractions of
        /// the pair's pixel sum.
        /// </summary>
        private void AnimateGridRow(RowDefinition row, double from, double to, int time_ms)
        {
            var animation = new GridLengthAnimation();
            animation.From = new GridLength(from, GridUnitType.Star);
            animation.To = new GridLength(to, GridUnitType.Star);
            // A time_ms of 0 gives a zero duration, so the row jumps straight to the target.
            animation.Duration = new TimeSpan(0, 0, 0, 0, time_ms);
            animation.Completed += (s, a) =>
            {
                // The animation is removed first because an animated value takes precedence over a
                // local one; the next line then keeps the final fraction as the row's local
                // Height.
                row.BeginAnimation(RowDefinition.HeightProperty, null);
                row.Height = new GridLength(to, GridUnitType.Star);
            };
            // This replaces any animation still running on Height, and because From is explicit,
            // the new run starts from the measured fraction passed in.
            row.BeginAnimation(RowDefinition.HeightProperty, animation);

        }

        /// <summary>
        /// This is the column counterpart of AnimateGridRow, with the same remove-then-set
        /// completion step applied to Width.
        /// </summary>
        private void AnimateGridColumn(ColumnDefinition column, double from, double to, int time_ms)
        {
            var animation = new GridLengthAnimation();
            animation.From = new GridLength(from, GridUnitType.Star);
            animation.To = new GridLength(to, GridUnitType.Star);
            animation.Duration = new TimeSpan(0, 0, 0, 0, time_ms);
            animation.Completed += (s, a) =>
            {
                column.BeginAnimation(ColumnDefinition.WidthProperty, null);
                column.Width = new GridLength(to, GridUnitType.Star);
            };

            column.BeginAnimation(ColumnDefinition.WidthProperty, animation);

        }

        #endregion //Private Methods

        #endregion //Methods
    }
}
