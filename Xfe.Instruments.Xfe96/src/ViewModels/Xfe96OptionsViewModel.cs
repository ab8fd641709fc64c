/*
 * Provides the XFe96 page of the instrument options through MEF: each import gets a new instance,
 * and the page sorts under the order key "2". Name, Icon, Description and Tooltip come from the
 * constants on the Xfe96 instrument class, so the page and the instrument report the same text.
 * Save and Cancel depend on the base class's answer and on the page being dirty.
 */
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Options;
using MIRONO.Infrastructure;
using XfeInstrumentBase.ViewModels;

namespace Xfe.Instruments.Xfe96.ViewModels
{
    [Export(typeof(IInstrumentOptionsPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("2")]
    public class Xfe96OptionsViewModel : InstrumentOptionsViewModelBase, IInstrumentOptionsPart, IXfe96Options
    {
        /// <summary>
        /// Returns the same Suffix constant as the instrument and its configuration class, so all
        /// three use one device suffix.
        /// </summary>
        protected override string DeviceSuffix { get { return Xfe.Instruments.Xfe96.Xfe96.Suffix; } }

        public string Description
        {
            get
            {
                return Xfe.Instruments.Xfe96.Xfe96.InstrumentDescription;
            }
        }

        public string Tooltip
        {
            get { return Xfe.Instruments.Xfe96.Xfe96.InstrumentTooltip; }
        }
        /// <summary>
        /// Both conditions must hold, so a page with no edits reports false even when the base
        /// class would allow saving; CanCancel below applies the same rule.
        /// </summary>
        public override bool CanSave(object arg)
        {
            if (IsDirty && base.CanSave(arg))
                return true;
            else
                return false;
        }
        public override bool CanCancel(object arg)
        {
            if (base.CanCancel(arg) && IsDirty)
                return true;
            else
                return false;
        }
        public string Header
        {
            get
            {
                return "XFe96";
            }
        }

        /// <summary>
        /// Icon and Name are set once here. The explicit IInstrumentOptionsPart.Icon returns this
        /// stored value, and Id is the same Guid that Xfe96.Id reports.
        /// </summary>
        public Xfe96OptionsViewModel()
            : base()
        {
            Icon = Xfe.Instruments.Xfe96.Xfe96.InstrumentIcon;
            Name = Xfe.Instruments.Xfe96.Xfe96.InstrumentName;

            Id = AppAndInstrumentLocator.Xfe96Guid;
        }

        private static void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var instrument = (o as Xfe96OptionsViewModel);
            if (instrument.initialized)
            {
                if (!instrument.IsDirty)
                    instrument.IsDirty = true;
                instrument.UpdateCommands();
            }
        }

        #region Implementation of IInstrumentOptionsPart

        string IInstrumentOptionsPart.Icon
        {
            get { return Icon; }
        }

        #endregion

    }


}
