/*
 * Stores each library element as an XML file named Name.TypeName inside a folder named after its
 * type under the configured catalog path, and publishes a CatalogItemChangeEvent when files there
 * change. MEF creates one shared instance and calls OnImportsSatisfied once the configuration and
 * event aggregator are set; that call creates the watcher that Save and Delete switch off around
 * their own writes. Most methods send exceptions to ExceptionHelper and return a default, but Save
 * lets them reach the caller. Zip export and import move the whole catalog folder tree at once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Mirono.Services.Catalog.Catalog;

namespace Mirono.Services.Catalog
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof (ICatalogDataService))]
    public class CatalogService : ICatalogDataService, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Null until OnImportsSatisfied runs, so Save and Delete must not be called before then.
        /// </summary>
        private FileSystemWatcher _fsw;

        /// <summary>
        /// Errors in building the path are handled and also return false, so false does not tell a
        /// missing file from a failure.
        /// </summary>
        public bool Exist<T>(ILibraryElement contentElement) where T : ILibraryElement
        {
            try
            {
                string fullFileName = GetFileName<T>(contentElement);
                // Does the file exist?
                if (File.Exists(fullFileName))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return false;
        }

        /// <summary>
        /// A missing file gives false; an existing file gives true if it opens for append, and
        /// otherwise true only when a full-control allow rule is found and the file is not
        /// read-only.
        /// </summary>
        public bool CanModify<T>(ILibraryElement contentElement) where T : ILibraryElement
        {
            try
            {
                string fullFileName = GetFileName<T>(contentElement);
                if (File.Exists(fullFileName))
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(fullFileName);
                        FileSecurity fileSecurity = fileInfo.GetAccessControl();
                        // Only the type of this identifier is used, to ask for rules with
                        // SecurityIdentifier identities.
                        SecurityIdentifier worldIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                        FileSystemRights fsRight = FileSystemRights.FullControl;
                        // The rule scan checks only allow rules with full-control rights and does
                        // not look at the identity on each rule.
                        bool found = fileSecurity.GetAccessRules(true, true,
                                                                 worldIdentity.GetType()).OfType
                                                                 <FileSystemAccessRule>
                                                                 ().Where
                                                                 (r => r.AccessControlType == AccessControlType.Allow && r.FileSystemRights == fsRight).Any();
                        bool canAppend;
                        try
                        {
                            // Opening in append mode and closing at once writes nothing; it only
                            // tests whether the process may write.
                            using (new FileStream(fullFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                            {
                            }
                            canAppend = true;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // Only an access refusal falls back to the ACL check; other errors,
                            // such as an IOException from a file locked by another process, reach
                            // the outer catch and return false.
                            canAppend = false;
                        }
                        if (!canAppend)
                        {
                            return found && !fileInfo.IsReadOnly;
                        }
                    }
                    catch
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return false;
        }

        /// <summary>
        /// With RaiseEvent false the watcher is off during the write, so the service's own save
        /// publishes no change. Example: element A saved as Media goes to
        /// &lt;catalog&gt;Media\A.Media.
        /// </summary>
        public void Save<T>(ILibraryElement contentElement, bool RaiseEvent = false) where T : ILibraryElement
        {
            string fullFileName = GetFileName<T>(contentElement);
            string data = CatalogSerializer.Serialize<T>(contentElement);
            if (!RaiseEvent)
            {
                _fsw.EnableRaisingEvents = false;
            }
            File.WriteAllText(fullFileName, data);
            if (!RaiseEvent)
            {
                _fsw.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Every file with the type-name extension in the type folder is deserialized. A bad file
        /// is skipped, and the files after it are still delivered.
        /// </summary>
        public void Get<T>(Action<T> callback) where T : ILibraryElement
        {
            try
            {
                // For T named Media the pattern is *.Media, searched only in the Media folder.
                foreach (string fileName in Directory.GetFiles(GetDirectory<T>(), "*." + typeof (T).Name))
                {
                    T libElement;
                    try
                    {
                        libElement = CatalogSerializer.Deserialize<T>(File.ReadAllText(fileName));
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.HandleException(ex);
                        continue;
                    }
                    // A null result is skipped without calling the callback.
                    if (libElement != null)
                    {
                        // Invoke the callback routine
                        callback.Invoke(libElement);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Reads the single file for this element; if it is missing or cannot be read or parsed,
        /// the callback is not called.
        /// </summary>
        public void Get<T>(ILibraryElement contentElement, Action<T> callback) where T : ILibraryElement
        {
            try
            {
                string fullFileName = GetFileName<T>(contentElement);
                if (File.Exists(fullFileName))
                {
                    T libElement = CatalogSerializer.Deserialize<T>(File.ReadAllText(fullFileName));
                    if (libElement != null)
                    {
                        // Invoke the callback routine
                        callback.Invoke(libElement);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// The finally block turns the watcher back on whether the file was deleted, missing or the
        /// delete failed.
        /// </summary>
        public void Delete<T>(string name) where T : ILibraryElement
        {
            try
            {
                string fullFileName = GetFileName<T>(name);
                if (File.Exists(fullFileName))
                {
                    TraceHelper.WriteInfo("Delete; Deleting catalog item " + fullFileName);
                    _fsw.EnableRaisingEvents = false;
                    File.Delete(fullFileName);
                }
                else
                {
                    AssertHelper.Assert("Asked to delete unknown file");
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            finally
            {
                _fsw.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// The configured catalog path is joined without a separator, so it must end with a
        /// backslash. The type folder is created on demand.
        /// </summary>
        /// <summary>Writes the whole local catalog (every library element kind) to one zip file.</summary>
        public void ExportContentCatalog(string fullOutputPath)
        {
            // CreateFromDirectory throws when the target exists, so any older file is removed
            // first.
            if (File.Exists(fullOutputPath))
            {
                File.Delete(fullOutputPath);
            }
            // Entries are stored relative to the catalog folder, such as Media\A.Media, which is
            // the layout the import expects.
            ZipFile.CreateFromDirectory(ConfigurationService.Get<string>(ConfigurationSetting.PathToCatalog), fullOutputPath);
        }

        /// <summary>Adds the elements of a catalog zip file to the local catalog, replacing elements of the same name.</summary>
        public void ImportContentCatalog(string fullContentPath)
        {
            string catalog = ConfigurationService.Get<string>(ConfigurationSetting.PathToCatalog);
            using (ZipArchive archive = ZipFile.OpenRead(fullContentPath))
            {
                // Entries with an empty Name are folder entries; they are skipped and folders are
                // created from the file paths instead.
                foreach (ZipArchiveEntry entry in archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)))
                {
                    // The watcher stays on during import, so each extracted file can raise a
                    // published change.
                    string target = Path.Combine(catalog, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // The true argument overwrites an existing file of the same path.
                    entry.ExtractToFile(target, true);
                }
            }
        }

        private string GetDirectory<T>()
        {
            // Joined by plain concatenation: a configured path C:\Cat\ and type Media give
            // C:\Cat\Media\. Every call creates the folder if needed, so even Exist can create it.
            string path = ConfigurationService.Get<string>(ConfigurationSetting.PathToCatalog) + typeof (T).Name +
                          @"\";
            // Make sure the directory is available
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        private string GetFileName<T>(ILibraryElement contentElement)
        {
            // The name is used as given, so element A of type Media maps to <folder>A.Media.
            return GetDirectory<T>() + contentElement.Name + "." + typeof (T).Name;
        }

        private string GetFileName<T>(string name)
        {
            return GetDirectory<T>() + name + "." + typeof (T).Name;
        }

        #region Wire-up the events

        [Import]
        public IConfigurationService ConfigurationService { get; set; }

        [Import]
        public IEventAggregator EventAggregator { get; set; }

        /// <summary>
        /// The watcher covers subfolders because each element type has its own folder under the
        /// catalog path.
        /// </summary>
        public void OnImportsSatisfied()
        {
            // We need to watch the catalog folder for any changes
            _fsw = new FileSystemWatcher(ConfigurationService.Get<string>(ConfigurationSetting.PathToCatalog))
                       {
                           IncludeSubdirectories = true
                       };
            _fsw.Created += _fsw_Handle;
            _fsw.Deleted += _fsw_Handle;
            _fsw.Renamed += _fsw_Handle;
            _fsw.Changed += _fsw_Handle;
            _fsw.EnableRaisingEvents = true;
        }

        /// <summary>
        /// A deleted path can no longer be checked, so deletions are kept only when the path has an
        /// extension; other changes are kept only when a file exists at the path, which drops
        /// folders and files already gone.
        /// </summary>
        private void _fsw_Handle(object sender, FileSystemEventArgs fileSystemEventArgs)
        {
            // Fire the event to the client
            if (fileSystemEventArgs.ChangeType == WatcherChangeTypes.Deleted
                    ? !Path.HasExtension(fileSystemEventArgs.FullPath)
                    : !File.Exists(fileSystemEventArgs.FullPath)) // Ignore directories
            {
                return;
            }
            TraceHelper.WriteInfo(string.Format("_fsw_Handle; Detected change in Catalog Store: {0} {1}",
                                                fileSystemEventArgs.ChangeType,
                                                fileSystemEventArgs.FullPath));

            // The item type is the parent folder name: ...\Pretreatment\A.Pretreatment gives
            // Pretreatments, MiroNoMedia gives Media, and other names pass through unchanged.
            string itemType = Path.GetFileName(Path.GetDirectoryName(fileSystemEventArgs.FullPath));
            if (string.CompareOrdinal(itemType, "Pretreatment") == 0)
            {
                itemType += "s";
            }
            else if (string.CompareOrdinal(itemType, "MiroNoMedia") == 0)
            {
                itemType = "Media";
            }

            CatalogItemChangeEventArgs e = new CatalogItemChangeEventArgs(itemType, fileSystemEventArgs.ChangeType);
            // The property is read once so the null check and the publish use the same value;
            // without an aggregator the change is dropped.
            IEventAggregator eventAggregator = EventAggregator;
            if (eventAggregator == null)
            {
                return;
            }
            eventAggregator.GetEvent<CatalogItemChangeEvent>().Publish(e);
        }

        #endregion
    }
}
