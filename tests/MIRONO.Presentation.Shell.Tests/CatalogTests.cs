using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Infrastructure.Behaviors;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;
using Xunit.Abstractions;

namespace MIRONO.Presentation.Shell.Tests
{
    /// <summary>
    /// The program's catalog as App.OnStartup builds it (the shell's folder; this project's output holds the same
    /// assemblies), read under Mono: the parts whose types name WPF types are read from their metadata, and the
    /// assemblies they stand in are written to the test's output with the WPF types missing here.
    /// </summary>
    public class CatalogTests
    {
        private static readonly Lazy<ProgramCatalog> Program = new Lazy<ProgramCatalog>(() => new ProgramCatalog());
        private readonly ITestOutputHelper _output;

        public CatalogTests(ITestOutputHelper output) => _output = output;

        private static string Contract<T>() => AttributedModelServices.GetContractName(typeof(T));

        [Fact]
        public void TheStartFindsEveryPartTheShellAndItsViewsNeed()
        {
            ProgramCatalog catalog = Program.Value;
            foreach (var notLoaded in catalog.NotLoaded) _output.WriteLine("Not loaded under Mono, in {0}: {1}", notLoaded.Key, string.Join(", ", notLoaded.Value));

            // Every part the shell references lies in the folder the start reads.
            string shell = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../MIRONO.Presentation.Shell/MIRONO.Presentation.Shell.csproj");
            var referenced = XDocument.Load(shell).Descendants("ProjectReference").Select(r => Path.GetFileNameWithoutExtension((string)r.Attribute("Include")));
            Assert.Empty(referenced.Concat(new[] { "XFe" }).Except(catalog.Files.Select(Path.GetFileNameWithoutExtension)));

            // The modules the start initializes, the analysis views and the runtime frame.
            Assert.Equal(new[] { "PreferenceModule", "ProbeWidgetModule", "StatusWidgetModule", "TemperatureWidgetModule", "TrayWidgetModule" },
                catalog.Parts.Where(p => p.ReadByMef && p.Exports.Contains(Contract<IModule>())).Select(p => p.Type.Split('.').Last()).OrderBy(t => t));
            Assert.Equal(new[] { "Mirono.View.Screening", "Xfe.View.CellSeeding", "Xfe.View.Data", "Xfe.View.Diagnostic", "Xfe.View.OcrVsEcar", "Xfe.View.QuickView2", "Xfe.View.Summary", "Xfe.View.Titration", "Xfe.View.WellImageViewer" },
                catalog.Parts.Where(p => p.ReadByMef && p.Exports.Contains(Contract<IVisualization>())).Select(p => Path.GetFileNameWithoutExtension(p.Assembly)).OrderBy(a => a, StringComparer.Ordinal));
            Assert.Equal("Xfe.View.Runtime.dll", Assert.Single(catalog.Parts, p => p.ReadByMef && p.Exports.Contains(Contract<IRuntimeFrameViewModel>())).Assembly);
            // The runtime frame's view is a UserControl: read from its metadata here.
            Assert.Equal("Xfe.View.Runtime.dll", Assert.Single(catalog.Parts, p => p.Exports.Contains(Contract<IRuntimeFrameView>())).Assembly);
        }

        [Fact]
        public void EachContractImportedOnceHasExactlyOneExport()
        {
            ProgramCatalog catalog = Program.Value;
            // What the start adds to the container itself, and what it asks the container for.
            var exports = catalog.Parts.SelectMany(p => p.Exports).Concat(new[] { Contract<IEventAggregator>() }).ToLookup(c => c);
            var imports = catalog.Parts.SelectMany(p => p.Imports.Select(c => (Importer: p.Type, Contract: c)))
                .Concat(new[] { Contract<IConfigurationService>(), "MIRONO.Presentation.Shell.ApplicationShell", Contract<IRegionManager>(), Contract<IRegionBehaviorFactory>(), Contract<AutoPopulateExportedViewsBehavior>() }
                    .Select(c => (Importer: "MIRONO.Presentation.Shell.App", Contract: c)));

            var failures = imports.Where(i => exports[i.Contract].Count() != 1)
                // The export dialog makes this view model itself, with the analysis it shows; nothing imports it.
                .Where(i => i.Importer != "Xfe.View.AnalyzeBase.ViewModel.ExportReportGeneratorViewModel")
                .GroupBy(i => i.Contract, i => i.Importer)
                .Select(g => string.Format("{0} ({1} exports) imported by {2}", g.Key, exports[g.Key].Count(), string.Join(", ", g.Distinct()))).ToList();

            Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
        }
    }
}
