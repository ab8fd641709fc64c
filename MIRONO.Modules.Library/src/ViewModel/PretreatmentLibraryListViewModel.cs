/*
 * A shared, exported view model for the pretreatment library list, built on the base list view
 * model with the "Pretreatments" title. It keeps one draft Pretreatment whose fields are exposed
 * through the bindable New* properties. The add command saves that draft through the catalog data
 * service, swaps in a fresh draft, raises notifications so bound inputs clear, then reloads data.
 * Edited and deleted table rows reach the catalog through the UpdateRecord and DeleteRecord
 * overrides, and AddContentElement copies Pretreatment elements into the typed pretreatments
 * table.
 */
using System;
using System.ComponentModel.Composition;
using System.Data;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Data;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Modules.Library.Model;

namespace MIRONO.Modules.Library.ViewModel
{
    /// <summary>
    /// Class <c>Pretreatment Library List Pretreatment</c>
    /// is the view model to display and modify the pretreatment library
    /// </summary>
    [Export(typeof(PretreatmentLibraryListViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class PretreatmentLibraryListViewModel : LibraryListViewModel
    {
        /// <summary>
        /// Draft being composed in the UI; every New* property reads and writes it, and
        /// SavePretreatment replaces it after a successful save.
        /// </summary>
        private Pretreatment _newPretreatment = new Pretreatment();
        /// <summary>
        /// Constructor for class <c>Pretreatment Library List Pretreatment</c>
        /// Takes no arguments
        /// Initialized icon and label
        /// </summary>
        public PretreatmentLibraryListViewModel() : base("Pretreatments")
        {
            Icon = "Pretreat_Icon";
        }

        /// <summary>
        /// gets or sets the name of New Pretreatment <c>NewName</c>
        /// </summary>
        public string NewName
        {
            get => _newPretreatment.Name;
            set
            {
                // Ordinal comparison skips the write and notification when nothing changed; two
                // nulls also compare equal, so setting null over null returns early.
                if (string.CompareOrdinal(value, _newPretreatment.Name) == 0)
                    return;
                _newPretreatment.Name = value;
                RaisePropertyChanged(() => NewName);
            }
        }
        /// <summary>
        /// gets or sets the purpose of New Pretreatment <c>NewDescription</c>
        /// </summary>
        public string NewDescription
        {
            get => _newPretreatment.Details;
            set
            {
                if (string.CompareOrdinal(value, _newPretreatment.Details) == 0)
                    return;
                _newPretreatment.Details = value;
                RaisePropertyChanged(() => NewDescription);
            }
        }
        /// <summary>
        /// Unlike NewName and NewDescription, this and the following setters raise the notification
        /// even when the value is unchanged.
        /// </summary>
        public string NewCompoundName
        {
            get => _newPretreatment.CompoundName;
            set
            {
                _newPretreatment.CompoundName = value ;
                RaisePropertyChanged(() => NewCompoundName);
            }
        }
        public double? NewConcentration
        {
            get => _newPretreatment.Concentration;
            set
            {
                _newPretreatment.Concentration = value;
                RaisePropertyChanged(() => NewConcentration);
            }
        }
        public string NewConcentrationUnit
        {
            get => _newPretreatment.ConcentrationUnit;
            set
            {
                _newPretreatment.ConcentrationUnit = value;
                RaisePropertyChanged(() => NewConcentrationUnit);
            }
        }
        public string NewSolvent
        {
            get => _newPretreatment.Solvent;
            set
            {
                _newPretreatment.Solvent = value;
                RaisePropertyChanged(() => NewSolvent);
            }
        }
        public decimal? NewSolventPercentage
        {
            get => _newPretreatment.SolventPercentage;
            set
            {
                _newPretreatment.SolventPercentage = value;
                RaisePropertyChanged(() => NewSolventPercentage);
            }
        }

        /// <summary>
        /// Gets the <c>Pretreatments</c> DataTable.
        /// </summary>
        private LibraryDS.PretreatmentsDataTable Pretreatments => LibraryItems as LibraryDS.PretreatmentsDataTable;

        /// <summary>
        /// Function add all content elements to library.
        /// </summary>
        /// <param name="contentElement">A <c>Pretreatment</c> object.</param>
        protected override void AddContentElement(ILibraryElement contentElement)
        {
            // Elements that are not Pretreatment are ignored; a null concentration or solvent
            // percentage is stored as 0, so a pretreatment without a concentration shows 0 in the
            // table.
            if (contentElement is Pretreatment pretreatment)
            {
                 Pretreatments.AddPretreatmentsRow(pretreatment.Name, pretreatment.Details, 
                                                   pretreatment.CompoundName, pretreatment.Concentration ?? 0,
                                                   pretreatment.ConcentrationUnit, pretreatment.Solvent, pretreatment.SolventPercentage ?? 0);
            }
        }

        /// <summary>
        /// Function to check if a element in the Library is the database with the same name as the parameter.
        /// </summary>
        /// <param name="name">the parameter to check.</param>
        /// <returns>bool true if it exist.</returns>
        public bool CheckIfNameExistInCatalog(string name)
        {
            // Exist takes a Pretreatment rather than a name, so the name is wrapped in an object
            // with empty strings, zeros and the current user and time.
            var tmpPretreatment = new Pretreatment
            {
                Name = name,
                Details = "",
                CompoundName = "",
                Concentration = 0,
                ConcentrationUnit = "",
                Solvent = "",
                SolventPercentage = 0,
                ModifiedBy = Environment.UserName,
                ModifiedOn = DateTime.Now,
                ModifiedOnOffset = DateTimeOffset.Now
            };

            bool exists = CatalogDataService.Exist<Pretreatment>(tmpPretreatment);
            // The warning is raised here, so callers only act on the returned flag; it appears on
            // every check that finds the name.
            if (exists)
            {
                string str = $"Pretreatment {name} is already present in the catalog. Please use another name.";
                DialogService.ShowWarning("Pretreatment catalog", str, "Ok");
            }

            return exists;
        }



        /// <summary>
        /// Updates a PretreatmentsRow to the Database.
        /// </summary>
        protected override void UpdateRecord(DataRow row)
        {
            // Declared before the try so the catch message can include the name; if the failure
            // comes before assignment the message reads "Pretreatment  cannot be modified." with
            // an empty name.
            string tmpKitName = "";
            try
            {
                // A row of any other type is logged and skipped, so nothing is saved for it.
                if (!(row is LibraryDS.PretreatmentsRow tmpKitRow))
                {
                    TraceHelper.WriteError("UpdateRecord; Bad Row type " + row);
                    return;
                }
                TraceHelper.WriteInfo("UpdateRecord; Update Pretreatment - {0}", DataSetHelper.GetValue(tmpKitRow, "Name"));

                tmpKitName = tmpKitRow.Name;
                // The row's Description column maps to Details, and the audit fields are always
                // replaced with the current user and time rather than taken from the row.
                Pretreatment tmpPretreatment = new Pretreatment()
                {
                    Name = tmpKitRow.Name,
                    Details = tmpKitRow.Description,
                    CompoundName = tmpKitRow.CompoundName,
                    Concentration = tmpKitRow.Concentration,
                    ConcentrationUnit = tmpKitRow.ConcentrationUnit,
                    Solvent = tmpKitRow.Solvent,
                    SolventPercentage = tmpKitRow.SolventPercentage,
                    ModifiedBy = Environment.UserName,
                    ModifiedOn = DateTime.Now,
                    ModifiedOnOffset = DateTimeOffset.Now
                };

                CatalogDataService.Save<Pretreatment>(tmpPretreatment, false);
            }
            catch (Exception ex)
            {
                // A failure shows a warning and goes to the exception handler instead of
                // propagating to the caller.
                var str = "Pretreatment " + tmpKitName + " cannot be modified.";
                DialogService.ShowWarning("Pretreatment catalog", str, "Ok");
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Function to be called when the 'add' command is exacted.
        /// Add a new Pretreatment.
        /// </summary>
        /// <param name="arg">should be null.</param>
        public override void ExecuteAddCommand(object arg)
        {
            // A null or empty name makes the add a no-op; a whitespace-only name still passes.
            if (string.IsNullOrEmpty(NewName) ) return;

            // LoadData runs even when saving failed, because SavePretreatment handles its own
            // exceptions.
            SavePretreatment();
            LoadData();
        }

        /// <summary>
        /// Function to save a new Pretreatment into the catalog.
        /// </summary>
        private void SavePretreatment()
        {
            try
            {
                // Audit fields are stamped at save time, not when the draft was started.
                _newPretreatment.ModifiedBy = Environment.UserName;
                _newPretreatment.ModifiedOn = DateTime.Now;
                _newPretreatment.ModifiedOnOffset = DateTimeOffset.Now;
                CatalogDataService.Save<Pretreatment>(_newPretreatment, false);
                // The draft is replaced only after Save returns; if Save throws, the old draft and
                // the user's inputs stay in place for another try.
                _newPretreatment = new Pretreatment();
                // All seven properties are raised so every bound input shows the empty values of
                // the new draft.
                RaisePropertyChanged(() => NewName);
                RaisePropertyChanged(() => NewDescription);
                RaisePropertyChanged(() => NewCompoundName);
                RaisePropertyChanged(() => NewConcentration);
                RaisePropertyChanged(() => NewConcentrationUnit);
                RaisePropertyChanged(() => NewSolvent);
                RaisePropertyChanged(() => NewSolventPercentage);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public override bool CanCancelChanges(object arg)
        {
            // Cancelling is allowed only when the base permits it and there are unsaved changes.
            if (base.CanCancelChanges(arg) && IsDirty) return true;
            return false;
        }


        /// <summary>
        /// Deletes a Pretreatment to the Database.
        /// </summary>
        protected override void DeleteRecord(DataRow row)
        {
            if (!(row is LibraryDS.PretreatmentsRow))
            {
                TraceHelper.WriteError("DeleteRecord; Bad Row type " + row);
                return;
            }
            // The Original version is read because a deleted row's Current values cannot be
            // accessed, and the original name is the one the catalog holds even if the name was
            // edited first.
            TraceHelper.WriteInfo("DeleteRecord; Deleted Pretreatment - {0}", row["Name", DataRowVersion.Original].ToString());

            // Deletion is addressed by the original name alone.
            CatalogDataService.Delete<Pretreatment>(row["Name", DataRowVersion.Original].ToString());
        }
    }
}
