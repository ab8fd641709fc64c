/*
 * Exported through MEF as IXfeResource. When resources load, it registers this assembly's
 * ViewModelTemplates.xaml with the resource dictionary manager, or does nothing when no manager is
 * set.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;

namespace RuntimeView
{
    [Export(typeof(IXfeResource))]
    public class KitModule : ModuleBase
    {
        public override void LoadResources()
        {
            if (ResourceDictionaryManager != null)
            {
                // The pack URI is built from the running assembly's name, so it still resolves if
                // the assembly is renamed.
                string asmName = Assembly.GetExecutingAssembly().GetName().Name;
                ResourceDictionaryManager.AddDictionary(new Uri("pack://application:,,,/" + asmName + ";component/ViewModelTemplates.xaml"));
            }
        }
    }
}
