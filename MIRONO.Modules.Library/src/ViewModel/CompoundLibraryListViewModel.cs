/*
 * Backs the compound catalog screen. It shows the catalog's compounds in the "Compound" table of
 * the shared base class and holds an unsaved Compound that the New* properties bind to. The add
 * command checks for a name, saves that compound to the catalog, replaces it with an empty one and
 * reloads the table. Edits and deletions made in the table are written back later, when the base
 * save command passes each changed row to UpdateRecord or DeleteRecord. Update failures are shown
 * in a warning dialog and logged rather than thrown, so one bad row does not stop the rest.
 */
using System;
using System.ComponentModel.Composition;
using System.Data;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Data;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Modules.Library.Model;

namespace MIRONO.Modules.Library.ViewModel
{
    /// <summary>
    /// Exported as one shared instance per container, so every importer sees the same table and the
    /// same pending compound.
    /// </summary>
    [Export(typeof(CompoundLibraryListViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class CompoundLibraryListViewModel : LibraryListViewModel
    {
        /// <summary>
        /// Entry being built by the add form; a new instance replaces it after each save, so values
        /// never carry over to the next entry.
        /// </summary>
        private Compound _newCompound = new Compound();

        /// <summary>
        /// The base constructor has already loaded the "Compound" table before this body runs.
        /// </summary>
        public CompoundLibraryListViewModel()
            : base("Compound")
        {
            Icon = "Injection_Strategies_Icon";
        }

        public string NewName
        {
            get
            {
                return _newCompound.Name;
            }
            set
            {
                // Ordinal comparison skips the notification when the text is unchanged; null
                // compared with null also counts as equal.
                if (String.CompareOrdinal(value, _newCompound.Name) == 0)
                {
                    return;
                }
                _newCompound.Name = value;
                RaisePropertyChanged(() => NewName);
            }
        }

        public string NewCompoundName
        {
            get
            {
                return _newCompound.CompoundName;
            }
            set
            {
                if (String.CompareOrdinal(value, _newCompound.CompoundName) == 0)
                {
                    return;
                }
                _newCompound.CompoundName = value;
                RaisePropertyChanged(() => NewCompoundName);
            }
        }

        public string NewSolvent
        {
            get
            {
                return _newCompound.Solvent;
            }
            set
            {
                if (String.CompareOrdinal(value, _newCompound.Solvent) == 0)
                {
                    return;
                }
                _newCompound.Solvent = value;
                RaisePropertyChanged(() => NewSolvent);
            }
        }

        public decimal? NewSolventPercentage
        {
            get
            {
                return _newCompound.SolventPercentage;
            }
            set
            {
                // Lifted comparison of nullable decimals: null equals null and differs from any
                // number, so clearing the field does store null.
                if (value == _newCompound.SolventPercentage)
                {
                    return;
                }
                _newCompound.SolventPercentage = value;
                RaisePropertyChanged(() => NewSolventPercentage);
            }
        }

        public double? NewPortConcentration
        {
            get
            {
                // A stored 0, or any negative value, is shown as an empty field rather than a
                // number.
                if (_newCompound.WorkingConcentration < Double.Epsilon)
                {
                    return null;
                }
                return _newCompound.WorkingConcentration;
            }
            set
            {
                // Null is ignored, so clearing the field keeps the previous number; differences
                // below Double.Epsilon count as no change.
                if (value == null ||
                    (Math.Abs(value.Value - _newCompound.WorkingConcentration) < Double.Epsilon))
                {
                    return;
                }
                _newCompound.WorkingConcentration = value.Value;
                RaisePropertyChanged(() => NewPortConcentration);
            }
        }

        public string NewPortConcentrationUnits
        {
            get
            {
                return _newCompound.WorkingUnitMeasure;
            }
            set
            {
                if (String.CompareOrdinal(value, _newCompound.WorkingUnitMeasure) == 0)
                {
                    return;
                }
                _newCompound.WorkingUnitMeasure = value;
                RaisePropertyChanged(() => NewPortConcentrationUnits);
            }
        }

        private LibraryDS.CompoundDataTable Data
        {
            // Typed view of the base table; null if the table is not a CompoundDataTable.
            get { return LibraryItems as LibraryDS.CompoundDataTable; }
        }

        public override void ExecuteAddCommand(object arg)
        {
            // Nothing is saved without a name; all other fields may stay empty.
            if (String.IsNullOrEmpty(_newCompound.Name))
            {
                return;
            }
            SaveCompound();
            // LoadData clears the table before refilling it, so the new compound appears but any
            // unsaved edits in the grid are lost.
            LoadData();
        }

        private void SaveCompound()
        {
            // Stamp the entry with the current user and local time before it is written.
            _newCompound.ModifiedBy = Environment.UserName;
            _newCompound.ModifiedOn = DateTime.Now;
            _newCompound.ModifiedOnOffset = DateTimeOffset.Now;
            CatalogDataService.Save<Compound>(_newCompound, false);
            // Start a fresh entry and raise every New* property so the bound inputs show it blank.
            _newCompound = new Compound();
            RaisePropertyChanged(() => NewName);
            RaisePropertyChanged(() => NewCompoundName);
            RaisePropertyChanged(() => NewPortConcentration);
            RaisePropertyChanged(() => NewPortConcentrationUnits);
            RaisePropertyChanged(() => NewSolvent);
            RaisePropertyChanged(() => NewSolventPercentage);
        }

        protected override void AddContentElement(Infrastructure.Interfaces.Services.ILibraryElement contentElement)
        {
            // Elements of any other type are skipped; a missing solvent percentage is stored as 0
            // in the row.
            if (contentElement is Compound)
            {
                var compound = (Compound)contentElement;
                Data.AddCompoundRow(compound.Name, compound.CompoundName, compound.WorkingConcentration, compound.WorkingUnitMeasure, compound.Solvent, compound.SolventPercentage ?? 0);
            }
        }

        public override bool CanCancelChanges(object arg)
        {
            // Cancel is offered only when the base permission check passes and there is something
            // to discard.
            if (base.CanCancelChanges(arg) && IsDirty)
            {
                return true;
            }
            return false;
        }

        public bool CheckIfNameExistInCatalog(string name)
        {
            // Only the name comes from the caller; the other fields are filled with empty strings,
            // zeros and the current user and time.
            var compound = new Compound
                               {
                                   Name = name,
                                   CompoundName = "",
                                   WorkingConcentration = 0,
                                   WorkingUnitMeasure = "",
                                   Solvent = "",
                                   SolventPercentage = 0,
                                   ModifiedBy = Environment.UserName,
                                   ModifiedOn = DateTime.Now,
                                   ModifiedOnOffset = DateTimeOffset.Now
                               };
            bool exists = CatalogDataService.Exist<Compound>(compound);
            // On a clash the user is warned here, so callers only need the returned flag.
            if (exists)
            {
                string message =
                    "Compound " + name + " is already present in the catalog. Please use another name.";
                DialogService.ShowWarning("Compound catalog", message, "Ok");
            }
            return exists;
        }

        protected override void UpdateRecord(DataRow row)
        {
            // Declared outside the try so the catch can name the compound; it stays empty if the
            // failure happens before the row is read.
            string compoundName="";
            try
            {
                var compoundRow = row as LibraryDS.CompoundRow;
                // Rows of another type are logged and skipped without saving.
                if (compoundRow == null)
                {
                    TraceHelper.WriteError("UpdateRecord; Bad Row type " + row);
                    return;
                }

                TraceHelper.WriteInfo("UpdateRecord; Update Compound - {0}", compoundRow.Name);

                compoundName = compoundRow.Name;
                // A new Compound is built from the row's current values and stamped with the
                // current user and time; Save is used for both added and modified rows.
                var compound = new Compound
                {
                    Name = compoundRow.Name,
                    CompoundName = compoundRow.CompoundName,
                    WorkingConcentration = compoundRow.WorkingConcentration,
                    WorkingUnitMeasure = compoundRow.WorkingUnitMeasure,
                    Solvent = compoundRow.Solvent,
                    SolventPercentage = compoundRow.SolventPercentage,
                    ModifiedBy = Environment.UserName,
                    ModifiedOn = DateTime.Now,
                    ModifiedOnOffset = DateTimeOffset.Now
                };
                CatalogDataService.Save<Compound>(compound, false);
            }
            catch (Exception err)
            {
                // Display the upset box in addition to logging the error
                string message = "Compound " + compoundName + " cannot be modified.";
                // The exception is handled here instead of rethrown, so the base save loop goes on
                // with the remaining rows.
                DialogService.ShowWarning("Compound catalog", message, "Ok");
                ExceptionHelper.HandleException(err);
            }
        }

        protected override void DeleteRecord(DataRow row)
        {
            if (row is MIRONO.Modules.Library.Model.LibraryDS.CompoundRow)
            {
                // A deleted row's current values cannot be read, so the name is taken from its
                // Original version and the catalog entry is removed by that name.
                TraceHelper.WriteInfo("DeleteRecord; Deleted Compound - {0}", row["Name", DataRowVersion.Original].ToString());
                CatalogDataService.Delete<Compound>(row["Name", DataRowVersion.Original].ToString());
            }
            else
            {
                TraceHelper.WriteError("DeleteRecord; Bad Row type " + row);
            }
        }
    }
}
