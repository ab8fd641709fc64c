/*
 * Shared base for the catalog list screens. Each instance owns its own LibraryDS and works on the
 * one table named in the constructor. LoadData clears that table, fills it from the catalog
 * through the subclass's AddContentElement callback and accepts the changes, so later edits in the
 * grid show up as row states. Saving walks those states, passing added and modified rows to
 * UpdateRecord and deleted rows to DeleteRecord, then reloads; cancelling just reloads. The
 * commands are enabled from security permissions, the error flag and IsDirty, and the data reloads
 * whenever a catalog change event names the same table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Modules.Library.Model;
using MIRONO.Presentation.Controls;

namespace MIRONO.Modules.Library.ViewModel
{
    public abstract class LibraryListViewModel : ViewModelBase
    {
        private readonly LibraryDS _ds;
        private readonly string _tableName;
        private bool _isDirty;
        private bool _hasErrors;

        /// <summary>
        /// LoadData runs here, inside the base constructor, so it calls the subclass's
        /// AddContentElement before the subclass constructor body has run.
        /// </summary>
        protected LibraryListViewModel(string tableName)
        {
            _tableName = tableName;
            _ds = new LibraryDS();
            AddCommand = new RelayCommand(ExecuteAddCommand, CanAdd);
            CancelCommand = new RelayCommand(ExecuteCancelChanges, CanCancelChanges);
            SaveCommand = new RelayCommand(ExecuteSaveChanges, CanSaveChanges);
            EventAggregator.GetEvent<CatalogItemChangeEvent>().Subscribe(HandleCatalogUpdate);
            LoadData();
        }

        protected virtual void HandleCatalogUpdate(CatalogItemChangeEventArgs obj)
        {
            // Only events for this table trigger a reload; it is run through the Dispatcher, which
            // waits for it to finish.
            if (_tableName == obj.SubDir)
            {
                Dispatcher.Invoke(LoadData);
            }
        }

        public DataTable LibraryItems
        {
            // Looked up by name in the dataset, so the name passed to the constructor must match a
            // LibraryDS table.
            get { return _ds.Tables[_tableName]; }
        }

        public void SetIsDirty()
        {
            // Marks edits the dataset cannot see; it raises no change notification, and the flag
            // is cleared only by save or cancel.
            _isDirty = true;
        }

        public override bool IsDirty
        {
            // True while any row differs from its accepted state or the manual flag is set.
            get { return _ds.HasChanges() || _isDirty; }
        }

        public List<string> PortConcentrationUnits { get; private set; }

        public void LoadData()
        {
            try
            {
                // Clearing first means a reload throws away any unsaved edits in the table.
                LibraryItems.Clear();
                switch (_tableName)
                {
                    case "Pretreatments":
                        CatalogDataService.Get<Pretreatment>(AddContentElement);
                        break;
                    case "Compound":
                        CatalogDataService.Get<Compound>(AddContentElement);
                        break;
                    case "Media":
                        CatalogDataService.Get<XFeMedia>(AddContentElement);
                        break;
                    case "CellLine":
                        CatalogDataService.Get<CellLine>(AddContentElement);
                        break;
                    default:
                        // An unknown table name throws, and the catch below handles it, so the
                        // table stays empty.
                        throw new XfeCatalogNotFound(_tableName);
                }

                PortConcentrationUnits = new List<string>();
                // The setting holds entries separated by ';' and only the text before the first
                // '|' of each is kept, for example "A|1;B|2" gives A and B; the list is rebuilt on
                // every load.
                string[] units = ConfigurationService.Get<string>(ConfigurationSetting.PrimaryConcUnit).Split(';');
                foreach (var unit in units)
                {
                    PortConcentrationUnits.Add(unit.Split('|')[0]);
                }

                // Accepting marks the freshly added rows Unchanged; without it every loaded row
                // would count as Added, IsDirty would be true and a save would write them all
                // back.
                _ds.AcceptChanges();
                HasError = false;
                RaisePropertyChanged(() => IsDirty);
                UpdateCommands();
            }
            catch (Exception err)
            {
                // Failures are handled, not rethrown; the table may then be left partly filled.
                ExceptionHelper.HandleException(err);             
            }
        }

        protected abstract void AddContentElement(ILibraryElement contentElement);

        protected abstract void UpdateRecord(DataRow item);

        protected abstract void DeleteRecord(DataRow item);

        public bool HasError
        {
            get
            {
                return _hasErrors;
            }
            set
            {
                if (_hasErrors == value)
                {
                    return;
                }
                _hasErrors = value;
                RaisePropertyChanged(() => HasError);
                UpdateCommands();
            }            
        }

        public override void UpdateCommands()
        {
            SaveCommand.OnCanExecuteChanged();
            CancelCommand.OnCanExecuteChanged();
            base.UpdateCommands();
        }

        public RelayCommand SaveCommand { get; private set; }

        public virtual bool CanSaveChanges(object arg)
        {
            bool result = false;
            try
            {
                if (SecurityService != null)
                {
                    if (SecurityService.CanDo(Permission.Catalog_ModifyLocalItems))
                    {
                        // Example: with the permission, HasError false enables Save, and HasError
                        // true still enables it when IsDirty is true.
                        if (HasError == false || IsDirty)
                        {
                            result = true;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                ExceptionHelper.HandleException(err);
            }
            return result;
        }

        public virtual void ExecuteSaveChanges(object arg)
        {
            try
            {
                // With errors present a non-null argument stops the save, while a null argument
                // goes ahead.
                if (HasError && arg != null)
                {
                    DialogService.ShowMessage("Changes cannot be saved until errors are resolved.",
                        "OK");
                    return;
                }

                // Added and modified rows are written before deleted rows are removed, each handed
                // over in the state the grid left it.
                foreach (var item in LibraryItems.Rows.Cast<DataRow>().Where(item => (item.RowState == DataRowState.Added) || (item.RowState == DataRowState.Modified)))
                {
                    UpdateRecord(item);
                }
                foreach (var item in LibraryItems.Rows.Cast<DataRow>().Where(item => item.RowState == DataRowState.Deleted))
                {
                    DeleteRecord(item);
                }

                // Reloading replaces the table from the catalog and accepts changes; _isDirty is
                // cleared afterwards because LoadData leaves the manual flag alone.
                LoadData();
                UpdateCommands();
                _isDirty = false;
                RaisePropertyChanged(() => IsDirty);
            }
            catch (Exception err)
            {
                // An exception reaching here skips the reload, so row states and the dirty flag
                // stay as they were.
                ExceptionHelper.ShowException(err);
            }
        }

        public RelayCommand CancelCommand { get; private set; }

        public virtual bool CanCancelChanges(object arg)
        {
            bool result = false;
            try
            {
                if (SecurityService != null)
                {
                    if (SecurityService.CanDo(Permission.Catalog_CancelModifyLocalItems))
                    {
                        // The base check needs only the permission; the subclasses also require
                        // IsDirty.
                        result = true;
                    }
                }
            }
            catch (Exception err)
            {
                ExceptionHelper.HandleException(err);
            }
            return result;
        }

        public virtual void ExecuteCancelChanges(object arg)
        {
            try
            {
                // Discards edits by replacing the table with the catalog's current contents.
                LoadData();
                _isDirty = false;
                RaisePropertyChanged(() => IsDirty);
            }
            catch (Exception err)
            {
                ExceptionHelper.ShowException(err);
            }
        }

        public RelayCommand AddCommand { get; private set; }

        public virtual bool CanAdd(object arg)
        {
            try
            {
                // Disabled when there is no security service or the check throws.
                return SecurityService != null && SecurityService.CanDo(Permission.Catalog_AddLocalItems);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing here; subclasses that support adding override it.
        /// </summary>
        public virtual void ExecuteAddCommand(object arg)
        {            
        }
    }
}
