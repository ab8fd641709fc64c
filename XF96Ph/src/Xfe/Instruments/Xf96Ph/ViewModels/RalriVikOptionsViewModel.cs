/*
 * View model for the options page of a hypoxia-chamber instrument, exported through MEF as a
 * non-shared options part with order "7". Initialize loads the default O2 percentage from the
 * configuration service, SaveChanges writes it back, and SetDefaults restores the configured
 * default and reloads. Save and Cancel are enabled only while the page is dirty and the base class
 * allows them. A warning appears when the O2 value is below the configured minimum.
 */
namespace Xfe.Instruments.Xf96Ph.ViewModels
{
    using System.ComponentModel.Composition;
    using System.Windows;
    using XF96Ph;
    using MIRONO.Infrastructure;
    using MIRONO.Infrastructure.Helpers;
    using MIRONO.Infrastructure.Interfaces;
    using MIRONO.Infrastructure.Interfaces.Options;
    using XfeInstrumentBase.ViewModels;

    [Export(typeof(IInstrumentOptionsPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("7")]
    public class RalriVikOptionsViewModel : InstrumentOptionsViewModelBase, IInstrumentOptionsPart, IRalriVikOptions
    {
        protected override string DeviceSuffix => "96Ph";

        public string Description => "Seahorse XF Pro Analyzer installed in a Hypoxia Chamber";

        public string Tooltip => $"Seahorse XF Pro Analyzer simultaneously measures oxygen consumption\nrate (OCR), and extracellular acidification rate (ECAR)";

        public override bool WarnOnMaxMeasurement => true;

        /// <summary>
        /// The minimum is read from configuration each time, so a value of 1 against a minimum of 2
        /// shows the warning.
        /// </summary>
        public override bool ShowWarning => DefaultO2Percent < ConfigurationService.Get<double>(RalriVikSettings.MinimumSupportedOxygen96Ph.ToString());

        public override bool CanSave(object arg)
        {
            // Both conditions must hold. An unchanged page cannot be saved even if the base would
            // allow it.
            if (IsDirty && base.CanSave(arg)) return true;
            return false;
        }

        public override bool CanCancel(object arg)
        {
            if (base.CanCancel(arg) && IsDirty) return true;
            return false;
        }

        public string Header { get { return "Seahorse XF Pro Hypoxia"; } }

        public RalriVikOptionsViewModel()
        {
            Icon = "RALRIVIK_ICON";
            Name = "Seahorse XF Pro Hypoxia";
            Id = AppAndInstrumentLocator.Xfe96HGuid;
        }
        public override void Initialize()
        {
            if (ConfigurationService != null)
            {
                // The value is read before base.Initialize runs and is skipped when no
                // configuration service is present.
                DefaultO2Percent = ConfigurationService.Get<double>(RalriVikSettings.DefaultO2Percent96Ph.ToString());
                
            }
            base.Initialize();
        }

        public override void SetDefaults()
        {
           if (ConfigurationService != null)
            {
                base.SetDefaults();

                // The stored value is reset to its default. Initialize is then rerun with
                // initialized cleared so the property reloads it, and IsDirty is cleared
                // afterwards because the reload itself changes the property.
                ConfigurationService.Set(RalriVikSettings.DefaultO2Percent96Ph.ToString(), ConfigurationService.GetDefault(RalriVikSettings.DefaultO2Percent96Ph.ToString()), "");
                initialized = false;
                Initialize();
                IsDirty = false;
                UpdateCommands();
            }
            else
            {
                DialogService.ShowMessage("Unable to Set the Defaults", "OK");
            }
        }
        public override void SaveChanges()
        {
            if (ConfigurationService != null)
            {
                
                base.SaveChanges();

              
                // Invariant culture keeps the stored decimal format independent of the user's
                // culture.
                ConfigurationService.Set(RalriVikSettings.DefaultO2Percent96Ph.ToString(), DefaultO2Percent.ToString(System.Globalization.CultureInfo.InvariantCulture), "");
                IsDirty = false;
                UpdateCommands();
            }
        }
        public override void OnInstrumentOptionsViewModelBasePropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            

            // ShowWarning depends on DefaultO2Percent, so it is re-raised when that value changes.
            if (e.Property.Name == nameof(RalriVikOptionsViewModel.DefaultO2Percent))
            {
                RaisePropertyChanged(() => ShowWarning);
            }
        }

        string IInstrumentOptionsPart.Icon => base.Icon;

        private static void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RalriVikOptionsViewModel viewModel = o as RalriVikOptionsViewModel;
            // Changes made before initialization, such as loading values, do not mark the page
            // dirty.
            if (viewModel.initialized)
            {
                if (!viewModel.IsDirty)
                {
                    viewModel.IsDirty = true;
                }

                viewModel.UpdateCommands();
            }
        }
    }
}
