/*
 * Registers the tray widget as a Prism MEF module and as an exported resource. When resources
 * load, it merges the assembly's view-model template dictionary into the application, skipping
 * that step if no dictionary manager is available.
 */
using System;
using System.ComponentModel.Composition;
using MIRONO.Presentation.Abstraction;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using MIRONO.Presentation.Controls;

namespace MIRONO.Widgets.TrayWidget
{
    [ModuleExport(typeof (TrayWidgetModule))]
    [Export(typeof (IXfeResource))]
    public class TrayWidgetModule:ModuleBase, IXfeResource
    {
        public override void LoadResources()
        {
            if (ResourceDictionaryManager != null)
                ResourceDictionaryManager.AddDictionary(new Uri("pack://application:,,,/MIRONO.Widgets.TrayWidget;component/ViewModelTemplates.xaml"));
        }
    }
}
