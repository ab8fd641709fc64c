/*
 * Registers through MEF as an IXfeResource and, when a resource dictionary manager is set, merges
 * this assembly's ViewModelTemplates.xaml into it.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Windows;
namespace Xfe.View.PropertyPanes
{
    [Export(typeof(MIRONO.Presentation.Abstraction.IXfeResource))]
    public class KitModule : MIRONO.Presentation.Controls.ModuleBase
    {
        public override void LoadResources()
        {
            if (ResourceDictionaryManager != null)
            {
                var appName = Assembly.GetExecutingAssembly().GetName().Name;
                // The pack URI is built from the running assembly's own name, so it follows an
                // assembly rename.
                ResourceDictionaryManager.AddDictionary(new System.Uri("pack://application:,,,/" + appName + ";component/ViewModelTemplates.xaml"));
            }
        }
    }
}
