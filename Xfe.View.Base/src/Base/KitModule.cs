/*
 * When LoadResources runs, merges this assembly's ViewModelTemplates.xaml resource dictionary into
 * the application through ResourceDictionaryManager. The module is exported to MEF as
 * IXfeResource.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using Xfe.View.Base;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Interfaces.Services;
using CommonServiceLocator;
using Xfe.View.Design.ViewModel.AssayDesign.Protocol;
using System.Reflection;

namespace Xfe.View.Base
{
    [Export(typeof(IXfeResource))]
    public class KitModule : ModuleBase 
    {

        public override void LoadResources()
        {



            // Without a manager nothing is loaded and no error is raised.
            if (ResourceDictionaryManager != null)
            {
                // The pack URI names the assembly that holds this code by its simple name, so the
                // dictionary must be compiled into that same assembly.
                var rootNamespace = Assembly.GetExecutingAssembly().GetName().Name;

                ResourceDictionaryManager.AddDictionary(new Uri("pack://application:,,,/" + rootNamespace + ";component/ViewModelTemplates.xaml"));
            }
        }


    }
}
