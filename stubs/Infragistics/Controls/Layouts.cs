// Stand-in for the Infragistics WPF control set: the tile manager and its tiles (Infragistics.Controls.Layouts).
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Infragistics.Controls.Layouts
{
    /// <summary>
    /// Only Normal and Maximized exist in this stub; the Infragistics enum also has minimized
    /// states for tiles that give way to a maximized one.
    /// </summary>
    public enum TileState
    {
        Normal,
        Maximized,
    }

    /// <summary>
    /// Only Horizontal exists here, and the value is ignored because tiles always go into a
    /// WrapPanel; the Infragistics enum also offers vertical and variable orders.
    /// </summary>
    public enum TileLayoutOrder
    {
        Horizontal,
    }

    public class TileStateChangedEventArgs : EventArgs
    {
        internal TileStateChangedEventArgs(XamTile tile, TileState newState)
        {
            Tile = tile;
            NewState = newState;
        }

        internal XamTile Tile { get; }

        public TileState NewState { get; }
    }

    public class TileClosedEventArgs : EventArgs
    {
        internal TileClosedEventArgs(XamTile tile)
        {
            Tile = tile;
        }

        internal XamTile Tile { get; }
    }

    /// <summary>The preferred size of a tile in normal mode.</summary>
    public class TileConstraints
    {
        public double PreferredHeight { get; set; } = double.NaN;
        public double PreferredWidth { get; set; } = double.NaN;
    }

    /// <summary>How tiles are laid out while none is maximized.</summary>
    public class NormalModeSettings
    {
        private TileConstraints _tileConstraints;
        private TileLayoutOrder _tileLayoutOrder;
        private int _minColumns;
        private int _minRows;

        internal event Action Changed;

        public TileConstraints TileConstraints
        {
            get { return _tileConstraints; }
            set { _tileConstraints = value; Changed?.Invoke(); }
        }

        public TileLayoutOrder TileLayoutOrder
        {
            get { return _tileLayoutOrder; }
            set { _tileLayoutOrder = value; Changed?.Invoke(); }
        }

        public int MinColumns
        {
            get { return _minColumns; }
            set { _minColumns = value; Changed?.Invoke(); }
        }

        public int MinRows
        {
            get { return _minRows; }
            set { _minRows = value; Changed?.Invoke(); }
        }
    }

    /// <summary>A tile: shows one item, can be maximized, and closes through ApplicationCommands.Close.</summary>
    public class XamTile : ContentControl
    {
        public static readonly DependencyProperty IsMaximizedProperty = DependencyProperty.Register(
            "IsMaximized", typeof(bool), typeof(XamTile),
            new PropertyMetadata(false, (d, e) => ((XamTile)d).Manager?.OnTileStateChanged((XamTile)d)));

        static XamTile()
        {
            var close = new FrameworkElementFactory(typeof(Button));
            close.SetValue(DockPanel.DockProperty, Dock.Top);
            close.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            close.SetValue(ContentProperty, "\u00D7");
            close.SetValue(Button.CommandProperty, ApplicationCommands.Close);
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(close);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            TemplateProperty.OverrideMetadata(typeof(XamTile), new FrameworkPropertyMetadata(new ControlTemplate(typeof(XamTile)) { VisualTree = panel }));
        }

        public XamTile()
        {
            Margin = new Thickness(2);
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, (s, e) =>
            {
                IsClosed = true;
                IsMaximized = false;
                Visibility = Visibility.Collapsed;
                Manager?.OnTileClosed(this);
            }));
        }

        public bool IsMaximized
        {
            get { return (bool)GetValue(IsMaximizedProperty); }
            set { SetValue(IsMaximizedProperty, value); }
        }

        internal bool IsClosed { get; private set; }

        internal XamTileManager Manager
        {
            get { return ItemsControl.ItemsControlFromItemContainer(this) as XamTileManager; }
        }
    }

    /// <summary>
    /// Shows its items as tiles, wrapped left to right. In normal mode each tile takes the preferred
    /// size of NormalModeSettings.TileConstraints, or a share of the manager's size for MinColumns by
    /// MinRows; a maximized tile fills the manager and the others are hidden.
    /// </summary>
    public class XamTileManager : ItemsControl
    {
        public XamTileManager()
        {
            NormalModeSettings = new NormalModeSettings();
            NormalModeSettings.Changed += ArrangeTiles;
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
            SizeChanged += (s, e) => ArrangeTiles();
        }

        public event EventHandler<TileStateChangedEventArgs> TileStateChanged;

        public event EventHandler<TileClosedEventArgs> TileClosed;

        public NormalModeSettings NormalModeSettings { get; }

        public XamTile TileFromItem(object item)
        {
            return ItemContainerGenerator.ContainerFromItem(item) as XamTile;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new XamTile();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is XamTile;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            Size((XamTile)element, Tiles().FirstOrDefault(t => t.IsMaximized));
        }

        internal void OnTileStateChanged(XamTile tile)
        {
            if (tile.IsMaximized)
            {
                // Maximizing one tile un-maximizes every other tile here, so at most one is ever
                // maximized.
                foreach (var other in Tiles().Where(t => t != tile && t.IsMaximized))
                    other.IsMaximized = false;
            }
            ArrangeTiles();
            TileStateChanged?.Invoke(this, new TileStateChangedEventArgs(tile, tile.IsMaximized ? TileState.Maximized : TileState.Normal));
        }

        internal void OnTileClosed(XamTile tile)
        {
            TileClosed?.Invoke(this, new TileClosedEventArgs(tile));
        }

        private XamTile[] Tiles()
        {
            return Items.Cast<object>().Select(TileFromItem).Where(t => t != null).ToArray();
        }

        private void ArrangeTiles()
        {
            var tiles = Tiles();
            var maximized = tiles.FirstOrDefault(t => t.IsMaximized);
            foreach (var tile in tiles)
                Size(tile, maximized);
        }

        private void Size(XamTile tile, XamTile maximized)
        {
            if (tile.IsClosed)
                return;
            if (maximized != null)
            {
                if (tile == maximized)
                {
                    tile.Width = Math.Max(0, ActualWidth - 4);
                    tile.Height = Math.Max(0, ActualHeight - 4);
                }
                else
                {
                    // Here the other tiles are collapsed while one is maximized; Infragistics
                    // instead keeps them visible as minimized tiles in an area beside the
                    // maximized one.
                    tile.Visibility = Visibility.Collapsed;
                }
                return;
            }
            tile.Visibility = Visibility.Visible;
            var constraints = NormalModeSettings.TileConstraints;
            double width = constraints != null && !double.IsNaN(constraints.PreferredWidth) ? constraints.PreferredWidth
                : NormalModeSettings.MinColumns > 0 ? ActualWidth / NormalModeSettings.MinColumns - 4 : double.NaN;
            double height = constraints != null && !double.IsNaN(constraints.PreferredHeight) ? constraints.PreferredHeight
                : NormalModeSettings.MinRows > 0 ? ActualHeight / NormalModeSettings.MinRows - 4 : double.NaN;
            tile.Width = double.IsNaN(width) ? double.NaN : Math.Max(0, width);
            tile.Height = double.IsNaN(height) ? double.NaN : Math.Max(0, height);
        }
    }
}
