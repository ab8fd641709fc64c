// Stand-in for the Infragistics WPF control set: arguments of the ribbon's tab selection event (Infragistics.Windows.Ribbon.Events).
using System;

namespace Infragistics.Windows.Ribbon.Events
{
    public class RibbonTabItemSelectedEventArgs : EventArgs
    {
        internal RibbonTabItemSelectedEventArgs(RibbonTabItem newSelectedRibbonTabItem)
        {
            NewSelectedRibbonTabItem = newSelectedRibbonTabItem;
        }

        /// <summary>The tab now selected, or null when none is.</summary>
        public RibbonTabItem NewSelectedRibbonTabItem { get; }
    }
}
