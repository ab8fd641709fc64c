/*
 * Registers the preferences module for Prism's MEF-based module loading, declared as depending on
 * the module named "ApplicationInfrastructure". When asked to load resources, it merges this
 * module's view-model template dictionary into the application's resources through the inherited
 * resource dictionary manager.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Practices.Prism.ViewModel;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Modules.Preferences.ViewModel;
using MIRONO.Presentation.Controls;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.Modularity;

namespace MIRONO.Modules.Preferences
{
	[ModuleExport(typeof(PreferenceModule))]
	[ModuleDependency("ApplicationInfrastructure")]
	public class PreferenceModule : ModuleBase
	{

        public PreferenceModule()
        {

        }

        #region IModule Members
        public override void LoadResources()
        {
            // With no manager set, the templates are silently not added and the call does nothing.
            if (ResourceDictionaryManager != null)
            {
                // The pack URI names a XAML resource compiled into this module's own assembly.
                ResourceDictionaryManager.AddDictionary(new Uri("pack://application:,,,/MIRONO.Modules.Preferences;component/PreferencesViewModelTemplates.xaml"));
            }
        }
        #endregion
	}

}
