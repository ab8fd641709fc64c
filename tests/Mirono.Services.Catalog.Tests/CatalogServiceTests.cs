/*
 * Exercises the catalog data service as composed from its assembly, each test inside
 * ComposedProgram.RunInstalled with the program disposed at the end. One test saves a compound,
 * lists it through the Get callback, checks Exist and deletes it by name. The other saves a
 * medium, exports the catalog to a zip archive, deletes the medium and imports the archive,
 * expecting the medium back as the only entry.
 */
using System.Collections.Generic;
using System.IO;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Interfaces.Services;
using Mirono.Services.Catalog;
using Xfe.Services.Configuration.Tests;
using Xunit;

namespace Mirono.Services.Catalog.Tests
{
    public class CatalogServiceTests
    {
        [Fact]
        public void ACompoundAddedToTheLibraryIsListedAndDeleted()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (ComposedProgram program = new ComposedProgram(typeof(CatalogService).Assembly))
                {
                    ICatalogDataService catalog = program.Get<ICatalogDataService>();
                    catalog.Save<Compound>(new Compound { Name = "Oligomycin" });

                    List<string> names = new List<string>();
                    // Get reports each stored item through the callback, so the list ends up
                    // holding every compound name in the library.
                    catalog.Get<Compound>(c => names.Add(c.Name));
                    Assert.Equal(new[] { "Oligomycin" }, names);
                    // Exist is handed a fresh object that only shares the name, so the match
                    // cannot rest on the saved instance itself.
                    Assert.True(catalog.Exist<Compound>(new Compound { Name = "Oligomycin" }));

                    // Delete takes only the name, and the Exist check that follows shows the
                    // compound is gone.
                    catalog.Delete<Compound>("Oligomycin");
                    Assert.False(catalog.Exist<Compound>(new Compound { Name = "Oligomycin" }));
                }
            });
        }

        [Fact]
        public void AnExportedCatalogIsImportedBack()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (ComposedProgram program = new ComposedProgram(typeof(CatalogService).Assembly))
                {
                    ICatalogDataService catalog = program.Get<ICatalogDataService>();
                    catalog.Save<XFeMedia>(new XFeMedia { Name = "DMEM" });
                    // A random name in the temp folder keeps runs apart; the archive is deleted at
                    // the end only if the assertion passes.
                    string archive = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
                    catalog.ExportContentCatalog(archive);
                    // Because the medium is deleted after the export, the import is the only way
                    // it can come back.
                    catalog.Delete<XFeMedia>("DMEM");

                    catalog.ImportContentCatalog(archive);

                    List<string> names = new List<string>();
                    catalog.Get<XFeMedia>(m => names.Add(m.Name));
                    // Exactly one DMEM is expected, so the import brings the medium back once
                    // rather than adding a copy.
                    Assert.Equal(new[] { "DMEM" }, names);
                    File.Delete(archive);
                }
            });
        }
    }
}
