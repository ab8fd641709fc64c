/*
 * Provides an options page for the XfpH instrument that edits the default O2 percentage held by
 * the configuration service. Initialize loads the value from configuration and then runs base
 * initialization. SaveChanges writes the value back as an invariant-culture string. SetDefaults
 * resets the base options and the stored value, then clears the initialized flag and calls
 * Initialize so the value is reloaded. Save and Cancel are enabled only while the page is dirty
 * and the base also allows them. A DefaultO2Percent change reported by the base re-notifies
 * ShowWarning.
 */
namespace Xfe.Instruments.XFph.ViewModels
{
    using System.ComponentModel.Composition;
    using System.Globalization;
    using System.Windows;
    using MIRONO.Infrastructure.Interfaces.Options;
    using MIRONO.Infrastructure.Interfaces;
    using MIRONO.Infrastructure.Helpers;
    using XfeInstrumentBase.ViewModels;

    [Export(typeof(IInstrumentOptionsPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("5")]
    public class OptionsViewModel : InstrumentOptionsViewModelBase, IInstrumentOptionsPart, IXfpHOptions
    {
        protected override string DeviceSuffix => "8h";

        // Tooltip Information
        public string Description => "Coralline XFp Analyzer installed in a Hypoxia Chamber";
        public string Tooltip => "XFp Analyzer simultaneously measures oxygen consumption\nrate (OCR), and extracellular acidification rate (ECAR)";
        public override bool WarnOnMaxMeasurement => true;
        /// <summary>
        /// Shows a warning when the default is below the configured minimum: a minimum of 5 and a
        /// default of 3 gives true.
        /// </summary>
        public override bool ShowWarning => DefaultO2Percent < this.ConfigurationService.Get<double>(XfpHSettings.MinimumSupportedOxygenXfpH.ToString());

        public override bool CanSave(object arg)
        {
            // Both conditions must hold, so a clean page never enables Save even when the base
            // would.
            if (this.IsDirty == true && base.CanSave(arg) == true)
            {
                return true;
            }

            return false;
        }

        public override bool CanCancel(object arg)
        {
            if (base.CanCancel(arg) == true && this.IsDirty == true)
            {
                return true;
            }

            return false;
        }

        public string Header => "Coralline XFp Hypoxia";

        /// <summary>
        /// The explicit interface member returns the Icon value set in the constructor.
        /// </summary>
        string IInstrumentOptionsPart.Icon => this.Icon;

        public OptionsViewModel()
        {
            this.Name = "Coralline XFp Hypoxia";
            this.Icon = "XFPH_ICON";
        }

        public override void Initialize()
        {
            if (this.ConfigurationService != null)
            {
                // Without a configuration service the current DefaultO2Percent is left unchanged.
                this.DefaultO2Percent = this.ConfigurationService.Get<double>(XfpHSettings.DefaultO2PercentXfpH.ToString());
            }

            base.Initialize();
        }

        public override void SaveChanges()
        {
            if (this.ConfigurationService != null)
            {
                this.ConfigurationService.Set(
                    XfpHSettings.DefaultO2PercentXfpH.ToString(),
                    DefaultO2Percent.ToString(CultureInfo.InvariantCulture),
                    string.Empty);

                // The dirty flag is cleared only when a save actually happens. Without a service
                // the page stays dirty.
                this.IsDirty = false;
                this.UpdateCommands();
            }
        }

        public override void SetDefaults()
        {
            if (this.ConfigurationService != null)
            {
                base.SetDefaults();

                this.ConfigurationService.Set(
                    XfpHSettings.DefaultO2PercentXfpH.ToString(),
                     this.ConfigurationService.GetDefault(XfpHSettings.DefaultO2PercentXfpH.ToString()),
                    string.Empty);

                // Reset this value
                this.initialized = false;

                // Rereads DefaultO2Percent from the configuration that was just reset.
                this.Initialize();
                // This is cleared after the reload so the reset value counts as saved.
                this.IsDirty = false;
                this.UpdateCommands();
            }
            else
            {
                // Without a configuration service nothing is reset, and the user is told so.
                this.DialogService.ShowMessage("Unable to Set the Defaults", "OK");
            }
        }

        public override void OnInstrumentOptionsViewModelBasePropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Only DefaultO2Percent is handled here. Other property changes are ignored.
            switch (e.Property.Name)
            {
                case "DefaultO2Percent":
                    this.RaisePropertyChanged(() => ShowWarning);
                    break;
            }
        }
    }
}
