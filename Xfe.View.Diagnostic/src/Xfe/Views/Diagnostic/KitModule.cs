/*
 * Registers this assembly's ViewModelTemplates.xaml resource dictionary with the application when
 * resources load.
 */
using System;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;

namespace Xfe.Views.Diagnostic
{
    /// <summary>
    ///  Kit Module
    /// </summary>
    [System.ComponentModel.Composition.Export(typeof (IXfeResource))]
    public class KitModule : ModuleBase
    {
        public override void LoadResources()
        {
            if (ResourceDictionaryManager != null)
            {
                // The pack URI is built from the executing assembly's name; with no
                // ResourceDictionaryManager nothing is added.
                string folderName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                ResourceDictionaryManager.AddDictionary(
                    new Uri(@"pack://application:,,,/" + folderName + ";component/ViewModelTemplates.xaml"));
            }
        }
    }
}
