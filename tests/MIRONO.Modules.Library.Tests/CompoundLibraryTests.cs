/*
 * Tests the compound list view model over a LibraryProgram's catalog service. Each test runs in an
 * installed program and may store one compound with SaveFccp first. It then creates the view
 * model, whose LibraryItems table loads whatever the catalog holds. Edits are made straight on the
 * DataTable rows, which makes the view model dirty. The Add, Save and Cancel commands then act on
 * the catalog, and Saved reads it back for comparison, while the dialog and security mocks shape
 * warnings and permissions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Library;
using MIRONO.Modules.Library.ViewModel;
using Moq;
using Xfe.Services.Configuration.Tests;
using Xunit;

namespace MIRONO.Modules.Library.Tests
{
    /// <summary>The compound library: its list view model over the catalog service.</summary>
    public class CompoundLibraryTests
    {
        public CompoundLibraryTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        /// <summary>
        /// Get calls the callback once for each stored compound, so the list ends up holding the
        /// whole catalog and is empty when the catalog is empty.
        /// </summary>
        internal static List<Compound> Saved(LibraryProgram program)
        {
            var compounds = new List<Compound>();
            program.Catalog.Get<Compound>(compounds.Add);
            return compounds;
        }

        /// <summary>
        /// Solvent "Water" and concentration 2 are the values that later tests expect to survive a
        /// cancel and an edit to a different column.
        /// </summary>
        private static void SaveFccp(LibraryProgram program) =>
            program.Catalog.Save<Compound>(new Compound { Name = "FCCP", CompoundName = "FCCP", WorkingConcentration = 2, WorkingUnitMeasure = "µM", Solvent = "Water" });

        [Fact]
        public void ACompoundAdded_IsListed_AndSavedInTheCatalog()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new LibraryProgram())
                {
                    var library = program.ViewModel<CompoundLibraryListViewModel>();
                    library.NewName = "Oligomycin";
                    library.NewCompoundName = "Oligomycin A";
                    library.NewPortConcentration = 1.5;
                    library.NewPortConcentrationUnits = "µM";
                    library.NewSolvent = "DMSO";
                    library.NewSolventPercentage = 0.1m;
                    Assert.True(library.AddCommand.CanExecute(null));
                    library.AddCommand.Execute(null);

                    // The row's Name comes from NewName, not from NewCompoundName. After Add the
                    // form is cleared, shown by NewName being null, and the view model is left
                    // clean.
                    Assert.Equal(new object[] { "Oligomycin" }, library.LibraryItems.Rows.Cast<DataRow>().Select(r => r["Name"]));
                    Assert.False(library.IsDirty);
                    Assert.Null(library.NewName);
                    Assert.Equal(new[] { "mM", "µM", "nM", "pM", "µg/ml" }, library.PortConcentrationUnits);

                    // NewPortConcentration and its units are stored as WorkingConcentration and
                    // WorkingUnitMeasure.
                    Compound saved = Saved(program).Single();
                    Assert.Equal("Oligomycin A", saved.CompoundName);
                    Assert.Equal(1.5, saved.WorkingConcentration);
                    Assert.Equal("µM", saved.WorkingUnitMeasure);
                    Assert.Equal(0.1m, saved.SolventPercentage);
                }
            });
        }

        [Fact]
        public void ACompoundWithoutName_IsNotAdded()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new LibraryProgram())
                {
                    var library = program.ViewModel<CompoundLibraryListViewModel>();
                    library.NewSolvent = "DMSO";
                    // Only a solvent is set and no name; the command runs without checking
                    // CanExecute, yet nothing reaches the catalog.
                    library.AddCommand.Execute(null);

                    Assert.Empty(Saved(program));
                }
            });
        }

        [Fact]
        public void AnEditedCompound_IsSavedOnSave()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new LibraryProgram())
                {
                    SaveFccp(program);
                    // The view model is created after the seed, so FCCP is row 0 of the table.
                    var library = program.ViewModel<CompoundLibraryListViewModel>();
                    library.LibraryItems.Rows[0]["Solvent"] = "DMSO";
                    Assert.True(library.IsDirty);
                    Assert.True(library.SaveCommand.CanExecute(null));
                    library.SaveCommand.Execute(null);
                    Assert.False(library.IsDirty);

                    Compound saved = Saved(program).Single();
                    Assert.Equal("DMSO", saved.Solvent);
                    // Columns that were not edited keep their stored values, here 2.
                    Assert.Equal(2, saved.WorkingConcentration);
                }
            });
        }

        [Fact]
        public void ADeletedCompound_IsRemovedFromTheCatalogOnSave()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new LibraryProgram())
                {
                    SaveFccp(program);
                    var library = program.ViewModel<CompoundLibraryListViewModel>();
                    // DataRow.Delete only marks the row, and it stays in Rows until the changes
                    // are accepted; a count of 0 after Save shows that Save removed it and
                    // accepted the table.
                    library.LibraryItems.Rows[0].Delete();
                    library.SaveCommand.Execute(null);
                    Assert.Equal(0, library.LibraryItems.Rows.Count);

                    Assert.Empty(Saved(program));
                }
            });
        }

        [Fact]
        public void CancelledEdits_AreDropped()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new LibraryProgram())
                {
                    SaveFccp(program);
                    var library = program.ViewModel<CompoundLibraryListViewModel>();
                    // Cancel stays disabled until a row is edited.
                    Assert.False(library.CancelCommand.CanExecute(null));
                    library.LibraryItems.Rows[0]["Solvent"] = "DMSO";
                    Assert.True(library.CancelCommand.CanExecute(null));
                    library.CancelCommand.Execute(null);

                    Assert.Equal("Water", library.LibraryItems.Rows[0]["Solvent"]);
                    Assert.False(library.IsDirty);

                    // Cancel restores the table row, and the catalog never received the edit.
                    Assert.Equal("Water", Saved(program).Single().Solvent);
                }
            });
        }

        [Fact]
        public void ANameAlreadyInTheCatalog_IsRefusedWithAWarning()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new LibraryProgram())
                {
                    SaveFccp(program);
                    var library = program.ViewModel<CompoundLibraryListViewModel>();

                    // The check returns true for a stored name and false otherwise; the verifies
                    // show that only the stored name led to a warning, titled "Compound catalog"
                    // with an "Ok" button.
                    Assert.True(library.CheckIfNameExistInCatalog("FCCP"));
                    Assert.False(library.CheckIfNameExistInCatalog("Rotenone"));

                    StandIns.Dialogs.Verify(d => d.ShowWarning("Compound catalog", It.Is<string>(m => m.Contains("FCCP")), "Ok"), Times.Once);
                    StandIns.Dialogs.Verify(d => d.ShowWarning(It.IsAny<string>(), It.Is<string>(m => m.Contains("Rotenone")), It.IsAny<string>()), Times.Never);
                }
            });
        }

        [Fact]
        public void WithoutTheCatalogPermissions_NothingCanBeAddedSavedOrCancelled()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new LibraryProgram())
                {
                    SaveFccp(program);
                    // Every permission is denied before the view model is created; even with a
                    // dirty row, none of the three commands can execute.
                    StandIns.Security.Setup(s => s.CanDo(It.IsAny<Permission>())).Returns(false);
                    var library = program.ViewModel<CompoundLibraryListViewModel>();
                    library.LibraryItems.Rows[0]["Solvent"] = "DMSO";

                    Assert.False(library.AddCommand.CanExecute(null));
                    Assert.False(library.SaveCommand.CanExecute(null));
                    Assert.False(library.CancelCommand.CanExecute(null));
                }
            });
        }
    }
}
