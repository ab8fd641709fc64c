// Stand-in for the Infragistics WPF control set: data grid fields and field layouts (Infragistics.Windows.DataPresenter).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Infragistics.Windows.DataPresenter
{
    public enum AllowFieldHiding
    {
        Default,
        Never,
        Always,
    }

    public enum FieldAutoSizeOptions
    {
        /// <summary>
        /// Only All exists here; Infragistics also has options that size a field to its label or to
        /// its data cells alone.
        /// </summary>
        All,
    }

    public enum FieldAutoSizeScope
    {
        AllRecords,
    }

    public enum FieldChooserDisplayOrder
    {
        SameAsDataSource,
        Alphabetical,
    }

    /// <summary>Which parts of a grid's layout a customization call covers.</summary>
    [Flags]
    public enum CustomizationType
    {
        SortDescription = 1,
        FilterCriteria = 2,
        All = 0x7FFFFFFF,
    }

    /// <summary>The width of a field: a number of pixels, or Auto to fit the content.</summary>
    public struct FieldLength
    {
        public FieldLength(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                throw new ArgumentOutOfRangeException(nameof(value));
            Value = value;
            IsAuto = false;
        }

        public static FieldLength Auto
        {
            get { return new FieldLength { IsAuto = true }; }
        }

        internal double Value { get; private set; }
        internal bool IsAuto { get; private set; }

        internal GridLength ToGridLength()
        {
            return IsAuto ? GridLength.Auto : new GridLength(Value);
        }
    }

    /// <summary>Settings shared by fields: the editor and header label styles.</summary>
    public class FieldSettings
    {
        public Style LabelPresenterStyle { get; set; }
        public Type EditorType { get; set; }
        public Style EditorStyle { get; set; }
    }

    /// <summary>Settings of a grid's field layouts.</summary>
    public class FieldLayoutSettings
    {
    }

    /// <summary>A column of the grid, bound to the data item property of the same name.</summary>
    public class Field
    {
        private object _label;
        private FieldLength? _width;
        private string _format;
        private Style _editorStyle;
        private Visibility _visibility = Visibility.Visible;

        public string Name { get; set; }

        public object Label
        {
            get { return _label; }
            set { _label = value; Changed(); }
        }

        public FieldLength? Width
        {
            get { return _width; }
            set { _width = value; Changed(); }
        }

        public string Format
        {
            get { return _format; }
            set { _format = value; Changed(); }
        }

        public Style EditorStyle
        {
            get { return _editorStyle; }
            set { _editorStyle = value; Changed(); }
        }

        public Visibility Visibility
        {
            get { return _visibility; }
            set { _visibility = value; Changed(); }
        }

        public AllowFieldHiding AllowHiding { get; set; }

        public FieldSettings Settings { get; } = new FieldSettings();

        public int Index
        {
            get { return Owner == null ? -1 : Owner.Fields.IndexOf(this); }
        }

        internal FieldLayout Owner { get; set; }

        /// <summary>Sizes the field to its content.</summary>
        public void PerformAutoSize(FieldAutoSizeOptions options, FieldAutoSizeScope scope)
        {
            // Both arguments are ignored and the width only becomes Auto, leaving the layout to
            // fit the content; Infragistics instead measures the records in the given scope.
            Width = FieldLength.Auto;
        }

        private void Changed()
        {
            Owner?.Grid?.OnFieldsChanged();
        }
    }

    public class FieldCollection : Collection<Field>
    {
        private readonly FieldLayout _owner;

        internal FieldCollection(FieldLayout owner)
        {
            _owner = owner;
        }

        public Field this[string name]
        {
            get
            {
                var field = this.FirstOrDefault(f => f.Name == name);
                if (field == null)
                    throw new KeyNotFoundException("The field layout has no field named '" + name + "'.");
                return field;
            }
        }

        protected override void InsertItem(int index, Field item)
        {
            item.Owner = _owner;
            base.InsertItem(index, item);
            _owner.Grid?.OnFieldsChanged();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Owner = null;
            base.RemoveItem(index);
            _owner.Grid?.OnFieldsChanged();
        }
    }

    public class FieldSortDescription
    {
        public FieldSortDescription(string fieldName, ListSortDirection direction, bool isGroupBy)
        {
            FieldName = fieldName;
            Direction = direction;
            IsGroupBy = isGroupBy;
        }

        internal string FieldName { get; }
        internal ListSortDirection Direction { get; }
        internal bool IsGroupBy { get; }
    }

    /// <summary>The fields of a grid with their filters and sort order.</summary>
    public class FieldLayout
    {
        private CrossFieldRecordFilterGroup _crossFieldRecordFilters;

        public FieldLayout()
        {
            Fields = new FieldCollection(this);
            RecordFilters = new RecordFilterCollection(this);
            SortedFields = new ObservableCollection<FieldSortDescription>();
            SortedFields.CollectionChanged += (s, e) => Grid?.Records.RefreshSort();
        }

        public FieldCollection Fields { get; }

        public RecordFilterCollection RecordFilters { get; }

        /// <summary>A filter a record passes by what several of its fields hold; null for none.</summary>
        public CrossFieldRecordFilterGroup CrossFieldRecordFilters
        {
            get { return _crossFieldRecordFilters; }
            set
            {
                _crossFieldRecordFilters = value;
                Grid?.OnFiltersChanged();
            }
        }

        public ObservableCollection<FieldSortDescription> SortedFields { get; }

        internal XamDataGrid Grid { get; set; }
    }

    public class FieldLayoutCollection : IEnumerable<FieldLayout>
    {
        private readonly XamDataGrid _owner;
        private readonly List<FieldLayout> _layouts = new List<FieldLayout>();

        internal FieldLayoutCollection(XamDataGrid owner)
        {
            _owner = owner;
        }

        internal int Count
        {
            get { return _layouts.Count; }
        }

        /// <summary>A layout by position; with none yet, one is first made from the data source's items.</summary>
        public FieldLayout this[int index]
        {
            get
            {
                _owner.EnsureFieldLayout();
                return _layouts[index];
            }
        }

        public void Add(FieldLayout layout)
        {
            if (layout.Grid != null)
                throw new InvalidOperationException("The field layout already belongs to a grid.");
            layout.Grid = _owner;
            _layouts.Add(layout);
            _owner.OnFieldsChanged();
        }

        public IEnumerator<FieldLayout> GetEnumerator()
        {
            _owner.EnsureFieldLayout();
            return _layouts.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
