/*
 * Exported through MEF as an IXfeResource, this module adds the assembly's ViewModelTemplates.xaml
 * dictionary to the shared resource dictionaries when resources are loaded.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using Xfe.View.OcrVsEcar;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;

namespace Xfe.View.OcrVsEcar
{
    [Export(typeof(IXfeResource))]
    public class KitModule : ModuleBase
    {
        public override void LoadResources()
        {
            if (ResourceDictionaryManager != null)
            {
                // The pack URI needs the running assembly's short name to locate the XAML.
                var assemblyName = Assembly.GetExecutingAssembly().GetName()
                    .Name;
                ResourceDictionaryManager.AddDictionary(
                    new Uri(string.Format("pack://application:,,,/{0};component/ViewModelTemplates.xaml",
                        assemblyName)));
            }
        }
    }
}
