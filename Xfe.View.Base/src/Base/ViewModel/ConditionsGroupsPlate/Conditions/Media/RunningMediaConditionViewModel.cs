/*
 * Edits the running media of an assay condition and links them to the media library catalog. The
 * model's XFeMedia list is wrapped in RunningMediaViewModel objects for display, and the selected
 * wrapper drives the commands and the catalog save and load paths. LibraryMedia holds catalog
 * entries, loaded through callbacks that are marshalled to the UI thread, and reloaded when a
 * catalog change event for the Media subdirectory reports a created or changed item. Add and
 * remove change the model list, then raise Media so bindings rebuild the wrappers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Media
{
    public class RunningMediaConditionViewModel : ConditionBaseViewModel
    {
        private ICatalogDataService _catalogDataService;
        private RunningMediaCondition _model;

        private ObservableCollection<RunningMediaViewModel> _media;
        private RunningMediaViewModel _selectedMedia;
        /// <summary>
        /// MEF may inject this; if nothing was injected, the first read falls back to the service
        /// locator and caches the result in _catalogDataService.
        /// </summary>
        [Import]
        protected ICatalogDataService CatalogDataService
        {
            get
            {
                if (_catalogDataService == null)
                {
                    _catalogDataService = CommonServiceLocator.ServiceLocator.Current.GetInstance<ICatalogDataService>();
                }
                return _catalogDataService;
            }
            set
            {
                _catalogDataService = value;
            }
        }
        private RunningMediaCondition Model { get { return _model; } }

        /// <summary>
        /// Rebuilt on every read: the collection is cleared and each model medium gets a new
        /// wrapper. SelectedMedia is set after each add, so it ends on the last medium; with an
        /// empty model list the previous selection is kept. Because the wrappers are new instances,
        /// each rebuild changes SelectedMedia and refreshes the commands.
        /// </summary>
        public ObservableCollection<RunningMediaViewModel> Media
        {
            get
            {
                if (_media == null)
                    _media = new ObservableCollection<RunningMediaViewModel>();

                _media.Clear();
                foreach (XFeMedia media in _model.RunningMedia)
                {
                    _media.Add(new RunningMediaViewModel(Assay, media));
                    SelectedMedia = _media.LastOrDefault();
                }

                return _media;
            }
        }
        /// <summary>
        /// Catalog copies filled by LoadData; separate from the assay's own media in Media.
        /// </summary>
        public ObservableCollection<XFeMedia> LibraryMedia { get; private set; }
        public string MediaName
        {
            get
            {
                // Returns null when nothing is selected, as the setter also guards against.
                return SelectedMedia == null ? null : SelectedMedia.ConditionName;
            }
            set
            {
                // With no selection the new name is dropped, matching the getter's null.
                if (SelectedMedia == null || SelectedMedia.ConditionName == value)
                    return;

                SelectedMedia.ConditionName = value;
                RaisePropertyChanged(() => MediaName);
            }
        }

        public RunningMediaViewModel SelectedMedia
        {
            get { return _selectedMedia; }
            set
            {
                if (_selectedMedia == value)
                    return;

                _selectedMedia = value;
                RaisePropertyChanged(() => SelectedMedia);
                // Remove and save-to-library depend on a selection, so their can-execute state
                // must be re-queried here.
                UpdateCommands();
            }
        }

        public RunningMediaConditionViewModel(IXfeAssay xfeAssay, RunningMediaCondition media)
            : base(xfeAssay, media)
        {
            Icon = "Media_Icon";
            _model = media;
            // The commands are created before anything can set SelectedMedia, because its setter
            // calls UpdateCommands, which dereferences them.
            AddMediaCommand = new RelayCommand(ExecuteAddMedia, CanAddMedia);
            RemoveMediaCommand = new RelayCommand(ExecuteRemoveMedia, CanRemoveMedia);
            SaveLibraryMediumCommand = new RelayCommand(ExecuteSaveLibraryMediumCommand, CanSaveLibraryMediumCommand);
            LibraryMedia = new ObservableCollection<XFeMedia>();
            LoadData();
            Name = "Edit Assay Medium";
            // Keeps LibraryMedia in step with catalog edits made elsewhere.
            EventAggregator.GetEvent<CatalogItemChangeEvent>().Subscribe(RefreshList);
        }

        public void RefreshList(CatalogItemChangeEventArgs obj)
        {
            // Catalog events may arrive off the UI thread; the call re-enters itself through
            // BeginInvoke so LibraryMedia is only touched there.
            if (ViewModelBase.NeedInvoke)
            {
                ViewModelBase.BeginInvoke(() => RefreshList(obj));
                return;
            }

            if ("Media" == obj.SubDir)
            {
                // Deleted and renamed catalog items do not trigger a reload.
                if (obj.ChangeType == WatcherChangeTypes.Created || obj.ChangeType == WatcherChangeTypes.Changed)
                {
                    LoadData();
                }
            }
        }


        public RelayCommand SaveLibraryMediumCommand { get; private set; }
        /// <summary>
        /// Requires a security service, the UpdateMedia permission and a selection; an exception
        /// while checking is handled and reported as false.
        /// </summary>
        public virtual bool CanSaveLibraryMediumCommand(object arg)
        {
            bool canExecute = false;

            try
            {
                if ((SecurityService != null) && SecurityService.CanDo(Permission.UpdateMedia) && (SelectedMedia != null))
                {
                    canExecute = true;
                }
            }
            catch (Exception except)
            {
                ExceptionHelper.HandleException(except);
            }

            return canExecute;
        }
        public virtual void ExecuteSaveLibraryMediumCommand(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSaveLibraryMediumCommand;");
                var nameBuilder = new StringBuilder();
                // The catalog name is the prefix plus the medium name, e.g. MediumName "DMEM"
                // gives "Medium-DMEM".
                nameBuilder.Append("Medium-");
                if (SelectedMedia != null)
                {
                    nameBuilder.Append(SelectedMedia.MediumName);
                    var media = new XFeMedia()
                    {
                        Name = nameBuilder.ToString(),
                        MediumName = SelectedMedia.MediumName,
                        LotNumber = SelectedMedia.LotNumber,
                        PreparedBy = SelectedMedia.PreparedBy,
                        PreparationDate = SelectedMedia.PreparationDate,
                        Source = SelectedMedia.Source,
                        Supplements = SelectedMedia.Supplements,
                    };
                    CatalogDataService.Save<XFeMedia>(media);
                }

                // Reloads the library list even when nothing was selected and nothing was saved.
                LoadData();
            }
            catch (Exception except)
            {
                ExceptionHelper.HandleException(except);
            }
        }

        public RelayCommand AddMediaCommand { get; private set; }
        public virtual bool CanAddMedia(object arg)
        {
            bool canExecute = false;

            try
            {
                if ((SecurityService != null) && SecurityService.CanDo(Permission.CreateMedia))
                {
                    canExecute = true;
                }
            }
            catch (Exception except)
            {
                ExceptionHelper.HandleException(except);
            }

            return canExecute;
        }
        public virtual void ExecuteAddMedia(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteAddMedia;");

                // Adds a blank medium to the model; raising Media makes bindings re-read it, which
                // wraps the new item and selects it as the last one.
                _model.RunningMedia.Add(new XFeMedia() { });

                RaisePropertyChanged(() => Media);
            }
            catch (Exception except)
            {
                ExceptionHelper.HandleException(except);
            }
        }

        public RelayCommand RemoveMediaCommand { get; private set; }
        public virtual bool CanRemoveMedia(object arg)
        {
            bool canExecute = false;

            try
            {
                if ((SecurityService != null) && SecurityService.CanDo(Permission.DeleteMedia) && (SelectedMedia != null))
                {
                    canExecute = true;
                }
            }
            catch (Exception except)
            {
                ExceptionHelper.HandleException(except);
            }

            return canExecute;
        }
        public virtual void ExecuteRemoveMedia(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteRemoveMedia;");
                // Nothing changes unless the user confirms.
                if (DialogService.Question("Are you sure?", "Are you sure you want to remove this condition?", "Yes", "No"))
                {
                    // Removes the underlying model object behind the selected wrapper, then
                    // raising Media rebuilds the list.
                    Model.RunningMedia.Remove(SelectedMedia.Condition as XFeMedia);

                    RaisePropertyChanged(() => Media);
                }
            }
            catch (Exception except)
            {
                ExceptionHelper.HandleException(except);
            }
        }
        public override void UpdateCommands()
        {
            base.UpdateCommands();
            AddMediaCommand.OnCanExecuteChanged();
            RemoveMediaCommand.OnCanExecuteChanged();
            SaveLibraryMediumCommand.OnCanExecuteChanged();
        }

        public bool HideAddButton
        {
            get { return true; }
        }


        /// <summary>
        /// Clears first, then the service calls AddLibraryMedium once per catalog item; the
        /// callbacks may come from another thread.
        /// </summary>
        private void LoadData()
        {
            try
            {
                LibraryMedia.Clear();
                CatalogDataService.Get<XFeMedia>(AddLibraryMedium);
            }
            catch (Exception except)
            {
                ExceptionHelper.HandleException(except);
            }
        }
        private void AddLibraryMedium(XFeMedia xFeMedia)
        {
            if (!ViewModelBase.NeedInvoke)
            {
                LibraryMedia.Add(xFeMedia);
            }
            else
            {
                ViewModelBase.BeginInvoke(() => AddLibraryMedium(xFeMedia));
            }
        }

        /// <summary>
        /// Builds a probe XFeMedia with the name and audit fields and asks the catalog whether it
        /// exists. If it exists, the result is true whether or not the user accepts; Yes fetches
        /// the entry into LoadElement, which overwrites the selection and saves it. If it does not
        /// exist, the selection is saved to the catalog and the result is false.
        /// </summary>
        public bool CheckIfExistInCatalog(string name)
        {
            var media = new XFeMedia
            {
                Name = name,
                ModifiedBy = Environment.UserName,
                ModifiedOn = DateTime.Now,
                ModifiedOnOffset = DateTimeOffset.Now
            };
            var exist = _catalogDataService.Exist<XFeMedia>(media);
            var message = "Media " + name + " exists in the Media catalog. Do you want to use the content of the catalog?";
            if (exist)
            {
                if (DialogService.Question("Media Catalog", message, "Yes", "No"))
                    _catalogDataService.Get<XFeMedia>(media, LoadElement);
                return true;
            }
            else
            {
                SaveMedia(true);
                return false;
            }

        }
        public void SaveToCatalog()
        {
            SaveMedia(true);
        }
        /// <summary>
        /// Copies the library entry into the selected wrapper, taking the library Name as the
        /// medium name, then saves it back with the event flag set. Needs a selection.
        /// </summary>
        protected void LoadElement(ILibraryElement contentElement)
        {
            var media = contentElement as XFeMedia;
            if (media != null)
            {
                SelectedMedia.MediumName = media.Name;
                SelectedMedia.LotNumber = media.LotNumber;
                SelectedMedia.PreparedBy = media.PreparedBy;
                SelectedMedia.PreparationDate = media.PreparationDate;
                SelectedMedia.Source = media.Source;
                SelectedMedia.Supplements = media.Supplements;

                SaveMedia(true);
            }
        }
        /// <summary>
        /// Takes the selection's Name, or MediumName when Name is null; an empty Name is kept. The
        /// saved entry carries BufferFactor, has MediumName set to empty, and passes SendEvent on
        /// to the service. Needs a non-null selection.
        /// </summary>
        private void SaveMedia(bool SendEvent = false)
        {
            string name = "";
            if (SelectedMedia.Name == null)
            {
                name = SelectedMedia.MediumName;
            }
            else
            {
                name = SelectedMedia.Name;
            }

            var media = new XFeMedia()
            {
                Name = name,
                MediumName = "",
                LotNumber = SelectedMedia.LotNumber,
                PreparedBy = SelectedMedia.PreparedBy,
                PreparationDate = SelectedMedia.PreparationDate,
                Source = SelectedMedia.Source,
                Supplements = SelectedMedia.Supplements,
                BufferFactor = SelectedMedia.BufferFactor,
            };
            CatalogDataService.Save<XFeMedia>(media, SendEvent);
        }
    }
}
