using Microsoft.Practices.Prism.MefExtensions.Modularity;
using System;
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;

namespace MIRONO.Widgets.ProbeWidget
{
    /// <summary>
    /// Exported both as a Prism module and as an IXfeResource so the host can find it for
    /// module loading and for resource registration.
    /// </summary>
    [ModuleExport(typeof(ProbeWidgetModule))]
    [Export(typeof(IXfeResource))]
    public class ProbeWidgetModule : ModuleBase
    {
        public override void LoadResources()
        {
            // Without a dictionary manager the templates are never added, so views for this
            // widget's view models will not be resolved from them.
            if (ResourceDictionaryManager != null)
            {
                ResourceDictionaryManager.AddDictionary(new Uri("pack://application:,,,/MIRONO.Widgets.ProbeWidget;component/ViewModelTemplates.xaml"));
            }
        }
    }    
}
