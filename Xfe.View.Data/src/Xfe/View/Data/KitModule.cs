/*
 * Registers this assembly's ViewModelTemplates.xaml resource dictionary with the application
 * through a pack URI built from the assembly's name, and does nothing when no resource dictionary
 * manager is available.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Data
{
    [Export(typeof(IXfeResource))]
    public class KitModule : ModuleBase
    {
        public override void LoadResources()
        {
            if (ResourceDictionaryManager != null)
            {
                string name = Assembly.GetExecutingAssembly().GetName().Name;

                ResourceDictionaryManager.AddDictionary(new Uri("pack://application:,,,/" + name + ";component/ViewModelTemplates.xaml"));
            }
        }
    }
}
