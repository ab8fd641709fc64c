/*
 * Adds an editing TextBox over the text of a ListBoxItem, for a behavior placed on a Grid inside
 * the item's template. The owning ListBoxItem is found by walking up the visual tree. When the
 * item loads, the first TextBlock under its ContentPresenter is moved into a new Grid together
 * with a TextBox bound to the same source and path. That Grid then takes the TextBlock's place in
 * its Panel. Letter keys pressed on the item set an edit-mode flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media;

namespace MIRONO.Presentation.Controls
{
    public class ItemRenameBehavior : Behavior<Grid>
    {
        private ListBoxItem _lbItem;
        private bool _IsInEditMode;
        /// <summary>
        /// Set once the TextBlock has been wrapped; Loaded fires again whenever the item re-enters
        /// the tree, and this flag stops a second wrap.
        /// </summary>
        private bool _IsWrapped;

        protected override void OnAttached()
        {
            // In an item template the Grid is attached before it sits inside its ListBoxItem's visual
            // tree; the item is then looked up once the Grid is loaded. Events are hooked on that
            // item, not on the Grid.
            this._lbItem = FindListBoxItem(this.AssociatedObject);

            if (this._lbItem == null)
                this.AssociatedObject.Loaded += AssociatedObject_Loaded;
            else
            {
                this._lbItem.Loaded += _lbItem_Loaded;
                this._lbItem.PreviewKeyDown += AssociatedObject_KeyDown;
            }

            base.OnAttached();
        }

        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            this._lbItem = FindListBoxItem(this.AssociatedObject);

            // The Grid stays subscribed when no item is found yet, so the lookup is retried on its
            // next Loaded.
            if (this._lbItem == null)
                return;

            this.AssociatedObject.Loaded -= AssociatedObject_Loaded;
            this._lbItem.Loaded += _lbItem_Loaded;
            this._lbItem.PreviewKeyDown += AssociatedObject_KeyDown;

            // The item is loaded before the Grid inside it, so its Loaded has already passed.
            _lbItem_Loaded(this._lbItem, e);
        }

        private void _lbItem_Loaded(object sender, RoutedEventArgs e)
        {
            ContentPresenter cp = this.FindChildControl<ContentPresenter>(this._lbItem);
            TextBlock tb = this.FindChildControl<TextBlock>(cp);

            if (tb != null && !this._IsWrapped)
            {
                TextBox tbNew = new TextBox();

                // Only Source and Path are copied; with no Source, the new binding resolves
                // against the TextBox's inherited DataContext, and TextBox.Text binds two-way by
                // default, so edits write back.
                if (BindingOperations.IsDataBound(tb, TextBlock.TextProperty))
                {
                    Binding b = BindingOperations.GetBinding(tb, TextBlock.TextProperty);

                    Binding bNew = new Binding();
                    bNew.Source = b.Source;
                    bNew.Path = b.Path;

                    tbNew.SetBinding(TextBox.TextProperty, bNew);
                }

                Panel panel = tb.Parent as Panel;

                if (panel != null)
                {
                    Grid g = new Grid();

                    // The new Grid takes the TextBlock's column so it lands in the same cell; rows
                    // are not copied.
                    if (panel is Grid)
                        g.SetValue(Grid.ColumnProperty, tb.GetValue(Grid.ColumnProperty));

                    panel.Children.Remove(tb);
                    g.Children.Add(tb);
                    // Both children share the new Grid's single cell, and the TextBox, added last,
                    // is drawn on top of the TextBlock.
                    g.Children.Add(tbNew);
                    panel.Children.Add(g);
                    this._IsWrapped = true;
                }
            }
        }

        private ListBoxItem FindListBoxItem(DependencyObject dpo)
        {
            // Starts from the parent, so the object passed in is never itself returned; null when
            // no ancestor is a ListBoxItem.
            DependencyObject parent = VisualTreeHelper.GetParent(dpo);

            while (parent != null)
            {
                if (parent is ListBoxItem)
                    return parent as ListBoxItem;
                else
                    parent = VisualTreeHelper.GetParent(parent);
            }

            return null;
        }

        private T FindChildControl<T>(DependencyObject dpo) where T : UIElement
        {
            if (dpo == null)
                return default(T);

            int c = VisualTreeHelper.GetChildrenCount(dpo);
            T result = default(T);

            // Depth-first: each child that is not a T is searched fully before its next sibling,
            // and a child that is a T is returned without looking inside it.
            for (int i = 0; i < c; i++)
            {
                DependencyObject dpoChild = VisualTreeHelper.GetChild(dpo, i);
                T t = dpoChild as T;

                if (t == null)
                {
                    result = FindChildControl<T>(dpoChild);

                    if (result != null)
                        break;
                }
                else
                {
                    result = t;
                    break;
                }
            }
            return result;
        }

        private void AssociatedObject_KeyDown(object sender, KeyEventArgs e)
        {
            // Key.A to Key.Z are consecutive enum values, so this range covers the letter keys
            // only.
            if (e.Key >= Key.A && e.Key <= Key.Z && !this._IsInEditMode)
                this._IsInEditMode = true;
        }

        protected override void OnDetaching()
        {
            this.AssociatedObject.Loaded -= AssociatedObject_Loaded;

            if (this._lbItem != null)
            {
                this._lbItem.PreviewKeyDown -= AssociatedObject_KeyDown;
                this._lbItem.Loaded -= _lbItem_Loaded;
            }

            base.OnDetaching();
        }
    }
}
