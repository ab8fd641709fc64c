/*
 * Tests the General options page of the preferences through a PreferencesProgram, over the
 * configuration service and the dialog mock. Every read and write of the page goes through
 * program.OnUi, which runs the given delegate and passes back its result. The tests cover four
 * things: the icon switching when automation is announced, saving to the configuration, cancelling
 * only after the "Cancel Changes" question is confirmed, and restoring defaults after "Reset
 * Defaults" is confirmed. Edits start with ChooseAkos, which changes the report style.
 */
using System.Linq;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Modules.Preferences.ViewModel;
using Moq;
using Xfe.Services.Configuration.Tests;
using Xunit;

namespace MIRONO.Modules.Preferences.Tests
{
    /// <summary>
    /// The application options page ("General") of the preferences, over the configuration service.
    /// Mono's dependency properties call no change callbacks, so an edit of a folder marks the page
    /// dirty only on WPF; the report style (the O2 calculation method) marks it dirty here too.
    /// </summary>
    public class ApplicationOptionsTests
    {
        public ApplicationOptionsTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        /// <summary>
        /// The page is the single ApplicationOptionsViewModel among the root's Options; Single
        /// throws if there are none or more than one.
        /// </summary>
        internal static ApplicationOptionsViewModel General(PreferencesProgram program)
        {
            var preferences = program.ViewModel<PreferencesRootViewModel>();
            return program.OnUi(() => preferences.Options.OfType<ApplicationOptionsViewModel>().Single());
        }

        /// <summary>
        /// LEAP is turned off before AKOS is turned on, so the page ends with only AKOS selected.
        /// </summary>
        private static void ChooseAkos(ApplicationOptionsViewModel general)
        {
            general.IsLEAPSelected = false;
            general.IsAKOSSelected = true;
        }

        [Fact]
        public void TheGeneralPageShowsTheAutomationStateThatTheStatusWidgetAnnounces()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new PreferencesProgram())
                {
                    var general = General(program);
                    var changed = new System.Collections.Generic.List<string>();
                    program.OnUi(() => general.PropertyChanged += (s, e) => changed.Add(e.PropertyName));
                    // Before any announcement the page shows the plain icon name.
                    Assert.Equal("General_Icon_48px", program.OnUi(() => general.Icon));

                    // The status widget starts the automation service and announces it.
                    StandIns.Automation.SetupGet(a => a.IsRunning).Returns(true);
                    // An AutomationModeChange with "True" makes the page raise a change of Icon
                    // and switch to the name with the "D_" prefix.
                    program.OnUi(() => program.Events.GetEvent<MIRONO.Infrastructure.Events.SystemStatusChangeEvent>().Publish(
                        new MIRONO.Infrastructure.Events.SystemStatusChange(MIRONO.Infrastructure.Events.SystemStatusChangeEventType.AutomationModeChange, "True", "")));

                    Assert.Contains("Icon", changed);
                    Assert.Equal("D_General_Icon_48px", program.OnUi(() => general.Icon));
                }
            });
        }

        [Fact]
        public void AChangedOption_IsSavedThroughTheConfigurationService()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new PreferencesProgram())
                {
                    var preferences = program.ViewModel<PreferencesRootViewModel>();
                    // The root lists four pages, in this order.
                    Assert.Equal(new[] { "General", "Instrument", "Advanced", "Automation" }, program.OnUi(() => preferences.Options.Select(o => o.Header).ToArray()));
                    var general = General(program);
                    program.OnUi(() =>
                    {
                        Assert.False(general.SaveCommand.CanExecute(null));
                        ChooseAkos(general);
                        general.CatalogDirectory = "/lab/catalog/";
                        general.ShowWhatsNew = true;
                        Assert.True(general.IsDirty);
                        // The root view model reports dirty as soon as its General page is dirty.
                        Assert.True(preferences.IsDirty);
                        Assert.True(general.SaveCommand.CanExecute(null));
                        general.SaveCommand.Execute(null);
                        Assert.False(general.IsDirty);
                    });

                    // LEAP is stored as its negation: true is the Akos method.
                    Assert.True(program.Configuration.Get<bool>(ConfigurationSetting.LEAPReportStyle));
                    // The catalog service's folder, and the start-up's what's-new flag off the instrument.
                    Assert.Equal("/lab/catalog/", program.Configuration.Get<string>(ConfigurationSetting.PathToCatalog));
                    // ShowWhatsNew is stored as its negation, so true becomes HideWhatsNew false.
                    Assert.False(program.Configuration.Get<bool>(ConfigurationSetting.HideWhatsNew));
                }
            });
        }

        [Fact]
        public void Cancel_DropsTheEdits_OnlyWhenConfirmed()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new PreferencesProgram())
                {
                    var general = General(program);
                    // The stored folder is read before the edits so that the reload can be
                    // compared against it.
                    string catalog = program.Configuration.Get<string>(ConfigurationSetting.PathToCatalog);
                    program.OnUi(() =>
                    {
                        ChooseAkos(general);
                        general.CatalogDirectory = "/elsewhere/";
                    });

                    StandIns.Dialogs.Setup(d => d.Question("Cancel Changes", It.IsAny<string>(), "Yes", "No")).Returns(false);
                    program.OnUi(() => general.CancelCommand.Execute(null));
                    Assert.Equal("/elsewhere/", program.OnUi(() => general.CatalogDirectory));
                    // When the answer is no, the page keeps the edited folder and stays dirty.
                    Assert.True(program.OnUi(() => general.IsDirty));

                    StandIns.Dialogs.Setup(d => d.Question("Cancel Changes", It.IsAny<string>(), "Yes", "No")).Returns(true);
                    program.OnUi(() => general.CancelCommand.Execute(null));
                    Assert.Equal(catalog, program.OnUi(() => general.CatalogDirectory));
                    // When the answer is yes, the page reloads from the configuration, which was
                    // never written; the folder and the LEAP selection come back and the stored
                    // report style stays false.
                    Assert.True(program.OnUi(() => general.IsLEAPSelected));
                    Assert.False(program.OnUi(() => general.IsDirty));
                    Assert.Equal(catalog, program.Configuration.Get<string>(ConfigurationSetting.PathToCatalog));
                    Assert.False(program.Configuration.Get<bool>(ConfigurationSetting.LEAPReportStyle));
                }
            });
        }

        [Fact]
        public void Defaults_RestoreTheConfiguredDefaults_WhenConfirmed()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new PreferencesProgram())
                {
                    // The configured default is read, not the current value, because Default must
                    // bring back this value.
                    string catalog = program.Configuration.GetDefault(ConfigurationSetting.PathToCatalog);
                    var general = General(program);
                    program.OnUi(() =>
                    {
                        ChooseAkos(general);
                        general.CatalogDirectory = "/elsewhere/";
                        general.ShowWhatsNew = true;
                        // The edits are saved first, so Default has to overwrite stored values and
                        // not just drop pending ones.
                        general.SaveCommand.Execute(null);
                    });

                    StandIns.Dialogs.Setup(d => d.Question("Reset Defaults", It.IsAny<string>(), "Yes", "No")).Returns(true);
                    program.OnUi(() => general.DefaultCommand.Execute(null));

                    Assert.Equal(catalog, program.Configuration.Get<string>(ConfigurationSetting.PathToCatalog));
                    // The default for HideWhatsNew is true, which the page shows as ShowWhatsNew
                    // false.
                    Assert.True(program.Configuration.Get<bool>(ConfigurationSetting.HideWhatsNew));
                    Assert.Equal(catalog, program.OnUi(() => general.CatalogDirectory));
                    Assert.False(program.OnUi(() => general.ShowWhatsNew));
                    Assert.False(program.OnUi(() => general.IsDirty));
                }
            });
        }
    }
}
