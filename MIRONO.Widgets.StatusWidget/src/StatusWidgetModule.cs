using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Regions;
using System;
using System.ComponentModel.Composition;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using Mirono.View.Base;

namespace MIRONO.Widgets.StatusWidget
{
    /// <summary>
    /// Exported both as a Prism module and as IXfeResource, so the same class serves as module
    /// and resource provider.
    /// </summary>
    [ModuleExport(typeof(StatusWidgetModule))]
    [Export(typeof(IXfeResource))]
    public class StatusWidgetModule : ModuleBase, IXfeResource
    {
        public override void LoadResources()
        {
            // Null-conditional call: if no ResourceDictionaryManager is set, no templates are
            // registered and no error is raised.
            ResourceDictionaryManager?.AddDictionary(new Uri(
                    $"pack://application:,,,/MIRONO.Widgets.StatusWidget;component/ViewModelTemplates.xaml"));
        }
    }
}
