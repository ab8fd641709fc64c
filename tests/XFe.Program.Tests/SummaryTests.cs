using System;
using System.Linq;
using System.Runtime.CompilerServices;
using CommonServiceLocator;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Interfaces;
using Xfe.Services.Export.Tests;
using Xfe.View.Summary;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>The analysis Summary view of a run assay, from the program's start (its notes go through Windows Forms: run under xvfb-run).</summary>
    public class SummaryTests
    {
        [Fact]
        public void TheSummaryViewShowsTheGroupsMeasurementsAndNotesOfARunAssay() => TheProgram.Run(ShowsTheSummary);

        private static void ShowsTheSummary()
        {
            TheProgram.Start();
            Shows();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Shows()
        {
            // A run assay with its measurements (two cycles of five ticks) and the note the data QC pane keeps.
            XfeAssay assay = TestAssay.Make();
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", 2, TimeSpan.FromMinutes(3), TimeSpan.Zero, TimeSpan.FromMinutes(5));
            assay.DataQCNotes = "Well A01 excluded";

            // As the analysis frame adds its default views (AnalyzeFrameViewModelBase.AddVisualization): a new one of the
            // program's Summary visualization by its type, its (empty) session data read, then the assay.
            IVisualization available = TheProgram.Container.GetExportedValues<IVisualization>().Single(v => v is VisualizationViewModel);
            var view = (VisualizationViewModel)ServiceLocator.Current.GetInstance(available.GetType());
            view.Deserialize(view.ViewId, string.Empty);
            view.SetAssay(assay);

            AnalyzeSummaryViewModel summary = view.VM;
            Assert.Equal("Flux", summary.AssayGeneralSummary.ProjectName);
            // The data QC notes follow the assay's notes as rich text.
            Assert.StartsWith(@"{\rtf", summary.AssayGeneralSummary.AssayNotes);
            Assert.Contains("Well A01 excluded", summary.AssayGeneralSummary.AssayNotes);
            Assert.Equal(new[] { "B Background", "1 Control", "2 Treated" }, summary.AssayGroupSummary.Groups.Select(g => g.GroupNumber + " " + g.GroupName));
            Assert.Equal(new[] { "B", "1", "1", "1", "2", "2", "2", "2" }, summary.AssayGroupSummary.Wells.Select(w => w.GroupNumber));
            Assert.Equal(8, summary.AssayGroupSummary.RowCount * summary.AssayGroupSummary.ColumnCount);
            Assert.Equal(new[] { "Mix: 00:03:00", "Wait: 00:00:00", "Measure: 00:05:00", "Mix: 00:03:00", "Wait: 00:00:00", "Measure: 00:05:00" },
                summary.AssayProtocolSummary.Commands.Single(c => c.InstructionName == "Baseline").Commands.Select(c => c.CommandName));
        }
    }
}
