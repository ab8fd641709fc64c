/*
 * Adds the executing assembly's ViewModelTemplates.xaml to the resource dictionary manager when
 * resources load, and does nothing if no manager has been set.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;

namespace DesignView
{
    [Export(typeof(IXfeResource))]
    public class KitModule : ModuleBase
    {
        public override void LoadResources()
        {
            if (this.ResourceDictionaryManager != null)
            {
                string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                // The pack URI is built from this assembly's own name, so it always points at the
                // XAML compiled into this assembly.
                this.ResourceDictionaryManager.AddDictionary(new Uri($"pack://application:,,,/{assemblyName};component/ViewModelTemplates.xaml"));
            }
        }
    }
}
