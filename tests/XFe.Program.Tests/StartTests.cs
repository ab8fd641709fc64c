/*
 * Composes the whole program through TheProgram and checks what its start creates. It expects the
 * named services, exactly five widget view models by type name, five modules and nine
 * visualizations. It also requires that every export from the three design and property-pane
 * assemblies can be instantiated from the container.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.ComponentModel.Composition.ReflectionModel;
using System.Linq;
using Microsoft.Practices.Prism.Modularity;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>The program composed from its folder as its start composes it, on a fresh configuration.</summary>
    public class StartTests
    {
        [Fact]
        public void TheStartCreatesEveryServiceWidgetModuleDesignPartAndAnalysisView() => TheProgram.Run(CreatesEverything);

        private static void CreatesEverything()
        {
            // The returned container is used below to count exports and to walk the catalog.
            CompositionContainer container = TheProgram.Start();
            Assert.NotNull(TheProgram.Get<IXFEServiceProxy>());
            Assert.NotNull(TheProgram.Get<IXfeFileManager>());
            Assert.NotNull(TheProgram.Get<IXfeExportService>());
            Assert.NotNull(TheProgram.Get<IXfeContentService>());
            Assert.NotNull(TheProgram.Get<ITestServiceProvider>());
            // Names are sorted before comparing, so discovery order does not matter.
            Assert.Equal(new[] { "HeaterWidgetViewModel", "ProbeWidgetViewModel", "StatusWidgetViewModel", "TemperatureWidgetViewModel", "TrayWidgetViewModel" },
                TheProgram.Widgets.Select(w => w.GetType().Name).OrderBy(n => n));
            Assert.Equal(5, container.GetExportedValues<IModule>().Count());
            Assert.Equal(9, container.GetExportedValues<IVisualization>().Count());

            // The design frames and every part of the design and property-pane assemblies.
            Assert.NotNull(TheProgram.Get<IDesignFrameViewModel>());
            Assert.NotNull(TheProgram.Get<IQCAssayDesignFrameViewModel>());
            // Flattens the catalog into part and export pairs, keeping only parts whose type comes
            // from one of the three assemblies, matched by simple name.
            var designParts = container.Catalog.Parts.AsEnumerable().SelectMany(p => p.ExportDefinitions.Select(e => (Part: p, Export: e)))
                .Where(x => new[] { "Xfe.View.Base", "Xfe.View.Design", "Xfe.View.PropertyPanes" }.Contains(ReflectionModelServices.GetPartType(x.Part).Value.Assembly.GetName().Name))
                .ToList();
            Assert.NotEmpty(designParts);
            foreach (var part in designParts)
            {
                // Rebuilds an import from each export's contract name and type identity.
                // ZeroOrMore keeps several matches from throwing, the exact export is picked by
                // definition equality, and reading Value forces creation, so a part that cannot be
                // built throws here.
                Assert.NotNull(container.GetExports(new ContractBasedImportDefinition(part.Export.ContractName, (string)part.Export.Metadata[CompositionConstants.ExportTypeIdentityMetadataName],
                    null, ImportCardinality.ZeroOrMore, false, false, CreationPolicy.Any)).Single(e => e.Definition == part.Export).Value);
            }
        }
    }
}
