/*
 * Supplies the options page entry for the 24P instrument, taking its name, icon, id, description
 * and tooltip from the Xfe24P constants. Save and Cancel are enabled only after an edit has marked
 * the model dirty and the base class also allows the action.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Options;
using MIRONO.Infrastructure.Interfaces.Services;
using XfeInstrumentBase.ViewModels;

namespace Xfe.Instruments.Xfe24P.ViewModels
{
    /// <summary>
    /// MEF builds this part as an IInstrumentOptionsPart, and the NonShared policy gives each
    /// import its own new instance.
    /// </summary>
    [Export(typeof(IInstrumentOptionsPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("8")]
    internal class Xfe24POptionsViewModel : InstrumentOptionsViewModelBase, IInstrumentOptionsPart, IXfe24POptions
    {
        /// <summary>
        /// Same suffix text as Xfe24P.Suffix, written out here as a literal.
        /// </summary>
        protected override string DeviceSuffix { get { return "24P"; } }

        public string Description { get { return Xfe24P.InstrumentDescription; } }
        public string Tooltip { get { return Xfe24P.InstrumentTooltip; } }

        public override bool WarnOnMaxMeasurement => true;

        // @Override
        public override bool CanSave(object arg)
        {
            // IsDirty is tested first, so the base check runs only when there are unsaved edits.
            if (IsDirty && base.CanSave(arg))
            {
                return true;
            }
            return false;
        }

        // @Override
        public override bool CanCancel(object arg)
        {
            if (base.CanCancel(arg) && IsDirty)
            {
                return true;
            }
            return false;
        }

        public string Header { get { return Xfe24P.InstrumentName; } }

        public Xfe24POptionsViewModel()
        {
            Name = Xfe24P.InstrumentName;
            Icon = Xfe24P.InstrumentIcon;
            Id = AppAndInstrumentLocator.Xfe24PGuid;
        }

        /// <summary>
        /// Ignores changes until the model is initialized, then sets IsDirty once and refreshes
        /// command state so Save and Cancel are re-evaluated.
        /// </summary>
        private static void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = o as Xfe24POptionsViewModel;
            if (viewModel.initialized)
            {
                if (!viewModel.IsDirty)
                {
                    viewModel.IsDirty = true;
                }
                viewModel.UpdateCommands();
            }
        }

        /// <summary>
        /// The interface reads the Icon value the constructor assigned on the base class.
        /// </summary>
        string IInstrumentOptionsPart.Icon { get { return base.Icon; } }
    }
}
