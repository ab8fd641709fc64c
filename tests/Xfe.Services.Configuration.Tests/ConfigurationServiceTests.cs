/*
 * Checks the configuration service resolved from ComposedProgram, each body run through
 * RunInstalled. Values that are set read back and survive a new program built in the same run.
 * They also survive a file truncated before Reload, and old setting names are migrated. A second
 * ComposedProgram built after the first is disposed acts as a restart. It must read back what the
 * first wrote to configuration.dat in XfeSettings.DataDirectory.
 */
using System.IO;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace Xfe.Services.Configuration.Tests
{
    public class ConfigurationServiceTests
    {
        [Fact]
        public void ASettingWritten_IsReadBack_AndStaysAfterARestart()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram())
                {
                    var configuration = program.Get<IConfigurationService>();
                    // A fresh run starts from the default of 50.
                    Assert.Equal(50, configuration.Get<int>(ConfigurationSetting.MaxRecentResults));

                    configuration.Set(ConfigurationSetting.MaxRecentResults, "7");

                    Assert.Equal(7, configuration.Get<int>(ConfigurationSetting.MaxRecentResults));
                    // GetDefault returns the default as a string, unchanged by Set.
                    Assert.Equal("50", configuration.GetDefault(ConfigurationSetting.MaxRecentResults));
                }

                using (var program = new ComposedProgram())
                {
                    var configuration = program.Get<IConfigurationService>();
                    Assert.Equal(7, configuration.Get<int>(ConfigurationSetting.MaxRecentResults));
                    // A setting never written keeps its default of 760 after the restart.
                    Assert.Equal(760, configuration.Get<int>(ConfigurationSetting.PressureAtSeaLevel));
                }
            });
        }

        [Fact]
        public void AFileCutShortInItsFirstSetting_OnReload_LosesNoSetting()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram())
                {
                    var configuration = program.Get<IConfigurationService>();
                    configuration.Set(ConfigurationSetting.MaxRecentResults, "7");
                    var file = XfeSettings.DataDirectory + "\\configuration.dat";
                    var contents = System.IO.File.ReadAllText(file);
                    // "<GlobalDefaults>" is 16 characters, so cutting 20 past its start keeps 4
                    // characters of the first setting. Everything after that is dropped, closing
                    // tags included.
                    System.IO.File.WriteAllText(file, contents.Substring(0, contents.IndexOf("<GlobalDefaults>") + 20));

                    configuration.Reload();
                    // Setting another value after Reload rewrites the file. The next program must
                    // still find MaxRecentResults as 7, which shows the reload lost nothing.
                    configuration.Set(ConfigurationSetting.PressureAtSeaLevel, "750");
                }

                using (var program = new ComposedProgram())
                {
                    Assert.Equal(7, program.Get<IConfigurationService>().Get<int>(ConfigurationSetting.MaxRecentResults));
                }
            });
        }

        [Fact]
        public void AnOldFile_HasItsInjectionTimesRenamed_TheNumbersKept()
        {
            ComposedProgram.RunInstalled(() =>
            {
                // The old-format file is written before the program is composed, so the service
                // meets it on its first read.
                Directory.CreateDirectory(XfeSettings.DataDirectory);
                System.IO.File.WriteAllText(XfeSettings.DataDirectory + "\\configuration.dat",
                    "<XfeConfiguration><GlobalDefaults><SettingName>InjectionTimeoutInSeconds</SettingName>" +
                    "<SettingValue>30</SettingValue></GlobalDefaults></XfeConfiguration>");

                using (var program = new ComposedProgram())
                {
                    var configuration = program.Get<IConfigurationService>();
                    // The value moves to the new name as the same text, 30, without conversion.
                    Assert.Equal("30", configuration.Get<string>(ConfigurationSetting.InjectionTimeoutInMilliseconds));
                    // The old name no longer reads back.
                    Assert.Null(configuration.Get<string>("InjectionTimeoutInSeconds"));
                }
            });
        }

        [Fact]
        public void AnUnknownSetting_ReadsAsNull_AndAnUnreadableName_DoesNotThrow()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram())
                {
                    var configuration = program.Get<IConfigurationService>();
                    Assert.Null(configuration.Get<string>("NoSuchSetting"));
                    // A name containing an apostrophe reads as null instead of throwing.
                    Assert.Null(configuration.Get<string>("It's"));
                    // An unknown setting's default is an empty string, not null.
                    Assert.Equal("", configuration.GetDefault("NoSuchSetting"));
                }
            });
        }

        [Fact]
        public void TheInstrumentConfiguration_IsSavedAndReloaded_ThroughTheSettingsProvider()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram())
                {
                    var configuration = program.Get<IConfigurationService>();
                    configuration.InstrumentConfigurationData.AssayDurationLimit = 48;
                    configuration.SaveInstrumentConfigurationData();
                    // Changing the value in memory after saving lets the reload show that the
                    // saved 48 came back.
                    configuration.InstrumentConfigurationData.AssayDurationLimit = 1;

                    configuration.ReloadInstrumentConfigurationData();

                    Assert.Equal(48, configuration.InstrumentConfigurationData.AssayDurationLimit);
                }
            });
        }
    }
}
