/*
 * Exported through MEF as an IXfeResource. When a ResourceDictionaryManager is present,
 * LoadResources adds this assembly's ViewModelTemplates.xaml dictionary; otherwise it does
 * nothing.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using Telerik.Windows.Controls;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using Xfe.View.Base.ViewModel.Summary;
using MIRONO.Infrastructure.Diagnostics;

namespace Xfe.View.Summary
{
    [Export(typeof(IXfeResource))]
    public class KitModule : ModuleBase
    {
        #region Endpoint overrides

        public override void LoadResources()
        {
            if (ResourceDictionaryManager != null)
            {
                // The assembly name is read at run time, so the pack URI always points into the
                // assembly running this code.
                var assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                ResourceDictionaryManager.AddDictionary(new Uri($@"pack://application:,,,/{assemblyName};component/ViewModelTemplates.xaml"));
            }
        }

        #endregion
    }
}
