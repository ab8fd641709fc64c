// Stand-in for the Infragistics WPF control set: data grid record filters and selection (Infragistics.Windows.DataPresenter).
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Infragistics.Windows.Controls;

namespace Infragistics.Windows.DataPresenter
{
    /// <summary>A filter on one field: a record passes when the field's value meets every condition.</summary>
    public class RecordFilter
    {
        public RecordFilter(Field field)
        {
            Field = field;
        }

        internal Field Field { get; }

        public ConditionGroup Conditions { get; } = new ConditionGroup();

        internal bool IsMatch(DataRecord record)
        {
            return Conditions.IsMatch(record.GetValue(Field));
        }
    }

    public class RecordFilterCollection : Collection<RecordFilter>
    {
        private readonly FieldLayout _owner;

        internal RecordFilterCollection(FieldLayout owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, RecordFilter item)
        {
            base.InsertItem(index, item);
            _owner.Grid?.OnFiltersChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            _owner.Grid?.OnFiltersChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            _owner.Grid?.OnFiltersChanged();
        }
    }

    /// <summary>Compares one field of a record with an operand.</summary>
    public class CrossFieldRecordFilter
    {
        public ComparisonOperator Operator { get; set; }
        public object Operand { get; set; }
        public Field Field { get; set; }

        internal bool IsMatch(DataRecord record)
        {
            return Field != null && ComparisonCondition.Compare(record.GetValue(Field), Operator, Operand);
        }
    }

    /// <summary>Filters joined by a logical operator; an empty group lets every record pass.</summary>
    public class CrossFieldRecordFilterGroup
    {
        public LogicalOperator LogicalOperator { get; set; }

        public Collection<CrossFieldRecordFilter> Filters { get; } = new Collection<CrossFieldRecordFilter>();

        internal bool IsMatch(DataRecord record)
        {
            if (Filters.Count == 0)
                return true;
            return LogicalOperator == LogicalOperator.Or ? Filters.Any(f => f.IsMatch(record)) : Filters.All(f => f.IsMatch(record));
        }
    }

    /// <summary>Selected things of one kind, in the order they were selected.</summary>
    public abstract class SelectedCollectionBase<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        public int Count
        {
            get { return _items.Count; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
        }

        /// <summary>Deselects everything in the collection.</summary>
        public void Clear()
        {
            var items = _items.ToList();
            _items.Clear();
            foreach (var item in items)
                Unflag(item);
        }

        internal void Track(T item, bool selected)
        {
            if (selected && !_items.Contains(item))
                _items.Add(item);
            else if (!selected)
                _items.Remove(item);
        }

        protected abstract void Unflag(T item);

        public IEnumerator<T> GetEnumerator()
        {
            return _items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SelectedCellCollection : SelectedCollectionBase<Cell>
    {
        protected override void Unflag(Cell item)
        {
            item.SetSelectedFlag(false);
        }
    }

    public class SelectedRecordCollection : SelectedCollectionBase<Record>
    {
        protected override void Unflag(Record item)
        {
            item.SetSelectedFlag(false);
        }
    }

    public class SelectedFieldCollection : SelectedCollectionBase<Field>
    {
        protected override void Unflag(Field item)
        {
        }
    }

    /// <summary>What is selected in a grid; enumerating it gives the selected records.</summary>
    public class SelectedItemsHolder : IEnumerable<Record>
    {
        public SelectedCellCollection Cells { get; } = new SelectedCellCollection();
        public SelectedRecordCollection Records { get; } = new SelectedRecordCollection();
        public SelectedFieldCollection Fields { get; } = new SelectedFieldCollection();

        public IEnumerator<Record> GetEnumerator()
        {
            return Records.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Commands the grid carries out through ExecuteCommand.</summary>
    public static class DataPresenterCommands
    {
        /// <summary>
        /// Only these commands are defined here, and ExecuteCommand acts on just these; the
        /// Infragistics DataPresenterCommands has many more, such as deleting the selected data
        /// records.
        /// </summary>
        public static readonly RoutedCommand Copy = new RoutedCommand("Copy", typeof(DataPresenterCommands));
        public static readonly RoutedCommand Paste = new RoutedCommand("Paste", typeof(DataPresenterCommands));
        public static readonly RoutedCommand Undo = new RoutedCommand("Undo", typeof(DataPresenterCommands));
        public static readonly RoutedCommand Redo = new RoutedCommand("Redo", typeof(DataPresenterCommands));
        public static readonly RoutedCommand CellNextByTab = new RoutedCommand("CellNextByTab", typeof(DataPresenterCommands));
        public static readonly RoutedCommand CellAbove = new RoutedCommand("CellAbove", typeof(DataPresenterCommands));
        public static readonly RoutedCommand CellBelow = new RoutedCommand("CellBelow", typeof(DataPresenterCommands));
        public static readonly RoutedCommand CellLeft = new RoutedCommand("CellLeft", typeof(DataPresenterCommands));
        public static readonly RoutedCommand CellRight = new RoutedCommand("CellRight", typeof(DataPresenterCommands));
    }
}
