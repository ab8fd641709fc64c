// Stand-in for Telerik's tab control (Telerik.Windows.Controls RadTabControl, RadTabItem) on WPF's TabControl.
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public delegate void RadSelectionChangedEventHandler(object sender, RadSelectionChangedEventArgs e);

    public class RadSelectionChangedEventArgs : SelectionChangedEventArgs
    {
        public RadSelectionChangedEventArgs(RoutedEvent id, IList removedItems, IList addedItems)
            : base(id, removedItems, addedItems)
        {
        }
    }

    public class RadTabControl : System.Windows.Controls.TabControl
    {
        /// <summary>Raised after WPF's own selection change, with the same added and removed items.</summary>
        public new event RadSelectionChangedEventHandler SelectionChanged;

        /// <summary>The tab of the item at the index: the item itself when it is a tab, else its generated container.</summary>
        public RadTabItem this[int index]
        {
            get { return Items[index] as RadTabItem ?? ItemContainerGenerator.ContainerFromIndex(index) as RadTabItem; }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTabItem();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectionChanged?.Invoke(this, new RadSelectionChangedEventArgs(e.RoutedEvent, e.RemovedItems, e.AddedItems) { Source = this });
        }
    }

    public class RadTabItem : TabItem
    {
    }
}
