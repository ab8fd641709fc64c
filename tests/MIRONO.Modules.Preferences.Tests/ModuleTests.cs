/*
 * Checks that when the preferences module is resolved from the program as IModule and initialized,
 * it registers its view-model template dictionary with the dictionary service by pack URI.
 */
using System;
using Microsoft.Practices.Prism.Modularity;
using Moq;
using Xfe.Services.Configuration.Tests;
using Xunit;

namespace MIRONO.Modules.Preferences.Tests
{
    /// <summary>The preferences module as the shell starts the program's modules.</summary>
    public class ModuleTests
    {
        public ModuleTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        [Fact]
        public void TheStartedModule_AddsTheViewsOfItsOptionPages()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new PreferencesProgram())
                {
                    // IsType checks the exact type and returns the object cast to it, so
                    // Initialize can be called.
                    var module = Assert.IsType<PreferenceModule>(program.Get<IModule>());
                    module.Initialize();

                    // The match compares OriginalString, so the URI text must be exactly this,
                    // character for character.
                    StandIns.Dictionaries.Verify(d => d.AddDictionary(It.Is<Uri>(u =>
                        u.OriginalString == "pack://application:,,,/MIRONO.Modules.Preferences;component/PreferencesViewModelTemplates.xaml")));
                }
            });
        }
    }
}
