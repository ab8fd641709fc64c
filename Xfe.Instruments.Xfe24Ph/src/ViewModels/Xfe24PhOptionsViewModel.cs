/*
 * Options page for the 24Ph instrument that edits the default O2 percentage applied to new hypoxia
 * assays, alongside the settings held by the base view model. Initialize loads DefaultO2Percent
 * from configuration before the base initializes. SaveChanges writes it back, and SetDefaults
 * restores the registered default and then reinitializes. The base's property-change hook keeps
 * ShowWarning current, and Save and Cancel are enabled only while the page is dirty and the base
 * also allows them.
 */
using System.ComponentModel.Composition;
using System.Globalization;
using System.Windows;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;

using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Options;
using MIRONO.Infrastructure.Interfaces.Services;
using XfeInstrumentBase.ViewModels;

namespace Xfe.Instruments.Xfe24Ph.ViewModels
{
    [Export(typeof(IInstrumentOptionsPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("9")]
    internal class Xfe24PhOptionsViewModel : InstrumentOptionsViewModelBase, IInstrumentOptionsPart, IXfe24PHOptions
    {
        protected override string DeviceSuffix { get { return "24Ph"; } }

        public string Description { get { return "Seahorse XF Flex Analyzer installed in a Hypoxia Chamber"; } }
        public string Tooltip { get { return "XF Flex Analyzer simultaneously measures oxygen consumption\nrate (OCR), and extracellular acidification rate (ECAR)"; } }
        /// <summary>
        /// With the default threshold of 3, a default O2 of 2.5 shows the warning and 5 does not.
        /// </summary>
        public override bool ShowWarning { get { return DefaultO2Percent < ConfigurationService.Get<double>(Xfe24PhSettings.MinimumSupportedOxygen24Ph.ToString()); } }


        public override bool WarnOnMaxMeasurement { get { return true; } }

        public override bool CanSave(object arg)
        {
            // Both conditions must hold, so a clean page never offers Save even when the base
            // would.
            if (IsDirty && base.CanSave(arg))
                return true;
            return false;
        }

        public override bool CanCancel(object arg)
        {
            // The base check is evaluated first here, the reverse of CanSave, but the result is
            // the same conjunction.
            if (base.CanCancel(arg) && IsDirty)
                return true;
            return false;

        }

        public string Header { get { return "Seahorse XF Flex Hypoxia"; } }

        public Xfe24PhOptionsViewModel()
        {
            Name = "Seahorse XF Flex Hypoxia";
            Icon = "XF24FLEXH_ICON";
            // This is the same GUID that HypoxiaSettingsViewModel.IsAvailable tests, which ties
            // the two panels to one instrument.
            Id = AppAndInstrumentLocator.Xfe24PHGuid;
        }

        public override void Initialize()
        {
            // Without a configuration service, DefaultO2Percent keeps its current value and only
            // the base initialization runs.
            if (ConfigurationService != null)
                DefaultO2Percent = ConfigurationService.Get<double>(Xfe24PhSettings.DefaultO2Percent24Ph.ToString());
            // The base runs after DefaultO2Percent is loaded, so anything it derives sees the
            // configured value.
            base.Initialize();

        }

        public override void OnInstrumentOptionsViewModelBasePropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // ShowWarning depends only on DefaultO2Percent, so only that property's change
            // re-raises it.
            if (e.Property.Name == "DefaultO2Percent")
            {
                RaisePropertyChanged(() => ShowWarning);
            }
        }

        public override void SaveChanges()
        {
            if (ConfigurationService != null)
            {
                base.SaveChanges();
                // Invariant culture fixes '.' as the decimal separator, so 5.5 is stored as "5.5"
                // rather than "5,5" under any UI culture.
                ConfigurationService.Set(Xfe24PhSettings.DefaultO2Percent24Ph.ToString(), DefaultO2Percent.ToString(CultureInfo.InvariantCulture), string.Empty);
                IsDirty = false;
                // Clearing IsDirty before updating commands makes Save and Cancel disable
                // immediately.
                this.UpdateCommands();
            }
        }

        public override void SetDefaults()
        {
            if (ConfigurationService != null)
            {
                base.SetDefaults();

                // The registered default, "5" from the configuration part, is written as the
                // current value before reinitializing, so Initialize then reads it back.
                ConfigurationService.Set(Xfe24PhSettings.DefaultO2Percent24Ph.ToString(), ConfigurationService.GetDefault(Xfe24PhSettings.DefaultO2Percent24Ph.ToString()), string.Empty);
                // The initialized flag is cleared before Initialize runs again, so that the reload
                // reads the value that was just reset.
                initialized = false;
                this.Initialize();
                IsDirty = false;
                this.UpdateCommands();
            }
            else
                DialogService.ShowMessage("Unable to Set the Defaults", "OK");

        }

        string IInstrumentOptionsPart.Icon
        {
            // Callers that use the interface get the icon set in the constructor.
            get { return base.Icon; }
        }


    }



}
