/*
 * View model that the summary view uses as its DataContext, exported through MEF with a new
 * instance per import. The constructor resolves the general summary and gives each instance a new
 * InstanceGuid. SetAssay then builds group, protocol and per-port summaries from the assay, and
 * Dispose releases them before the base. Refresh does nothing.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics.Contracts;
using CommonServiceLocator;
using MIRONO.Client.Domain.Assay.Protocol;
using Xfe.View.AnalyzeBase;
using Xfe.View.Base.ViewModel.Summary;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Summary
{
    [Export(typeof(AnalyzeSummaryViewModel))]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public class AnalyzeSummaryViewModel : AnalyzeBaseViewModel
    {
        /// <summary>
        /// Slots A to D hold the summaries for cartridge Ports[0] to Ports[3]; ports past the
        /// fourth get no slot.
        /// </summary>
        public PlatePortLocationSummary PortASummary { get; set; }

        public PlatePortLocationSummary PortBSummary { get; set; }

        public PlatePortLocationSummary PortCSummary { get; set; }

        public PlatePortLocationSummary PortDSummary { get; set; }

        public AssayGeneralSummaryViewModel AssayGeneralSummary { get; set; }

        public AssayProtocolSummaryViewModel AssayProtocolSummary { get; set; }

        public AssayGroupSummaryViewModel AssayGroupSummary { get; set; }

        #region Constructors and Destructor

        public AnalyzeSummaryViewModel()
        {
            AssayGeneralSummary = ServiceLocator.Current.GetInstance<AssayGeneralSummaryViewModel>();
            // A fresh Guid per instance; VisualizationViewModel exposes it as its own
            // InstanceGuid.
            InstanceGuid = Guid.NewGuid();
        }

        #endregion

        #region Public methods

        public override void SetAssay(IXfeAssay xfeAssay)
        {
            // The base call comes first because the lines below read Assay.
            base.SetAssay(xfeAssay);
            // The general summary object from the constructor is re-initialised, while the group
            // and protocol summaries are newly created on each call.
            AssayGeneralSummary.Initialize(Assay);
            AssayGroupSummary = new AssayGroupSummaryViewModel(Assay);
            AssayProtocolSummary = new AssayProtocolSummaryViewModel(Assay);
            // The count checks guard each index. Example: with 2 ports only A and B are assigned,
            // and C and D keep their earlier value, which is null on a first call.
            if (Assay.Cartridge.Ports.Count > 0)
                PortASummary = new PlatePortLocationSummary(Assay, Assay.Cartridge.Ports[0]);
            if (Assay.Cartridge.Ports.Count > 1)
                PortBSummary = new PlatePortLocationSummary(Assay, Assay.Cartridge.Ports[1]);
            if (Assay.Cartridge.Ports.Count > 2)
                PortCSummary = new PlatePortLocationSummary(Assay, Assay.Cartridge.Ports[2]);
            if (Assay.Cartridge.Ports.Count > 3)
                PortDSummary = new PlatePortLocationSummary(Assay, Assay.Cartridge.Ports[3]);
        }

        public override void Refresh()
        {
            //// NOT REQUIRED
        }

        /// <summary>
        /// Null-conditional calls allow slots that were never filled, and resetting each one to
        /// null makes a second Dispose skip them. The base is disposed last.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                PortASummary?.Dispose();
                PortASummary = null;
                PortBSummary?.Dispose();
                PortBSummary = null;
                PortCSummary?.Dispose();
                PortCSummary = null;
                PortDSummary?.Dispose();
                PortDSummary = null;
                AssayGeneralSummary?.Dispose();
                AssayGeneralSummary = null;
                AssayProtocolSummary?.Dispose();
                AssayProtocolSummary = null;
                AssayGroupSummary?.Dispose();
                AssayGroupSummary = null;

                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion
    }
}
