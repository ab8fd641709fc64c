/*
 * Provides the options page for the hypoxia analyzer, adding a default O2 percentage to the base
 * instrument options. Initialize loads DefaultO2Percent from configuration before the base
 * initialization runs. SaveChanges writes it back after the base save. SetDefaults restores the
 * registered default and reruns Initialize so the page shows it at once. Dirty tracking decides
 * which commands are enabled: OnPropertyValueChanged marks the page dirty once it is initialized,
 * and CanSave and CanCancel both require a dirty page. A change to DefaultO2Percent also re-raises
 * ShowWarning.
 */
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq.Expressions;
using System.Windows;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Options;
using MIRONO.Infrastructure.Helpers;

using XfeInstrumentBase.ViewModels;

namespace Xfe.Instruments.Xfe96h.ViewModels
{
    [Export( typeof( IInstrumentOptionsPart ) )]
    [PartCreationPolicy( CreationPolicy.NonShared )]
    [ExportOrderMap( "3" )]
    public class Xfe96hOptionsViewModel : InstrumentOptionsViewModelBase, IInstrumentOptionsPart, IXfe96HOptions
    {
        #region Properties

        /// <summary>
        /// This matches the suffix of the configuration part; FixDefaults there uses literal keys
        /// ending in 96h.
        /// </summary>
        protected override string DeviceSuffix
        {
            get { return "96h"; }
        }

        public string Description
        {
            get { return "Corvane XFe96 Analyzer installed in a Hypoxia Chamber"; }
        }

        public string Tooltip
        {
            get { return
@"XFe96 Analyzer simultaneously measures oxygen consumption
rate (OCR), and extracellular acidification rate (ECAR)";
            }
        }

        public override bool ShowWarning
        {
            get
            {
                // This is the same threshold check as the hypoxia assay setting, applied to the
                // default percentage instead of an assay's target.
                return DefaultO2Percent < ConfigurationService.Get<double>( Xfe96hSettings.MinimumSupportedOxygen96h.ToString() );
            }
        }

        #endregion Properties

        #region Methods

        #region Commands

        public override bool CanSave(object arg)
        {
            // Save is enabled only when something has been edited and the base also allows it.
            if ( IsDirty && base.CanSave( arg ) )
            {
                return true;
            }
            return false;
        }

        public override bool CanCancel(object arg)
        {
            // Cancel follows the same rule, so an untouched page offers neither command.
            if ( base.CanCancel( arg ) && IsDirty )
            {
                return true;
            }
            return false;
        }

        #endregion Commands

        #region Constructors

        public string Header
        {
            get
            {
                return "Corvane XFe96 Hypoxia";
            }
        }

        public Xfe96hOptionsViewModel()
        {
            Icon = "XFE96H_ICON";
            Name    = "Corvane XFe96 Hypoxia";
            Id      = AppAndInstrumentLocator.Xfe96HGuid;
        }

        public override void Initialize()
        {
            // Without a configuration service, DefaultO2Percent keeps its current value, but the
            // base initialization still runs.
            if ( ConfigurationService != null )
            {
                DefaultO2Percent = ConfigurationService.Get<double>( Xfe96hSettings.DefaultO2Percent96h.ToString() );
            }
            base.Initialize();
        }

        #endregion Constructors

        public override void SetDefaults()
        {
            if ( ConfigurationService != null )
            {
                base.SetDefaults();
                // The registered default is written back as the current value, so the Initialize
                // call below reads it.
                ConfigurationService.Set( Xfe96hSettings.DefaultO2Percent96h.ToString(), ConfigurationService.GetDefault( Xfe96hSettings.DefaultO2Percent96h.ToString() ), "" );
                // While initialized is false, OnPropertyValueChanged ignores changes, so reloading
                // the values does not mark the page dirty.
                initialized = false;
                Initialize();

                // setting the defaults just sets the config file, not the GUI
                // since we would rather not have the user quit and run again to see changes
                // we manually set the GUI items here

                IsDirty     = false;
                // Clearing IsDirty before refreshing the commands disables Save and Cancel after a
                // reset.
                UpdateCommands();
            }
            else
            {
                // Without a configuration service, nothing is reset and the user is told.
                DialogService.ShowMessage( "Unable to Set the Defaults", "OK" );
            }
        }

        public override void SaveChanges()
        {
            if ( ConfigurationService != null )
            {
                base.SaveChanges();

                // Invariant culture keeps the stored text locale-independent: 5.5 is written as
                // "5.5", never "5,5".
                ConfigurationService.Set( Xfe96hSettings.DefaultO2Percent96h.ToString(), DefaultO2Percent.ToString( CultureInfo.InvariantCulture ), "" );
                IsDirty = false;
                UpdateCommands();
            }
        }

        public override void OnInstrumentOptionsViewModelBasePropertyChanged(DependencyPropertyChangedEventArgs e)
        {
           // ShowWarning is computed from DefaultO2Percent, so bindings must be told when it
           // changes.
           if( e.Property.Name == "DefaultO2Percent" )
           {
                RaisePropertyChanged(() => ShowWarning);
           }
        }

        /// <summary>
        /// This is a static dependency-property callback. It does nothing until the page is
        /// initialized. After that it sets IsDirty on the first change and refreshes the commands
        /// on every change.
        /// </summary>
        static void OnPropertyValueChanged( DependencyObject o, DependencyPropertyChangedEventArgs e )
        {
            var handler = o as Xfe96hOptionsViewModel;
            if ( handler.initialized )
            {
                if ( !handler.IsDirty )
                {
                    handler.IsDirty = true;

                }
                handler.UpdateCommands();
            }
        }
        #endregion Methods

        /// <summary>
        /// The explicit interface member exposes the icon key set in the constructor,
        /// "XFE96H_ICON".
        /// </summary>
        string IInstrumentOptionsPart.Icon
        {
            get { return Icon; }
        }
    }
}
