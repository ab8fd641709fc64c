/*
 * Backs the media catalog screen in the same way as the other list view models. The base class
 * loads the "Media" table and saves its row changes, while this class converts between XFeMedia
 * objects and typed MediaRow rows. A pending XFeMedia behind the New* properties is filled by the
 * add form; the add command saves it when it has a name, starts a new one and reloads the table.
 * Update failures are shown in a warning dialog and logged instead of thrown, and
 * CheckIfNameExistInCatalog tests a name against the catalog and warns on a match.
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
    /// One shared instance per container, exported under its concrete type.
    /// </summary>
    [Export(typeof (MediaLibraryListViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class MediaLibraryListViewModel : LibraryListViewModel
    {
        /// <summary>
        /// Entry being built by the add form; replaced by a new XFeMedia after each save.
        /// </summary>
        private XFeMedia _newMedia = new XFeMedia();

        public MediaLibraryListViewModel()
            : base("Media")
        {
            Icon = "Media_Icon";
            IsDirty = false;
        }

        public string NewName
        {
            get { return _newMedia.Name; }
            set
            {
                if (String.CompareOrdinal(value, _newMedia.Name) == 0)
                {
                    return;
                }
                _newMedia.Name = value;
                RaisePropertyChanged(() => NewName);
            }
        }

        /// <summary>
        /// Bound as the description but read from and written to MediumName.
        /// </summary>
        public string NewDescription
        {
            get { return _newMedia.MediumName; }
            set
            {
                if (String.CompareOrdinal(value, _newMedia.MediumName) == 0)
                {
                    return;
                }
                _newMedia.MediumName = value;
                RaisePropertyChanged(() => NewDescription);
            }
        }

        public string NewSource
        {
            get { return _newMedia.Source; }
            set
            {
                if (String.CompareOrdinal(value, _newMedia.Source) == 0)
                {
                    return;
                }
                _newMedia.Source = value;
                RaisePropertyChanged(() => NewSource);
            }
        }

        public string NewSupplements
        {
            get { return _newMedia.Supplements; }
            set
            {
                if (String.CompareOrdinal(value, _newMedia.Supplements) == 0)
                {
                    return;
                }
                _newMedia.Supplements = value;
                RaisePropertyChanged(() => NewSupplements);
            }
        }

        public decimal? NewBufferFactor
        {
            get
            {
                // A buffer factor of exactly zero shows as an empty field.
                if (_newMedia.BufferFactor == decimal.Zero)
                {
                    return null;
                }
                return _newMedia.BufferFactor;
            }
            set
            {
                // Null is ignored, so clearing the field keeps the last number; an equal value
                // raises no notification.
                if (value == null || _newMedia.BufferFactor == value)
                {
                    return;
                }
                _newMedia.BufferFactor = value.Value;
                RaisePropertyChanged(() => NewBufferFactor);
            }
        }

        public string Header
        {
            get { return "Media"; }
        }

        private LibraryDS.MediaDataTable Media
        {
            // Typed view of the base table; null if it is not a MediaDataTable.
            get { return LibraryItems as LibraryDS.MediaDataTable; }
        }

        protected override void AddContentElement(Infrastructure.Interfaces.Services.ILibraryElement contentElement)
        {
            if (contentElement is XFeMedia)
            {
                var media = (XFeMedia) contentElement;
                // A null name is stored as an empty string; the other fields, including
                // BufferCapacity, which this class has no input for, are copied as they are.
                Media.AddMediaRow(media.Name ?? "", media.MediumName, media.Source, media.Supplements,
                                  media.BufferCapacity, media.BufferFactor);
            }
        }

        public override bool CanCancelChanges(object arg)
        {
            // Cancel needs both the base permission and pending changes.
            if (base.CanCancelChanges(arg) && IsDirty)
            {
                return true;
            }
            return false;
        }

        public override void ExecuteAddCommand(object arg)
        {
            // NewName reads the pending entry's Name, so an unnamed entry is never saved.
            if (String.IsNullOrEmpty(NewName))
            {
                return;
            }

            SaveMedia();
            // The reload clears the table, so unsaved grid edits are lost when a new entry is
            // added.
            LoadData();
        }

        private void SaveMedia()
        {
            // Stamp the user and local time, save, then start a blank entry and notify every New*
            // property so the bound inputs clear.
            _newMedia.ModifiedBy = Environment.UserName;
            _newMedia.ModifiedOn = DateTime.Now;
            _newMedia.ModifiedOnOffset = DateTimeOffset.Now;
            CatalogDataService.Save<XFeMedia>(_newMedia, false);
            _newMedia = new XFeMedia();
            RaisePropertyChanged(() => NewName);
            RaisePropertyChanged(() => NewDescription);
            RaisePropertyChanged(() => NewSource);
            RaisePropertyChanged(() => NewSupplements);
            RaisePropertyChanged(() => NewBufferFactor);
        }

        protected override void UpdateRecord(DataRow row)
        {
            // Kept outside the try so the warning can name the medium; it stays empty if the
            // failure comes before the row is read.
            string media = "";
            try
            {
                var mediaRow = row as LibraryDS.MediaRow;
                if (mediaRow == null)
                {
                    TraceHelper.WriteError("UpdateRecord; Bad Row type " + row);
                    return;
                }

                // The name for the log is read through DataSetHelper rather than the typed
                // property.
                TraceHelper.WriteInfo("UpdateRecord; Update Media - {0}", DataSetHelper.GetValue(mediaRow, "Name"));

                media = mediaRow.Name;
                // All editable columns, including both buffer values, are copied from the row's
                // current values into a new XFeMedia stamped with the current user and time.
                var mediaMeta = new XFeMedia
                {
                    Name = mediaRow.Name,
                    MediumName = mediaRow.MediumName,
                    Source = mediaRow.Source,
                    Supplements = mediaRow.Supplements,
                    ModifiedBy = Environment.UserName,
                    ModifiedOn = DateTime.Now,
                    ModifiedOnOffset = DateTimeOffset.Now,
                    BufferCapacity = mediaRow.BufferCapacity,
                    BufferFactor = mediaRow.BufferFactor
                };
                CatalogDataService.Save<XFeMedia>(mediaMeta, false);
            }
            catch (Exception err)
            {
                // Display the upset box in addition to logging the error
                string message = "Media " + media + " cannot be modified.";
                DialogService.ShowWarning("Media catalog", message, "Ok");
                // Handled rather than rethrown, so the base save loop continues with the other
                // rows.
                ExceptionHelper.HandleException(err);
            }
        }

        protected override void DeleteRecord(DataRow row)
        {
            if (row is MIRONO.Modules.Library.Model.LibraryDS.MediaRow)
            {
                // A deleted row's current values cannot be read, so the name comes from its
                // Original version and the entry is deleted by that name.
                TraceHelper.WriteInfo("DeleteRecord; Deleted Media - {0}", row["Name", DataRowVersion.Original].ToString());      
                CatalogDataService.Delete<XFeMedia>(row["Name", DataRowVersion.Original].ToString());
            }
            else
            {
                TraceHelper.WriteError("DeleteRecord; Bad Row type " + row);
            }
        }

        public bool CheckIfNameExistInCatalog(string name)
        {
            // Only the name comes from the caller; the other fields are empty strings, zeros and
            // the current user and time.
            XFeMedia media = new XFeMedia
            {
                Name = name,
                MediumName = "",
                Source = "",
                Supplements = "",
                ModifiedBy = Environment.UserName,
                ModifiedOn = DateTime.Now,
                ModifiedOnOffset = DateTimeOffset.Now,
                BufferCapacity = 0,
                BufferFactor = 0
            };
            bool exists = CatalogDataService.Exist<XFeMedia>(media);
            if (exists)
            {
                // The warning is shown here, so callers only need the returned flag.
                string message =
                    "Media " + name + " is already present in the catalog. Please use another name.";
                DialogService.ShowWarning("Media catalog", message, "Ok");
            }
            return exists;
        }
    }
}
