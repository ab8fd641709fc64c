// Stand-in for the Infragistics WPF control set: the data grid (Infragistics.Windows.DataPresenter.XamDataGrid).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter.Events;

namespace Infragistics.Windows.DataPresenter
{
    /// <summary>
    /// A grid over the items of DataSource: one record per item and, unless layouts are given, one
    /// field per public property of the first item. Filters, sort order, selection, the active
    /// cell, clipboard commands and undo work on that model; the rows are laid out as a simple grid.
    /// </summary>
    public class XamDataGrid : ItemsControl
    {
        private const string HeaderPart = "PART_Header";
        private const string ScrollPart = "PART_ScrollViewer";

        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register(
            "DataSource", typeof(IEnumerable), typeof(XamDataGrid),
            new PropertyMetadata(null, (d, e) => ((XamDataGrid)d).OnDataSourceChanged((IEnumerable)e.OldValue, (IEnumerable)e.NewValue)));

        private readonly ObservableCollection<DataRecord> _viewable = new ObservableCollection<DataRecord>();
        private readonly Stack<List<Tuple<Cell, object, object>>> _undo = new Stack<List<Tuple<Cell, object, object>>>();
        private readonly Stack<List<Tuple<Cell, object, object>>> _redo = new Stack<List<Tuple<Cell, object, object>>>();
        private XElement _pendingCustomizations;
        private CustomizationType _pendingCustomizationType;
        private bool _viewRebuildQueued;
        private ScrollViewer _scrollViewer;

        static XamDataGrid()
        {
            var header = new FrameworkElementFactory(typeof(ContentPresenter), HeaderPart);
            header.SetValue(DockPanel.DockProperty, Dock.Top);
            var rows = new FrameworkElementFactory(typeof(ScrollViewer), ScrollPart);
            rows.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            rows.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            rows.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(header);
            panel.AppendChild(rows);
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.AppendChild(panel);
            // The template is a plain header above a scrolling ItemsPresenter, with the default
            // non-virtualizing panel, so a row element is made for every viewable record; the
            // Infragistics grid uses its own themed templates and virtualizes records.
            TemplateProperty.OverrideMetadata(typeof(XamDataGrid), new FrameworkPropertyMetadata(new ControlTemplate(typeof(XamDataGrid)) { VisualTree = border }));
        }

        public XamDataGrid()
        {
            FieldLayouts = new FieldLayoutCollection(this);
            Records = new RecordCollectionBase(this);
            RecordManager = new RecordManager(this);
            ViewableRecords = new ReadOnlyObservableCollection<DataRecord>(_viewable);
            Grid.SetIsSharedSizeScope(this, true);
            ItemsSource = _viewable;
            Loaded += (s, e) =>
            {
                EnsureFieldLayout();
                QueueViewRebuild();
            };
        }

        public event EventHandler<FieldLayoutInitializedEventArgs> FieldLayoutInitialized;

        public event EventHandler<RecordsInViewChangedEventArgs> RecordsInViewChanged;

        public event EventHandler<FieldChooserOpeningEventArgs> FieldChooserOpening;

        public IEnumerable DataSource
        {
            get { return (IEnumerable)GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }

        public FieldLayoutCollection FieldLayouts { get; }

        public FieldSettings FieldSettings { get; set; } = new FieldSettings();

        public FieldLayoutSettings FieldLayoutSettings { get; set; } = new FieldLayoutSettings();

        public RecordCollectionBase Records { get; }

        public RecordManager RecordManager { get; }

        /// <summary>The records that pass the filters, in sort order.</summary>
        public ReadOnlyObservableCollection<DataRecord> ViewableRecords { get; }

        public SelectedItemsHolder SelectedItems { get; } = new SelectedItemsHolder();

        /// <summary>The data items of the selected records.</summary>
        public object[] SelectedDataItems
        {
            get { return SelectedItems.Records.OfType<DataRecord>().OrderBy(r => r.Index).Select(r => r.DataItem).ToArray(); }
        }

        public Cell ActiveCell { get; private set; }

        public Record ActiveRecord { get; private set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_scrollViewer != null)
                _scrollViewer.ScrollChanged -= OnScrollChanged;
            _scrollViewer = GetTemplateChild(ScrollPart) as ScrollViewer;
            if (_scrollViewer != null)
                _scrollViewer.ScrollChanged += OnScrollChanged;
            QueueViewRebuild();
        }

        /// <summary>Scrolls the cell's row, and the cell if shown, into view.</summary>
        public void BringCellIntoView(Cell cell)
        {
            if (cell == null)
                return;
            (ItemContainerGenerator.ContainerFromItem(cell.Record) as FrameworkElement)?.BringIntoView();
            CellValuePresenter.FromCell(cell)?.BringIntoView();
        }

        /// <summary>The records whose rows are at least partly inside the visible part of the grid.</summary>
        public Record[] GetRecordsInView(bool includeNestedRecords)
        {
            if (_scrollViewer == null || !_scrollViewer.IsVisible)
                return new Record[0];
            var viewport = new Rect(0, 0, _scrollViewer.ViewportWidth, _scrollViewer.ViewportHeight);
            var inView = new List<Record>();
            foreach (var record in _viewable)
            {
                var row = ItemContainerGenerator.ContainerFromItem(record) as FrameworkElement;
                if (row == null || !row.IsVisible || !_scrollViewer.IsAncestorOf(row))
                    continue;
                var bounds = row.TransformToAncestor(_scrollViewer).TransformBounds(new Rect(row.RenderSize));
                if (bounds.IntersectsWith(viewport))
                    inView.Add(record);
            }
            return inView.ToArray();
        }

        /// <summary>Carries out one of the DataPresenterCommands; returns false if it did nothing.</summary>
        public bool ExecuteCommand(RoutedCommand command)
        {
            if (command == DataPresenterCommands.Copy)
                return CopyToClipboard();
            if (command == DataPresenterCommands.Paste)
                return PasteFromClipboard();
            if (command == DataPresenterCommands.Undo)
                return Replay(_undo, _redo, t => t.Item2);
            if (command == DataPresenterCommands.Redo)
                return Replay(_redo, _undo, t => t.Item3);
            if (command == DataPresenterCommands.CellAbove)
                return MoveActiveCell(-1, 0, false);
            if (command == DataPresenterCommands.CellBelow)
                return MoveActiveCell(1, 0, false);
            if (command == DataPresenterCommands.CellLeft)
                return MoveActiveCell(0, -1, false);
            if (command == DataPresenterCommands.CellRight)
                return MoveActiveCell(0, 1, false);
            if (command == DataPresenterCommands.CellNextByTab)
                return MoveActiveCell(0, 1, true);
            return false;
        }

        /// <summary>Opens a tool window in which the user shows and hides fields.</summary>
        public void ShowFieldChooser()
        {
            var layout = FieldLayouts.Any() ? FieldLayouts[0] : null;
            var chooser = new FieldChooser(layout);
            var window = new ToolWindow
            {
                Content = new ScrollViewer { Content = chooser, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                Owner = Window.GetWindow(this),
                Width = 220,
                Height = 400,
            };
            FieldChooserOpening?.Invoke(this, new FieldChooserOpeningEventArgs(chooser));
            window.Show();
        }

        /// <summary>The field widths, visibility and sort order as XML.</summary>
        public string SaveCustomizations()
        {
            // Record filters are never written here, so a FilterCriteria customization does not
            // survive a save and load, unlike the Infragistics grid, which saves and restores
            // filter criteria.
            var layouts = FieldLayouts.Select(layout => new XElement("fieldLayout",
                layout.Fields.Select(f => new XElement("field",
                    new XAttribute("name", f.Name ?? string.Empty),
                    new XAttribute("visibility", f.Visibility),
                    f.Width.HasValue ? new XAttribute("width", f.Width.Value.IsAuto ? "Auto" : f.Width.Value.Value.ToString(CultureInfo.InvariantCulture)) : null)),
                layout.SortedFields.Select(s => new XElement("sortedField",
                    new XAttribute("name", s.FieldName),
                    new XAttribute("direction", s.Direction),
                    new XAttribute("groupBy", s.IsGroupBy)))));
            return new XElement("customizations", layouts).ToString();
        }

        public void SaveCustomizations(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            var bytes = Encoding.UTF8.GetBytes(SaveCustomizations());
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        public void LoadCustomizations(string customizations, CustomizationType type)
        {
            _pendingCustomizations = XElement.Parse(customizations);
            _pendingCustomizationType = type;
            ApplyPendingCustomizations();
        }

        public void LoadCustomizations(Stream stream, CustomizationType type)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                LoadCustomizations(reader.ReadToEnd(), type);
        }

        /// <summary>Drops the sort order and/or the record filters that have been set.</summary>
        public void ClearCustomizations(CustomizationType type)
        {
            // Only the SortDescription and FilterCriteria flags do anything here, so flags for
            // field widths, positions or visibility leave the fields as they are, unlike the
            // Infragistics grid, which resets those too.
            foreach (var layout in FieldLayouts)
            {
                if ((type & CustomizationType.SortDescription) != 0)
                    layout.SortedFields.Clear();
                if ((type & CustomizationType.FilterCriteria) != 0)
                {
                    layout.RecordFilters.Clear();
                    layout.CrossFieldRecordFilters = null;
                }
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataRecordPresenter();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is DataRecordPresenter;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (element is DataRecordPresenter presenter && item is DataRecord record)
                presenter.Show(record, this);
        }

        /// <summary>A row of cells, one column per visible field, sized alike in every row.</summary>
        internal static FrameworkElement BuildRow(XamDataGrid grid, FieldLayout layout, Func<Field, FrameworkElement> cell)
        {
            var row = new Grid();
            if (layout == null)
                return row;
            foreach (var field in layout.Fields.Where(f => f.Visibility == Visibility.Visible))
            {
                row.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = field.Width?.ToGridLength() ?? GridLength.Auto,
                    SharedSizeGroup = "Field" + field.Index,
                    MinWidth = 40,
                });
                var element = cell(field);
                Grid.SetColumn(element, row.ColumnDefinitions.Count - 1);
                row.Children.Add(element);
            }
            return row;
        }

        internal void EnsureFieldLayout()
        {
            if (FieldLayouts.Count > 0)
                return;
            var first = DataSource?.Cast<object>().FirstOrDefault(i => i != null);
            if (first == null)
                return;
            var layout = new FieldLayout();
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(first))
            {
                if (property.IsBrowsable)
                    layout.Fields.Add(new Field { Name = property.Name, Label = property.DisplayName });
            }
            FieldLayouts.Add(layout);
            FieldLayoutInitialized?.Invoke(this, new FieldLayoutInitializedEventArgs(layout));
            ApplyPendingCustomizations();
            Records.RefreshSort();
        }

        internal bool IsFilteredIn(DataRecord record)
        {
            var layout = FieldLayouts.Count == 0 ? null : FieldLayouts[0];
            if (layout == null)
                return true;
            return layout.RecordFilters.All(f => f.IsMatch(record))
                   && (layout.CrossFieldRecordFilters == null || layout.CrossFieldRecordFilters.IsMatch(record));
        }

        internal void OnFiltersChanged()
        {
            var shown = Records.DataRecords.Where(IsFilteredIn).ToList();
            if (!shown.SequenceEqual(_viewable))
            {
                _viewable.Clear();
                foreach (var record in shown)
                    _viewable.Add(record);
            }
            QueueRecordsInViewChanged();
        }

        internal void OnFieldsChanged()
        {
            QueueViewRebuild();
        }

        internal void SetActiveCell(Cell cell)
        {
            ActiveCell = cell;
            ActiveRecord = cell?.Record;
        }

        /// <summary>Sets cell values as one step that Undo can take back.</summary>
        internal void SetCellValues(IEnumerable<Tuple<Cell, object>> values)
        {
            var step = new List<Tuple<Cell, object, object>>();
            foreach (var pair in values)
            {
                var cell = pair.Item1;
                object before = cell.Value;
                if (cell.Record.SetValue(cell.Field, pair.Item2))
                {
                    step.Add(Tuple.Create(cell, before, cell.Value));
                    cell.OnPropertyChanged(nameof(Cell.Value));
                }
            }
            if (step.Count > 0)
            {
                _undo.Push(step);
                _redo.Clear();
            }
        }

        private void OnDataSourceChanged(IEnumerable oldSource, IEnumerable newSource)
        {
            if (oldSource is INotifyCollectionChanged oldNotifier)
                oldNotifier.CollectionChanged -= OnDataSourceCollectionChanged;
            if (newSource is INotifyCollectionChanged newNotifier)
                newNotifier.CollectionChanged += OnDataSourceCollectionChanged;
            RebuildRecords();
        }

        private void OnDataSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RebuildRecords();
        }

        private void RebuildRecords()
        {
            // Any change to the source, even one added item, drops the selection, the active cell
            // and the undo history and makes every record anew, whereas the Infragistics grid
            // updates its records in place for such changes.
            SelectedItems.Cells.Clear();
            SelectedItems.Records.Clear();
            SetActiveCell(null);
            _undo.Clear();
            _redo.Clear();
            var items = DataSource?.Cast<object>().ToList() ?? new List<object>();
            Records.Reset(items.Select((item, i) => new DataRecord(this, item, i)));
            if (IsLoaded)
                EnsureFieldLayout();
        }

        private void ApplyPendingCustomizations()
        {
            if (_pendingCustomizations == null || FieldLayouts.Count == 0)
                return;
            var xml = _pendingCustomizations;
            var type = _pendingCustomizationType;
            _pendingCustomizations = null;
            var layouts = FieldLayouts.ToList();
            var saved = xml.Elements("fieldLayout").ToList();
            for (int i = 0; i < Math.Min(layouts.Count, saved.Count); i++)
            {
                var layout = layouts[i];
                if ((type & ~(CustomizationType.SortDescription | CustomizationType.FilterCriteria)) != 0)
                {
                    foreach (var element in saved[i].Elements("field"))
                    {
                        var field = layout.Fields.FirstOrDefault(f => f.Name == (string)element.Attribute("name"));
                        if (field == null)
                            continue;
                        Visibility visibility;
                        if (Enum.TryParse((string)element.Attribute("visibility"), out visibility))
                            field.Visibility = visibility;
                        var width = (string)element.Attribute("width");
                        double pixels;
                        if (width == "Auto")
                            field.Width = FieldLength.Auto;
                        else if (double.TryParse(width, NumberStyles.Float, CultureInfo.InvariantCulture, out pixels))
                            field.Width = new FieldLength(pixels);
                    }
                }
                if ((type & CustomizationType.SortDescription) != 0)
                {
                    layout.SortedFields.Clear();
                    foreach (var element in saved[i].Elements("sortedField"))
                    {
                        ListSortDirection direction;
                        Enum.TryParse((string)element.Attribute("direction"), out direction);
                        layout.SortedFields.Add(new FieldSortDescription((string)element.Attribute("name"), direction, (bool?)element.Attribute("groupBy") ?? false));
                    }
                }
            }
        }

        private void QueueViewRebuild()
        {
            if (_viewRebuildQueued)
                return;
            _viewRebuildQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
            {
                _viewRebuildQueued = false;
                if (GetTemplateChild(HeaderPart) is ContentPresenter header)
                {
                    var layout = FieldLayouts.Count == 0 ? null : FieldLayouts[0];
                    header.Content = BuildRow(this, layout, f =>
                    {
                        var label = new LabelPresenter(f);
                        var style = f.Settings.LabelPresenterStyle ?? FieldSettings?.LabelPresenterStyle;
                        if (style != null)
                            label.Style = style;
                        return label;
                    });
                }
                Items.Refresh();
                QueueRecordsInViewChanged();
            }));
        }

        private void QueueRecordsInViewChanged()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => RecordsInViewChanged?.Invoke(this, new RecordsInViewChangedEventArgs())));
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            RecordsInViewChanged?.Invoke(this, new RecordsInViewChangedEventArgs());
        }

        private List<Field> VisibleFields()
        {
            return FieldLayouts.Count == 0 ? new List<Field>() : FieldLayouts[0].Fields.Where(f => f.Visibility == Visibility.Visible).ToList();
        }

        private bool MoveActiveCell(int rows, int columns, bool wrap)
        {
            var cell = ActiveCell;
            var fields = VisibleFields();
            if (cell == null || fields.Count == 0)
                return false;
            int row = _viewable.IndexOf(cell.Record);
            int column = fields.IndexOf(cell.Field);
            if (row < 0 || column < 0)
                return false;
            row += rows;
            column += columns;
            if (wrap && column >= fields.Count)
            {
                column = 0;
                row++;
            }
            if (row < 0 || row >= _viewable.Count || column < 0 || column >= fields.Count)
                return false;
            var next = _viewable[row].Cells[fields[column]];
            next.IsActive = true;
            BringCellIntoView(next);
            return true;
        }

        /// <summary>Copies the selected cells, else the selected records, as tab-separated lines.</summary>
        private bool CopyToClipboard()
        {
            var fields = VisibleFields();
            IEnumerable<IEnumerable<object>> lines;
            if (SelectedItems.Cells.Count > 0)
                lines = SelectedItems.Cells.GroupBy(c => c.Record).OrderBy(g => g.Key.Index)
                    .Select(g => g.OrderBy(c => c.Field.Index).Select(c => c.Value));
            else if (SelectedItems.Records.Count > 0)
                lines = SelectedItems.Records.OfType<DataRecord>().OrderBy(r => r.Index)
                    .Select(r => fields.Select(f => r.Cells[f].Value));
            else
                return false;
            var text = string.Join("\r\n", lines.Select(l => string.Join("\t", l.Select(v => Convert.ToString(v, CultureInfo.CurrentCulture))))) + "\r\n";
            Clipboard.SetText(text);
            return true;
        }

        /// <summary>Pastes tab-separated lines from the clipboard, starting at the active or first selected cell.</summary>
        private bool PasteFromClipboard()
        {
            if (!Clipboard.ContainsText())
                return false;
            var start = ActiveCell ?? SelectedItems.Cells.OrderBy(c => c.Record.Index).ThenBy(c => c.Field.Index).FirstOrDefault();
            var fields = VisibleFields();
            if (start == null || fields.Count == 0)
                return false;
            int firstRow = _viewable.IndexOf(start.Record);
            int firstColumn = fields.IndexOf(start.Field);
            if (firstRow < 0 || firstColumn < 0)
                return false;
            var lines = Clipboard.GetText().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            var values = new List<Tuple<Cell, object>>();
            for (int r = 0; r < lines.Length && firstRow + r < _viewable.Count; r++)
            {
                var parts = lines[r].Split('\t');
                for (int c = 0; c < parts.Length && firstColumn + c < fields.Count; c++)
                    values.Add(Tuple.Create(_viewable[firstRow + r].Cells[fields[firstColumn + c]], (object)parts[c]));
            }
            SetCellValues(values);
            return values.Count > 0;
        }

        private bool Replay(Stack<List<Tuple<Cell, object, object>>> from, Stack<List<Tuple<Cell, object, object>>> to, Func<Tuple<Cell, object, object>, object> pick)
        {
            if (from.Count == 0)
                return false;
            var step = from.Pop();
            foreach (var change in step)
            {
                if (change.Item1.Record.SetValue(change.Item1.Field, pick(change)))
                    change.Item1.OnPropertyChanged(nameof(Cell.Value));
            }
            to.Push(step);
            return true;
        }
    }
}
