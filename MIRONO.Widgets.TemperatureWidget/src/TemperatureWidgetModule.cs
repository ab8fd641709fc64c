/*
 * Makes the temperature widget loadable as a Prism module through MEF and exports the same class
 * as an IXfeResource, so its LoadResources can merge the widget's view-model templates into the
 * application resources.
 */
#region Usings

using System;

using MIRONO.Presentation.Abstraction;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using MIRONO.Presentation.Controls;

#endregion

namespace MIRONO.Widgets.TemperatureWidget
{
    [ModuleExport(typeof (TemperatureWidgetModule))]
    [Export(typeof(IXfeResource))]
    public class TemperatureWidgetModule : ModuleBase, IXfeResource
    {
        #region IXfeResource Implementations

        public override void LoadResources()
        {
            // Registers the widget's view-model templates only when a dictionary manager is
            // present; otherwise loading does nothing.
            if (ResourceDictionaryManager != null)
            {
                // The pack URI points into this widget's own assembly, so the XAML must be
                // compiled there as a resource.
                ResourceDictionaryManager.AddDictionary(new Uri(@"pack://application:,,,/MIRONO.Widgets.TemperatureWidget;component/ViewModelTemplates.xaml"));
            }
        }

      #endregion
   }
}
