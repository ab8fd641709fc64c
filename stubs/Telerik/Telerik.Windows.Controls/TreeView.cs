// Stand-in for Telerik's tree view (Telerik.Windows.Controls RadTreeView, RadTreeViewItem): WPF's tree with in-place editing.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.TreeView;

namespace Telerik.Windows
{
    public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);

    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }
    }
}

namespace Telerik.Windows.Controls.TreeView
{
    public delegate void RadTreeViewItemEditedEventHandler(object sender, RadTreeViewItemEditedEventArgs e);

    /// <summary>The item being edited, before and after the edit.</summary>
    public class RadTreeViewItemEditedEventArgs : RadRoutedEventArgs
    {
        public RadTreeViewItemEditedEventArgs(RoutedEvent routedEvent, object source, object oldValue, object newValue)
            : base(routedEvent, source)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; private set; }

        public object NewValue { get; private set; }
    }
}

namespace Telerik.Windows.Controls
{
    public class RadTreeView : System.Windows.Controls.TreeView
    {
        public static readonly RoutedEvent SelectedEvent = EventManager.RegisterRoutedEvent(
            "Selected", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeView));

        public static readonly RoutedEvent PreviewEditStartedEvent = EventManager.RegisterRoutedEvent(
            "PreviewEditStarted", RoutingStrategy.Bubble, typeof(RadTreeViewItemEditedEventHandler), typeof(RadTreeView));

        public static readonly RoutedEvent PreviewEditedEvent = EventManager.RegisterRoutedEvent(
            "PreviewEdited", RoutingStrategy.Bubble, typeof(RadTreeViewItemEditedEventHandler), typeof(RadTreeView));

        public static readonly RoutedEvent EditedEvent = EventManager.RegisterRoutedEvent(
            "Edited", RoutingStrategy.Bubble, typeof(RadTreeViewItemEditedEventHandler), typeof(RadTreeView));

        public static readonly RoutedEvent EditCanceledEvent = EventManager.RegisterRoutedEvent(
            "EditCanceled", RoutingStrategy.Bubble, typeof(RadTreeViewItemEditedEventHandler), typeof(RadTreeView));

        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(
            "IsEditable", typeof(bool), typeof(RadTreeView), new PropertyMetadata(false));

        public static readonly DependencyProperty ItemEditTemplateSelectorProperty = DependencyProperty.Register(
            "ItemEditTemplateSelector", typeof(DataTemplateSelector), typeof(RadTreeView), new PropertyMetadata(null));

        /// <summary>Raised by an item when it becomes selected; the item is the original source.</summary>
        public event RadRoutedEventHandler Selected
        {
            add { AddHandler(SelectedEvent, value); }
            remove { RemoveHandler(SelectedEvent, value); }
        }

        /// <summary>Raised before an edit starts; handling it keeps the item out of edit mode.</summary>
        public event RadTreeViewItemEditedEventHandler PreviewEditStarted
        {
            add { AddHandler(PreviewEditStartedEvent, value); }
            remove { RemoveHandler(PreviewEditStartedEvent, value); }
        }

        /// <summary>Raised before an edit is committed; handling it keeps the item in edit mode.</summary>
        public event RadTreeViewItemEditedEventHandler PreviewEdited
        {
            add { AddHandler(PreviewEditedEvent, value); }
            remove { RemoveHandler(PreviewEditedEvent, value); }
        }

        public event RadTreeViewItemEditedEventHandler Edited
        {
            add { AddHandler(EditedEvent, value); }
            remove { RemoveHandler(EditedEvent, value); }
        }

        public event RadTreeViewItemEditedEventHandler EditCanceled
        {
            add { AddHandler(EditCanceledEvent, value); }
            remove { RemoveHandler(EditCanceledEvent, value); }
        }

        public bool IsEditable
        {
            get { return (bool)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        /// <summary>Chooses the header template an item shows while it is edited.</summary>
        public DataTemplateSelector ItemEditTemplateSelector
        {
            get { return (DataTemplateSelector)GetValue(ItemEditTemplateSelectorProperty); }
            set { SetValue(ItemEditTemplateSelectorProperty, value); }
        }

        /// <summary>The container of the selected item.</summary>
        public RadTreeViewItem SelectedContainer { get; internal set; }

        /// <summary>The selected item; setting it selects that item's container, and null clears the selection.</summary>
        public new object SelectedItem
        {
            get { return base.SelectedItem; }
            set
            {
                if (value == null)
                {
                    if (SelectedContainer != null)
                        SelectedContainer.IsSelected = false;
                    return;
                }
                TreeViewItem container = FindContainer(this, value);
                if (container != null)
                    container.IsSelected = true;
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTreeViewItem();
        }

        private static TreeViewItem FindContainer(ItemsControl parent, object item)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem direct)
                return direct;
            for (int i = 0; i < parent.Items.Count; i++)
            {
                if (parent.ItemContainerGenerator.ContainerFromIndex(i) is TreeViewItem child)
                {
                    TreeViewItem found = FindContainer(child, item);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }
    }

    public class RadTreeViewItem : TreeViewItem
    {
        private bool isEditing;
        private DataTemplate viewTemplate;

        /// <summary>The data item this container shows (the container itself when it was declared directly).</summary>
        public object Item
        {
            get
            {
                ItemsControl owner = ItemsControlFromItemContainer(this);
                object item = owner == null ? DependencyProperty.UnsetValue : owner.ItemContainerGenerator.ItemFromContainer(this);
                return item == DependencyProperty.UnsetValue ? this : item;
            }
        }

        /// <summary>The text of this item and its parents, from the root, joined by backslashes.</summary>
        public string FullPath
        {
            get
            {
                var parts = new List<string>();
                for (ItemsControl current = this; current is RadTreeViewItem item; current = ItemsControlFromItemContainer(current))
                {
                    object value = item.Item;
                    parts.Insert(0, (value == item ? item.Header : value)?.ToString() ?? string.Empty);
                }
                // The separator is always a backslash; Telerik's tree takes it from its
                // PathSeparator property.
                return string.Join("\\", parts);
            }
        }

        private RadTreeView ParentTreeView
        {
            get
            {
                ItemsControl current = ItemsControlFromItemContainer(this);
                while (current != null && !(current is RadTreeView))
                    current = ItemsControlFromItemContainer(current);
                return current as RadTreeView;
            }
        }

        /// <summary>Shows the tree's edit template for this item, unless the tree is not editable or the start is handled.</summary>
        public void BeginEdit()
        {
            RadTreeView tree = ParentTreeView;
            if (isEditing || tree == null || !tree.IsEditable)
                return;
            var starting = new RadTreeViewItemEditedEventArgs(RadTreeView.PreviewEditStartedEvent, this, Item, Item);
            RaiseEvent(starting);
            if (starting.Handled)
                return;
            DataTemplate editTemplate = tree.ItemEditTemplateSelector == null ? null : tree.ItemEditTemplateSelector.SelectTemplate(Item, this);
            // Only the selector is consulted, so without a selector, or when the selector returns
            // null, the item stays out of edit mode; Telerik's tree also accepts a plain
            // ItemEditTemplate.
            if (editTemplate == null)
                return;
            viewTemplate = HeaderTemplate;
            HeaderTemplate = editTemplate;
            isEditing = true;
        }

        /// <summary>Leaves edit mode without committing.</summary>
        public void CancelEdit()
        {
            if (!isEditing)
                return;
            EndEdit();
            RaiseEvent(new RadTreeViewItemEditedEventArgs(RadTreeView.EditCanceledEvent, this, Item, Item));
        }

        /// <summary>The edit template binds to the item itself, so the edited value is the item.</summary>
        private void CommitEdit()
        {
            if (!isEditing)
                return;
            var committing = new RadTreeViewItemEditedEventArgs(RadTreeView.PreviewEditedEvent, this, Item, Item);
            RaiseEvent(committing);
            if (committing.Handled || !isEditing)
                return;
            EndEdit();
            // Both the old and new values are the item itself, so handlers cannot compare the
            // value before and after the edit as they can with Telerik's events.
            RaiseEvent(new RadTreeViewItemEditedEventArgs(RadTreeView.EditedEvent, this, Item, Item));
        }

        private void EndEdit()
        {
            isEditing = false;
            HeaderTemplate = viewTemplate;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTreeViewItem();
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            if (!ReferenceEquals(e.OriginalSource, this))
                return;
            RadTreeView tree = ParentTreeView;
            if (tree != null)
                tree.SelectedContainer = this;
            RaiseEvent(new RadRoutedEventArgs(RadTreeView.SelectedEvent, this));
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
            RadTreeView tree = ParentTreeView;
            if (ReferenceEquals(e.OriginalSource, this) && tree != null && tree.SelectedContainer == this)
                tree.SelectedContainer = null;
        }

        /// <summary>
        /// Only Enter and Escape are handled, and only while editing; no key starts an edit here,
        /// unlike in Telerik's tree, where F2 begins one.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (isEditing && e.Key == Key.Enter)
            {
                CommitEdit();
                e.Handled = true;
                return;
            }
            if (isEditing && e.Key == Key.Escape)
            {
                CancelEdit();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>Moving the focus out of the item while editing commits the edit.</summary>
        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            if (isEditing && !(bool)e.NewValue)
                CommitEdit();
        }
    }
}
