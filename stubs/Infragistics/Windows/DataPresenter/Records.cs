// Stand-in for the Infragistics WPF control set: data grid records and cells (Infragistics.Windows.DataPresenter).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Infragistics.Windows.DataPresenter
{
    /// <summary>A row of the grid.</summary>
    public abstract class Record : INotifyPropertyChanged
    {
        private bool _isSelected;

        internal Record(XamDataGrid grid)
        {
            Grid = grid;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        internal XamDataGrid Grid { get; }

        /// <summary>Position of the record in the grid's sorted records.</summary>
        public int Index { get; internal set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                    return;
                _isSelected = value;
                Grid.SelectedItems.Records.Track(this, value);
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        internal void SetSelectedFlag(bool value)
        {
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>A row that shows one item of the data source.</summary>
    public class DataRecord : Record
    {
        private readonly Dictionary<Field, object> _unboundValues = new Dictionary<Field, object>();

        internal DataRecord(XamDataGrid grid, object dataItem, int dataItemIndex) : base(grid)
        {
            DataItem = dataItem;
            DataItemIndex = dataItemIndex;
            Cells = new CellCollection(this);
        }

        public object DataItem { get; }

        /// <summary>Position of the item in the data source.</summary>
        public int DataItemIndex { get; }

        public CellCollection Cells { get; }

        internal FieldLayout FieldLayout
        {
            get
            {
                Grid.EnsureFieldLayout();
                // Every record takes the grid's first field layout here, whatever the type of its
                // data item; the Infragistics grid can keep several field layouts and choose one
                // for each record.
                return Grid.FieldLayouts.Count == 0 ? null : Grid.FieldLayouts[0];
            }
        }

        internal object GetValue(Field field)
        {
            var property = Property(field);
            if (property != null)
                return property.GetValue(DataItem);
            object value;
            return _unboundValues.TryGetValue(field, out value) ? value : null;
        }

        /// <summary>Writes a value to the data item, converted to the property's type; returns false if it cannot be.</summary>
        internal bool SetValue(Field field, object value)
        {
            var property = Property(field);
            if (property == null)
            {
                _unboundValues[field] = value;
                return true;
            }
            if (property.IsReadOnly)
                return false;
            object converted;
            if (!TryConvert(value, property.PropertyType, out converted))
                return false;
            property.SetValue(DataItem, converted);
            return true;
        }

        private PropertyDescriptor Property(Field field)
        {
            return DataItem == null || field.Name == null ? null : TypeDescriptor.GetProperties(DataItem)[field.Name];
        }

        private static bool TryConvert(object value, Type type, out object converted)
        {
            converted = value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || (value is string s && s.Length == 0 && target != typeof(string)))
            {
                converted = type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
                return true;
            }
            if (type.IsInstanceOfType(value))
                return true;
            try
            {
                var converter = TypeDescriptor.GetConverter(target);
                if (value is string text && converter.CanConvertFrom(typeof(string)))
                    converted = converter.ConvertFrom(null, CultureInfo.CurrentCulture, text);
                else
                    converted = Convert.ChangeType(value, target, CultureInfo.CurrentCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is NotSupportedException || e is OverflowException || e is ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>The value of one field in one record.</summary>
    public class Cell : INotifyPropertyChanged
    {
        private bool _isSelected;

        internal Cell(DataRecord record, Field field)
        {
            Record = record;
            Field = field;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public DataRecord Record { get; }

        public Field Field { get; }

        public object Value
        {
            get { return Record.GetValue(Field); }
            set { Record.Grid.SetCellValues(new[] { Tuple.Create(this, value) }); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                    return;
                _isSelected = value;
                Record.Grid.SelectedItems.Cells.Track(this, value);
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>Whether this is the grid's active cell; setting it makes it so.</summary>
        public bool IsActive
        {
            get { return Record.Grid.ActiveCell == this; }
            set
            {
                if (value)
                    Record.Grid.SetActiveCell(this);
                else if (IsActive)
                    Record.Grid.SetActiveCell(null);
            }
        }

        internal CellValuePresenter Presenter { get; set; }

        internal void SetSelectedFlag(bool value)
        {
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }

        internal void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>The cells of a record, one for each field of the grid's field layout.</summary>
    public class CellCollection : IEnumerable<Cell>
    {
        private readonly DataRecord _record;
        private readonly Dictionary<Field, Cell> _cells = new Dictionary<Field, Cell>();

        internal CellCollection(DataRecord record)
        {
            _record = record;
        }

        private IList<Field> Fields
        {
            get { return (IList<Field>)_record.FieldLayout?.Fields ?? new Field[0]; }
        }

        public int Count
        {
            get { return Fields.Count; }
        }

        public Cell this[int index]
        {
            get { return this[Fields[index]]; }
        }

        public Cell this[Field field]
        {
            get
            {
                Cell cell;
                if (!_cells.TryGetValue(field, out cell))
                    _cells.Add(field, cell = new Cell(_record, field));
                return cell;
            }
        }

        public IEnumerator<Cell> GetEnumerator()
        {
            return Fields.ToList().Select(f => this[f]).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The grid's records in their sorted order.</summary>
    public class RecordCollectionBase : IEnumerable<Record>
    {
        private readonly XamDataGrid _grid;
        private List<DataRecord> _records = new List<DataRecord>();

        internal RecordCollectionBase(XamDataGrid grid)
        {
            _grid = grid;
        }

        public int Count
        {
            get { return _records.Count; }
        }

        public Record this[int index]
        {
            get { return _records[index]; }
        }

        internal IReadOnlyList<DataRecord> DataRecords
        {
            get { return _records; }
        }

        /// <summary>Orders the records again by the field layout's sorted fields.</summary>
        public void RefreshSort()
        {
            var layout = _grid.FieldLayouts.Count == 0 ? null : _grid.FieldLayouts[0];
            IEnumerable<DataRecord> ordered = _records.OrderBy(r => r.DataItemIndex);
            if (layout != null)
            {
                IOrderedEnumerable<DataRecord> sorted = null;
                // IsGroupBy is never read here, so a group-by field only orders the records and no
                // group rows are made, unlike the Infragistics grid, which gathers such records
                // under GroupByRecords.
                foreach (var sort in layout.SortedFields)
                {
                    var field = layout.Fields.FirstOrDefault(f => f.Name == sort.FieldName);
                    if (field == null)
                        continue;
                    Func<DataRecord, object> key = r => r.GetValue(field);
                    bool descending = sort.Direction == ListSortDirection.Descending;
                    sorted = sorted == null
                        ? (descending ? ordered.OrderByDescending(key, ValueComparer.Instance) : ordered.OrderBy(key, ValueComparer.Instance))
                        : (descending ? sorted.ThenByDescending(key, ValueComparer.Instance) : sorted.ThenBy(key, ValueComparer.Instance));
                }
                if (sorted != null)
                    ordered = sorted;
            }
            _records = ordered.ToList();
            for (int i = 0; i < _records.Count; i++)
                _records[i].Index = i;
            _grid.OnFiltersChanged();
        }

        internal void Reset(IEnumerable<DataRecord> records)
        {
            _records = records.ToList();
            RefreshSort();
        }

        public IEnumerator<Record> GetEnumerator()
        {
            return _records.Cast<Record>().ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                    return x == null ? (y == null ? 0 : -1) : 1;
                if (x.GetType() == y.GetType() && x is IComparable comparable)
                    return comparable.CompareTo(y);
                return string.Compare(Convert.ToString(x, CultureInfo.CurrentCulture), Convert.ToString(y, CultureInfo.CurrentCulture), StringComparison.CurrentCulture);
            }
        }
    }

    /// <summary>Gives the records that pass the field layout's filters.</summary>
    public class RecordManager
    {
        private readonly XamDataGrid _grid;

        internal RecordManager(XamDataGrid grid)
        {
            _grid = grid;
        }

        public IEnumerable<DataRecord> GetFilteredInDataRecords()
        {
            return _grid.Records.DataRecords.Where(_grid.IsFilteredIn).ToList();
        }
    }
}
