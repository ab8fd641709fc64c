// Stand-in for the Infragistics WPF control set: the elements that show a data grid's labels, rows, cells and field chooser (Infragistics.Windows.DataPresenter).
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Infragistics.Windows.Editors;

namespace Infragistics.Windows.DataPresenter
{
    /// <summary>The header label of a field; clicking it selects the field.</summary>
    public class LabelPresenter : ContentControl
    {
        internal LabelPresenter(Field field)
        {
            Field = field;
            Content = field.Label ?? field.Name;
            Padding = new Thickness(4, 2, 4, 2);
            FontWeight = FontWeights.SemiBold;
            // A click on the label here only selects its field and never sorts, unlike the
            // Infragistics label, whose default click action sorts the grid by that field.
            PreviewMouseLeftButtonDown += (s, e) =>
            {
                var selected = field.Owner?.Grid?.SelectedItems.Fields;
                if (selected == null)
                    return;
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                    selected.Clear();
                selected.Track(field, true);
            };
        }

        internal Field Field { get; }
    }

    /// <summary>Shows one cell through a value editor bound to the cell's value.</summary>
    public class CellValuePresenter : ContentControl
    {
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            "IsSelected", typeof(bool), typeof(CellValuePresenter),
            new PropertyMetadata(false, (d, e) => ((CellValuePresenter)d).OnIsSelectedChanged((bool)e.NewValue)));

        internal CellValuePresenter(Cell cell, XamDataGrid grid)
        {
            Cell = cell;
            cell.Presenter = this;
            var field = cell.Field;

            var editorType = field.Settings.EditorType ?? grid.FieldSettings?.EditorType ?? typeof(XamTextEditor);
            var editor = (ValueEditor)Activator.CreateInstance(editorType);
            var style = field.EditorStyle ?? field.Settings.EditorStyle ?? grid.FieldSettings?.EditorStyle;
            if (style != null && (style.TargetType == null || style.TargetType.IsInstanceOfType(editor)))
                editor.Style = style;
            if (field.Format != null)
                editor.Format = field.Format;
            editor.SetBinding(ValueEditor.ValueProperty, new Binding(nameof(Cell.Value)) { Source = cell, Mode = BindingMode.TwoWay });
            Content = editor;

            SetBinding(IsSelectedProperty, new Binding(nameof(Cell.IsSelected)) { Source = cell, Mode = BindingMode.TwoWay });
            PreviewMouseLeftButtonDown += (s, e) =>
            {
                cell.IsActive = true;
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                    grid.SelectedItems.Cells.Clear();
                cell.IsSelected = true;
            };
        }

        internal Cell Cell { get; }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>The element showing the cell, or null when it is not shown.</summary>
        public static CellValuePresenter FromCell(Cell cell)
        {
            var presenter = cell?.Presenter;
            return presenter != null && presenter.IsVisible ? presenter : null;
        }

        private void OnIsSelectedChanged(bool selected)
        {
            Background = selected ? SystemColors.HighlightBrush : Brushes.Transparent;
        }
    }

    /// <summary>A row of the grid: one presenter for each visible field.</summary>
    internal class DataRecordPresenter : ContentControl
    {
        private DataRecord _record;

        internal void Show(DataRecord record, XamDataGrid grid)
        {
            if (_record != null)
                _record.PropertyChanged -= OnRecordChanged;
            _record = record;
            record.PropertyChanged += OnRecordChanged;
            Content = XamDataGrid.BuildRow(grid, record.FieldLayout, f => new CellValuePresenter(record.Cells[f], grid));
            OnRecordChanged(record, null);
        }

        private void OnRecordChanged(object sender, PropertyChangedEventArgs e)
        {
            Background = _record.IsSelected ? SystemColors.InactiveSelectionHighlightBrush : Brushes.Transparent;
        }
    }

    /// <summary>Lists the fields that may be hidden, each with a check box that shows or hides it.</summary>
    public class FieldChooser : ItemsControl
    {
        public static readonly DependencyProperty FieldDisplayOrderProperty = DependencyProperty.Register(
            "FieldDisplayOrder", typeof(FieldChooserDisplayOrder), typeof(FieldChooser),
            new PropertyMetadata(FieldChooserDisplayOrder.SameAsDataSource, (d, e) => ((FieldChooser)d).Fill()));

        private readonly FieldLayout _layout;

        internal FieldChooser(FieldLayout layout)
        {
            _layout = layout;
            Margin = new Thickness(6);
            Fill();
        }

        public FieldChooserDisplayOrder FieldDisplayOrder
        {
            get { return (FieldChooserDisplayOrder)GetValue(FieldDisplayOrderProperty); }
            set { SetValue(FieldDisplayOrderProperty, value); }
        }

        private void Fill()
        {
            Items.Clear();
            if (_layout == null)
                return;
            var fields = _layout.Fields.Where(f => f.AllowHiding != AllowFieldHiding.Never);
            if (FieldDisplayOrder == FieldChooserDisplayOrder.Alphabetical)
                fields = fields.OrderBy(f => Convert.ToString(f.Label ?? f.Name), StringComparer.CurrentCultureIgnoreCase);
            foreach (var field in fields.ToList())
            {
                var box = new CheckBox { Content = field.Label ?? field.Name, IsChecked = field.Visibility == Visibility.Visible, Margin = new Thickness(2) };
                box.Checked += (s, e) => field.Visibility = Visibility.Visible;
                box.Unchecked += (s, e) => field.Visibility = Visibility.Collapsed;
                Items.Add(box);
            }
        }
    }
}
