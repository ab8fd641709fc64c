/*
 * View that holds a settable view model and a read-only list of ribbon tabs.
 */
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IViewBase
    {
        IViewModel ViewModel { get; set; }
        IList<IRibbonTabItem> RibbonTabs { get; }
    }
}
