/*
 * Supplies the options page entry for the XF HS Mini instrument, exported through MEF with a new
 * instance per import and order key "4". The constructor sets the display name, icon key and
 * instrument Id, and fixed strings give the description, tooltip and header.
 */
using System.ComponentModel.Composition;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Options;
using XfeInstrumentBase.ViewModels;

namespace Xfe.Instruments.XFp.ViewModels
{
    [Export(typeof(IInstrumentOptionsPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("4")]
    public class XFpOptionsViewModel : InstrumentOptionsViewModelBase, IInstrumentOptionsPart, IXfpOptions
    {
        protected override string DeviceSuffix => "PE";

        public string Description
        {
            get
            {
                return "XF HS Mini Extracellular Flux Analyzer";
            }
        }

        public string Tooltip
        {
            get
            {
                return "XF HS Mini Analyzer simultaneously measures oxygen consumption" +
                    "\nrate (OCR), and extracellular acidification rate (ECAR)";
            }
        }
        public override bool WarnOnMaxMeasurement => true;

        /// <summary>
        /// Needs both unsaved changes and the base class's approval; an unchanged page can't be
        /// saved even when the base allows it.
        /// </summary>
        public override bool CanSave(object arg)
        {
            if (IsDirty && base.CanSave(arg)) return true;
            return false;
        }

        /// <summary>
        /// Same rule as CanSave: nothing to cancel until the page is dirty.
        /// </summary>
        public override bool CanCancel(object arg)
        {
            if (base.CanCancel(arg) && IsDirty) return true;
            return false;
        }

        public string Header => "XF HS Mini";

        public XFpOptionsViewModel()
        {
            Name = "XF HS Mini";
            Icon = "XFP_ICON";
            this.Id = AppAndInstrumentLocator.XfpGuid;
        }
        /// <summary>
        /// The explicit interface member returns the Icon value the constructor set.
        /// </summary>
        string IInstrumentOptionsPart.Icon => Icon;
    }
}
