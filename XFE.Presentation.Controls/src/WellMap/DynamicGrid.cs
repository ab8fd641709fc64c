/*
 * A Grid that rebuilds its row and column definitions from two integer dependency properties, Rows
 * and Columns, splitting the space into equal star-sized tracks. Changing either property runs its
 * change callback, which calls RecreateGridCells, and OnInitialized rebuilds once more so values
 * set before initialization also take effect. An exception raised inside a callback goes to
 * ExceptionHelper and does not reach the caller.
 */
namespace MIRONO.Presentation.Controls.WellMap
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    using MIRONO.Infrastructure.Diagnostics;

    public class DynamicGrid : Grid
    {
        #region Dependency Properties: Columns, Rows

        /// <summary>
        /// Defaults to 0, so a grid with no Columns set gets no explicit column definitions.
        /// </summary>
        public static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.Register(
                "Columns",
                typeof(int),
                typeof(DynamicGrid),
                new FrameworkPropertyMetadata(0, new PropertyChangedCallback(ColumnsPropertyChanged)));

        /// <summary>
        /// Gets or sets the Columns.
        /// </summary>
        public int Columns
        {
            get { return (int)GetValue(ColumnsProperty); }
            set { SetValue(ColumnsProperty, value); }
        }

        /// <summary>
        /// Runs on every value change of Columns; the cast of NewValue is safe because the property
        /// is registered as int.
        /// </summary>
        private static void ColumnsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var grid = d as DynamicGrid;
                var val = (int)e.NewValue;

                if (grid != null)
                {
                    grid.Columns = val;
                    grid.RecreateGridCells();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Defaults to 0, so a grid with no Rows set gets no explicit row definitions.
        /// </summary>
        public static readonly DependencyProperty RowsProperty =
            DependencyProperty.Register(
                "Rows",
                typeof(int),
                typeof(DynamicGrid),
                new FrameworkPropertyMetadata(0, new PropertyChangedCallback(RowsPropertyChanged)));

        /// <summary>
        /// Gets or sets the Rows property.
        /// </summary>
        public int Rows
        {
            get { return (int)GetValue(RowsProperty); }
            set { SetValue(RowsProperty, value); }
        }

        private static void RowsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var grid = d as DynamicGrid;
                var val = (int)e.NewValue;

                if (grid != null)
                {
                    grid.Rows = val;
                    grid.RecreateGridCells();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        /// <summary>
        /// Both collections are cleared first, so repeated calls never pile up tracks. With Rows =
        /// 3 and Columns = 4 the grid ends with three 1* rows and four 1* columns, each getting an
        /// equal share of the space. Zero or a negative count adds nothing, leaving WPF's single
        /// implicit row or column.
        /// </summary>
        private void RecreateGridCells()
        {
            TraceHelper.WriteDebug("RecreateGridCells; {0} by {1}", Rows, Columns);
            // clear all existing rows and columns
            this.RowDefinitions.Clear();
            this.ColumnDefinitions.Clear();

            // add the necessary rows & columns
            for (int i = 1; i <= this.Rows; i++)
            {
                this.RowDefinitions.Add(new RowDefinition()
                                            {
                                                Height = new GridLength(1, GridUnitType.Star)
                                            });
            }
            for (int i = 1; i <= this.Columns; i++)
            {
                this.ColumnDefinitions.Add(new ColumnDefinition()
                                               {
                                                   Width = new GridLength(1, GridUnitType.Star)
                                               });
            }
        }

        /// <summary>
        /// Covers values already applied before the control finished initializing.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            this.RecreateGridCells();
        }
    }
}
