/*
 * Runs the same add, list, edit and save pattern for the media, cell line and pretreatment list
 * view models. Each test adds an element through the New* fields and checks the single listed row
 * and the single stored element. It then edits one column, saves, and checks that the edited field
 * and an untouched field both reach the catalog. The generic Saved reads back the elements of one
 * type.
 */
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain.Library;
using MIRONO.Modules.Library.ViewModel;
using Xfe.Services.Configuration.Tests;
using Xunit;

namespace MIRONO.Modules.Library.Tests
{
    /// <summary>The media, cell line and pretreatment libraries: each list view model over the catalog service.</summary>
    public class OtherLibrariesTests
    {
        public OtherLibrariesTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        /// <summary>
        /// This works like the compound version but for any BaseDataModel type; the catalog's
        /// callback adds each stored element of type T.
        /// </summary>
        private static List<T> Saved<T>(LibraryProgram program) where T : BaseDataModel
        {
            var elements = new List<T>();
            program.Catalog.Get<T>(elements.Add);
            return elements;
        }

        [Fact]
        public void AMediumAdded_IsListedAndSaved_AndItsEditsAreSaved()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new LibraryProgram())
                {
                    var library = program.ViewModel<MediaLibraryListViewModel>();
                    library.NewName = "DMEM";
                    library.NewDescription = "DMEM pH 7.4";
                    library.NewSupplements = "Glucose";
                    library.NewBufferFactor = 2.5m;
                    library.AddCommand.Execute(null);

                    Assert.Equal("DMEM", library.LibraryItems.Rows.Cast<System.Data.DataRow>().Single()["Name"]);
                    // NewBufferFactor is stored as the decimal BufferFactor.
                    Assert.Equal(2.5m, Saved<XFeMedia>(program).Single().BufferFactor);

                    library.LibraryItems.Rows[0]["Supplements"] = "Pyruvate";
                    library.SaveCommand.Execute(null);

                    XFeMedia saved = Saved<XFeMedia>(program).Single();
                    Assert.Equal("Pyruvate", saved.Supplements);
                    // NewDescription is stored as MediumName, while the row's Name column holds
                    // NewName.
                    Assert.Equal("DMEM pH 7.4", saved.MediumName);
                }
            });
        }

        [Fact]
        public void ACellLineAdded_IsListedAndSaved_AndItsEditsAreSaved()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new LibraryProgram())
                {
                    var library = program.ViewModel<CellLineLibraryListViewModel>();
                    // The row's Name comes from NewCellLineName, while NewCellLineType is stored
                    // as CellLineName and NewSeedingDensity as Seeding.
                    library.NewCellLineName = "HepG2";
                    library.NewCellLineType = "Hepatocyte";
                    library.NewSeedingDensity = 20000m;
                    library.AddCommand.Execute(null);

                    Assert.Equal("HepG2", library.LibraryItems.Rows.Cast<System.Data.DataRow>().Single()["Name"]);
                    Assert.Equal(20000m, Saved<CellLine>(program).Single().Seeding);

                    // Source was not set when the cell line was added, yet the column can still be
                    // edited and saved.
                    library.LibraryItems.Rows[0]["Source"] = "ATCC";
                    library.SaveCommand.Execute(null);

                    CellLine saved = Saved<CellLine>(program).Single();
                    Assert.Equal("ATCC", saved.Source);
                    Assert.Equal("Hepatocyte", saved.CellLineName);
                }
            });
        }

        [Fact]
        public void APretreatmentAdded_IsListedAndSaved_AndItsEditsAreSaved()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new LibraryProgram())
                {
                    var library = program.ViewModel<PretreatmentLibraryListViewModel>();
                    library.NewName = "Etomoxir";
                    library.NewDescription = "CPT1 inhibitor";
                    library.NewConcentration = 4;
                    library.NewConcentrationUnit = "µM";
                    library.AddCommand.Execute(null);

                    Assert.Equal("Etomoxir", library.LibraryItems.Rows.Cast<System.Data.DataRow>().Single()["Name"]);
                    // NewConcentration is stored as Concentration, and NewDescription is stored as
                    // Details.
                    Assert.Equal(4, Saved<Pretreatment>(program).Single().Concentration);

                    library.LibraryItems.Rows[0]["Solvent"] = "Water";
                    library.SaveCommand.Execute(null);

                    Pretreatment saved = Saved<Pretreatment>(program).Single();
                    Assert.Equal("Water", saved.Solvent);
                    Assert.Equal("CPT1 inhibitor", saved.Details);
                }
            });
        }
    }
}
