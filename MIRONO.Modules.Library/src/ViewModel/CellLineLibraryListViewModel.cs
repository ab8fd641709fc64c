/*
 * Edits the cell line part of the library. A CellLine under construction backs the New* properties
 * that are bound to input fields. ExecuteAddCommand saves that object through CatalogDataService
 * and then reloads the list. AddContentElement fills the CellLineDataTable from loaded elements,
 * and the UpdateRecord and DeleteRecord overrides turn changed or removed rows into catalog saves
 * or deletes by name. CheckIfNameExistInCatalog checks for a duplicate name and warns the user.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Practices.Prism.Commands;
using MIRONO.Infrastructure.Data;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Library;
using MIRONO.Modules.Library.Model;
using System.Data;

namespace MIRONO.Modules.Library.ViewModel
{
    // This ViewModel provides the logic of editing a library of cell lines. 
    [Export(typeof(CellLineLibraryListViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class CellLineLibraryListViewModel : LibraryListViewModel
    {
        /// <summary>
        /// Holds the values typed for the next cell line. SaveCellLine replaces it with a fresh
        /// instance, which empties the form.
        /// </summary>
        private CellLine _newCellLine = new CellLine();

        public CellLineLibraryListViewModel()
            : base("CellLine")
        {
            Icon = "Biomaterial_Icon";
        }

        public String NewCellLineName
        {
            get
            {
                return _newCellLine.Name;
            }
            set
            {
                // Anti stack overflow line
                if (String.Compare(value, _newCellLine.Name, StringComparison.Ordinal) == 0)
                    return;

                // The ordinal compare above treats null and null as equal, while "a" against "A"
                // counts as a change and raises a notification.
                _newCellLine.Name = value;
                RaisePropertyChanged(() => NewCellLineName);
            }
        }

        public String NewCellLineType
        {
            get
            {
                return _newCellLine.CellLineName;
            }
            set
            {
                // Anti stack overflow line
                if (String.Compare(value, _newCellLine.CellLineName, StringComparison.Ordinal) == 0)
                    return;

                _newCellLine.CellLineName = value;
                RaisePropertyChanged(() => NewCellLineType);
            }
        }

        public decimal? NewSeedingDensity
        {
            get
            {
                return _newCellLine.Seeding;
            }
            set
            {
                // Anti stack overflow line
                if (_newCellLine.Seeding == value)
                    return;

                // Nullable equality treats null and null as equal, while null against 0 differs,
                // so clearing the field after a zero still updates it.
                _newCellLine.Seeding = value;
                RaisePropertyChanged(() => NewSeedingDensity);
            }
        }

        public String NewSource
        {
            get
            {
                return _newCellLine.Source;
            }
            set
            {
                // Anti stack overflow line
                if (String.Compare(value, _newCellLine.Source, StringComparison.Ordinal) == 0)
                    return;

                _newCellLine.Source = value;
                RaisePropertyChanged(() => NewSource);
            }
        }

        private LibraryDS.CellLineDataTable CellLines
        {
            get
            {
                // The as cast yields null when LibraryItems is not a CellLineDataTable.
                return LibraryItems as LibraryDS.CellLineDataTable;
            }
        }

        // Adds a cell line to the list of cell lines for changes evaluation.
        protected override void AddContentElement(ILibraryElement contentElement)
        {
            // Elements that are not CellLine objects are skipped without a message.
            CellLine cellLine = contentElement as CellLine;

            // A null Seeding is stored as 0 through GetValueOrDefault, so the row never holds null
            // for it.
            if (cellLine != null)
                CellLines.AddCellLineRow(cellLine.Name, cellLine.Seeding.GetValueOrDefault(), cellLine.SeedingDensity, cellLine.SeedingDensityType, cellLine.Source, cellLine.CellLineName);
        }

        // Change the state of the cancel button from editing the state of the Library.
        public override bool CanCancelChanges(object arg)
        {
            // Only enable the button if the Library has changes.
            if (base.CanCancelChanges(arg) && IsDirty)
                return true;
            // The button is enabled only when the base class allows cancelling and there are
            // unsaved changes.
            return false;
        }

        // Executes the command defined by the AddCommand.
        public override void ExecuteAddCommand(object arg)
        {
            // Do nothing if no name is provided
            if (String.IsNullOrEmpty(_newCellLine.Name))
                return;

            // Saves cell line information that will be added to the library.
            SaveCellLine();

            // Finally reload library from real source.
            LoadData();
        }

        // Checks if name exists in catalog.
        public bool CheckIfNameExistInCatalog(string name)
        {

            // Builds a CellLine with the given name and empty or zero fields, to pass to the
            // existence check.
            CellLine dummyCellLine = new CellLine
            {
               Name = name,
               CellLineName = "",
               Seeding = 0,
               SeedingDensity = 0,
               SeedingDensityType = "",
               Source = "",
               ModifiedBy = System.Environment.UserName,
               ModifiedOn = DateTime.Now,
               ModifiedOnOffset = DateTimeOffset.Now,
            };

            bool nameExists = CatalogDataService.Exist<CellLine>(dummyCellLine);

            // A true result also shows a warning dialog, so the caller gets both the flag and the
            // user message; a false result shows nothing.
            if (nameExists == true)
            {
                string warningMessage = "Cell line " + name + " is already present in the catalog. Please use another name.";
                DialogService.ShowWarning("Cell line catalog", warningMessage, "Ok");
            }

            return nameExists;
        }

        // Updates a pre-existing row record within the library.
        protected override void UpdateRecord(DataRow row)
        {
            // Get cell line from item.
            String cellLineName = "";
            // cellLineName is declared outside the try so that the catch message can name the cell
            // line; it stays empty if the failure happens before it is assigned.
            try
            {
                LibraryDS.CellLineRow cellLineRow = row as LibraryDS.CellLineRow;

                // Rows of any other type are logged and skipped, and nothing is saved for them.
                if (cellLineRow == null)
                {
                    TraceHelper.WriteError("UpdateRecord; Bad Row type " + row);
                    return;
                }

                TraceHelper.WriteInfo("UpdateRecord; Update Cellline - {0}", cellLineRow.GetValue("Name"));

                cellLineName = cellLineRow.Name;
                // Save item to the catalog.
                CellLine cellLine = new CellLine
                {
                    Name = cellLineRow.Name,
                    CellLineName = cellLineRow.CellLineName,
                    Seeding = cellLineRow.Seeding,
                    SeedingDensity = cellLineRow.SeedingDensity,
                    SeedingDensityType = cellLineRow.SeedingDensityType,
                    Source = cellLineRow.Source,
                    ModifiedBy = System.Environment.UserName,
                    ModifiedOn = DateTime.Now,
                    ModifiedOnOffset = DateTimeOffset.Now,
                };

                // The row's current values are persisted with the current user and time stamped as
                // the modifier.
                CatalogDataService.Save<CellLine>(cellLine, false);
            }

            catch (Exception e)
            {
                // On failure the user sees a warning naming the cell line, and the exception is
                // then passed to ExceptionHelper.
                string message = "Cell line " + cellLineName + " cannot be modified.";
                DialogService.ShowWarning("Cell line catalog", message, "Ok");
                ExceptionHelper.HandleException(e);
            }
        }

        // Saves a new cell line to the library.
        private void SaveCellLine()
        {
            try
            {
                // Populate second part with default values
                _newCellLine.ModifiedBy = System.Environment.UserName;
                // The modification stamps are set just before the save, so they record the moment
                // the item is added.
                _newCellLine.ModifiedOn = DateTime.Now;
                _newCellLine.ModifiedOnOffset = DateTimeOffset.Now;

                CatalogDataService.Save<CellLine>(_newCellLine, false);

                // The fresh instance clears the pending values, and the notifications below make
                // the bound fields show them empty.
                _newCellLine = new CellLine();

                RaisePropertyChanged(() => NewCellLineName);
                RaisePropertyChanged(() => NewCellLineType);
                RaisePropertyChanged(() => NewSeedingDensity);
                RaisePropertyChanged(() => NewSource);
            }
            catch (Exception e)
            {
                // If the save fails, _newCellLine is kept, so the inputs keep their values, and
                // ExecuteAddCommand still reloads the data because the exception does not escape.
                ExceptionHelper.HandleException(e);
            }
        }

        // Removes a pre-existing row record from the library.
        protected override void DeleteRecord(DataRow row)
        {
            if (row is LibraryDS.CellLineRow == false)
            {
                TraceHelper.WriteError("DeleteRecord; Bad Row type " + row);
                return;
            }

            // The Original version is read because ADO.NET does not allow access to the Current
            // version of a deleted row; it also gives the name as it was before any edits.
            TraceHelper.WriteInfo("DeleteRecord; Deleted Compound - {0}", row["Name", DataRowVersion.Original].ToString());
            // The catalog entry is removed by the name taken from the row's Original version.
            CatalogDataService.Delete<CellLine>(row["Name", DataRowVersion.Original].ToString());
        }
    }
}
