using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using CommonServiceLocator;
using Microsoft.Practices.Prism.MefExtensions;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xfe.View.AnalyzeBase.Tests;
using Xfe.View.Base.ViewModel.Summary;
using Xunit;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Xfe.View.Summary.Tests
{
    /// <summary>
    /// The test assay (background group 1, sample group 2, a measurement then an injection from
    /// port A) opened in the summary view as the analysis frame opens it: taken from the program's
    /// container, given the assay, initialized.
    /// </summary>
    public class SummaryTests
    {
        private readonly CompositionContainer container;

        public SummaryTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            var program = AnalysisProgram.Start();
            container = new CompositionContainer(new TypeCatalog(
                typeof(VisualizationViewModel), typeof(AnalyzeSummaryViewModel), typeof(GeneralSummary)), program.Container);
            // The summaries' services: the program's file manager and instrument proxy, unused here.
            var batch = new CompositionBatch();
            batch.AddExportedValue(Mock.Of<IXfeFileManager>());
            batch.AddExportedValue(Mock.Of<IXFEServiceProxy>());
            container.Compose(batch);
            // The program has one container, which the service locator serves.
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(container));
        }

        private VisualizationViewModel Open(XfeAssay assay, VisualizationViewModel view = null)
        {
            view = view ?? container.GetExportedValue<VisualizationViewModel>();
            OnUi(() =>
            {
                view.SetAssay(assay);
                view.InitializeView(null, string.Empty, 1);
            });
            return view;
        }

        /// <summary>The test assay with a cartridge of two ports, A (with the injection) and B.</summary>
        private static XfeAssay NewSummaryAssay()
        {
            XfeAssay assay = NewAssay();
            assay.Cartridge.Ports.Add(new PortInfo { PortLocation = PortLocations.A, PortVolume = 20 });
            assay.Cartridge.Ports.Add(new PortInfo { PortLocation = PortLocations.B });
            return assay;
        }

        [Fact]
        public void TheSummaryShowsTheGeneralInformationGroupsProtocolAndPortsOfTheOpenedAssay()
        {
            XfeAssay assay = NewSummaryAssay();
            assay.ProjectName = "Mito stress";
            assay.PrincipalInvestigator = "R. Cole";

            var view = Open(assay);
            AnalyzeSummaryViewModel summary = view.VM;

            Assert.Same(summary, view.ViewModel);
            Assert.Equal("Summary", view.Name);
            Assert.Equal(summary.InstanceGuid, view.InstanceGuid);
            Assert.Equal("Mito stress", summary.AssayGeneralSummary.ProjectName);
            Assert.Equal("R. Cole", summary.AssayGeneralSummary.PrincipalInvestigator);
            Assert.Equal(new[] { "Background", "Sample" }, summary.AssayGroupSummary.Groups.Select(g => g.GroupName));
            Assert.Equal(new[] { "Baseline", "Injection" }, summary.AssayProtocolSummary.Commands.Select(c => c.InstructionName));
            Assert.Equal(20m, summary.PortASummary.PortVolume);
            Assert.Null(summary.PortBSummary.PortVolume);
            // Only the ports the cartridge has get a summary.
            Assert.Null(summary.PortCSummary);
            Assert.Null(summary.PortDSummary);
        }

        [Fact]
        public void EachSummaryViewHasItsOwnViewModel()
        {
            var first = Open(NewSummaryAssay());
            var second = Open(NewSummaryAssay());

            Assert.NotSame(first.VM, second.VM);
            Assert.NotEqual(first.InstanceGuid, second.InstanceGuid);
        }

        [Fact]
        public void ASavedSummaryReopensUnderItsName()
        {
            var view = Open(NewSummaryAssay());
            view.Name = "Notes of run 3";
            string data = view.Serialize();

            var again = container.GetExportedValue<VisualizationViewModel>();
            again.Deserialize(again.ViewId, data);

            Assert.Equal("Notes of run 3", again.Name);
        }

        [Fact]
        public void ASummarySavedBeforeVersion2IsReadAndSavedAgainInTheNewForm()
        {
            var old = new Xfe.View.AnalyzeBase.Data.PreV2Data.SummaryView { ViewId = PreV2Views.SummaryId, Name = "Old notes" };
            var view = container.GetExportedValue<VisualizationViewModel>();

            view.Deserialize(view.OldViewId, old.Serialize<Xfe.View.AnalyzeBase.Data.PreV2Data.SummaryView>());
            var saved = Xfe.View.AnalyzeBase.Data.VisualizationBase.Deserialize<SummaryView>(view.Serialize());

            Assert.Equal(new Guid("F334855E-19DF-4D24-83BA-76D8B9CFA01E"), saved.ViewId);
            Assert.Equal("Old notes", saved.Name);
        }

        [Fact]
        public void EmptySessionDataLeavesTheSummaryAsItIs()
        {
            var view = container.GetExportedValue<VisualizationViewModel>();

            view.Deserialize(view.ViewId, " ");

            Assert.Equal("Summary", view.Name);
        }

        [Fact]
        public void ClosingTheSummaryDisposesEverySummaryItMade()
        {
            var view = Open(NewSummaryAssay());
            AnalyzeSummaryViewModel summary = view.VM;

            OnUi(() => summary.Dispose());

            Assert.Null(summary.AssayGeneralSummary);
            Assert.Null(summary.AssayGroupSummary);
            Assert.Null(summary.AssayProtocolSummary);
            Assert.Null(summary.PortASummary);
            Assert.Null(summary.PortBSummary);
        }
    }

    /// <summary>
    /// The general summary as the program exports it, but for its notes: under Mono the Windows
    /// Forms text box that turns the data QC notes into RTF needs an X display, so the assay is
    /// taken as AssayBaseViewModel takes it and the fields are raised as Refresh raises them.
    /// </summary>
    [Export(typeof(AssayGeneralSummaryViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class GeneralSummary : AssayGeneralSummaryViewModel
    {
        public override void Initialize(IXfeAssay xfeAssay)
        {
            Assay = xfeAssay as XfeAssay;
            Refresh();
        }
    }
}
