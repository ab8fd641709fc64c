using System;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Presentation.Controls.RibbonComponents
{
    /// <summary>
    /// TabGuid is how the events published elsewhere pick out the one tab they are aimed at.
    /// </summary>
    public class RibbonTabItem : Infragistics.Windows.Ribbon.RibbonTabItem, IRibbonTabItem
    {
        /// <summary>
        /// Gets or sets a GUID that is used to identify the tab uniquely.
        /// </summary>
        public Guid TabGuid { get; set; }
    }
}
