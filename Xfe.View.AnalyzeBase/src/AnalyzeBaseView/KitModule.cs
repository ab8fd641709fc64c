/*
 * Adds this assembly's ViewModelTemplates.xaml dictionary to the shared dictionary manager, and is
 * exported through MEF as an IXfeResource.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;

namespace AnalyzeBaseView
{
    [Export(typeof(IXfeResource))]
    public class KitModule : ModuleBase
    {
        public override void LoadResources()
        {
            // With no manager set, nothing is loaded.
            if (ResourceDictionaryManager != null)
            {
                // The pack URI uses the running assembly's own name.
                string name = Assembly.GetExecutingAssembly().GetName().Name;
                ResourceDictionaryManager.AddDictionary(new Uri("pack://application:,,,/" + name + ";component/ViewModelTemplates.xaml"));
            }
        }
    }
}
