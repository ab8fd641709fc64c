using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml;
using System.Xml.Serialization;
using MIRONO.Client.Domain.FileCache;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Microsoft.Practices.Prism.Events;

namespace Xfe.Services.File.FileCache
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(MIRONO.Infrastructure.Interfaces.IDirectoryCacheProvider))]
    public class DirectoryCacheProvider : IDirectoryCacheProvider, IPartImportsSatisfiedNotification
    {
        #region members
        private static readonly XmlSerializer XfeDirectoryInfoSerialzerObj = new XmlSerializer(typeof(SerializableDictionary<string, XfeDirectoryInfo>));
        
        // Using a dictionary for performance/readability rather than searching a list
        private SerializableDictionary<string, XfeDirectoryInfo> _data;

        // Similar to the above member but for vortex specific content
        private SerializableDictionary<string, XfeDirectoryInfo> _data2;

        // Imports
        [Import]
        protected IEventAggregator EventAggregator { get; set; }

        /// <summary>
        /// Lock to serialize access to settings
        /// </summary>
        public static object SettingsLock = new object();

        #endregion

        #region constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public DirectoryCacheProvider()
        {
            // Load runs before MEF sets EventAggregator, so loading never publishes; Notify skips
            // publishing while it is null.
            Load();
        }

        #endregion

        #region public member functions and callbacks

        /// <summary>
        /// Refresh, notify.
        /// </summary>
        public void Refresh()
        {
            Notify();
        }

        /// <summary>
        /// Get a list of the most recently accessed files.
        /// </summary>
        /// <param name="listSize">Number of files to list.</param>
        /// <returns>List of file info objects.</returns>
        public List<IXfeDirectoryInfo> GetDirectoryInfo(int listSize)
        {
            // Newest first by the time each entry was added (a re-accessed folder is added anew);
            // favourites are included and count toward listSize.
            return _data.Values.OrderByDescending(item => item.DateAdded).Take(listSize).ToList().Cast<IXfeDirectoryInfo>().ToList();
        }

        public List<IXfeDirectoryInfo> GetFavoriteDirectoryInfo()
        {
            // Only favourites from the main cache are returned, never from the desktop cache.
            return _data.Values.Where(item => item.Type == DirectoryType.Favorite).ToList<IXfeDirectoryInfo>();
        }


        /// <summary>
        /// Add a new file to the most recently accessed file list.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="addToDesktop"></param>
        public void Add(string fileName, bool addToDesktop = false)
        {
            try
            {
                var dirCollection = _data;
                if (addToDesktop)
                {
                    dirCollection = _data2;
                }
                if (dirCollection == null)
                {
                    return; // Nothing to index
                }

                // First, add the root directory if not there. It will already contain otherwise.
                var di = new DirectoryInfo(Path.GetDirectoryName(fileName));
                // Keys may be stored with or without a trailing backslash (favourites are added
                // without one), so both forms are checked before adding to avoid a duplicate entry
                // for the same folder.
                if (!dirCollection.ContainsKey(di.FullName + "\\") && !dirCollection.ContainsKey(di.FullName))
                {

                    dirCollection.Add(di.FullName + "\\", new XfeDirectoryInfo
                    {
                        Directory = di.FullName + "\\",
                        Name = di.Name,
                        Type = DirectoryType.File,
                        DriveType = GetDriveType(di)
                    });
                }
                else
                {
                    // It's possible that we have a directory that exists, but is really a file that was just saved.
                    // After we Add a new file though, any POD screen or file open needs to open up to the directory, so check to see if we are trying
                    // to open up a directory that exists as a fileOrDirectory, and remove that fileOrDirectory and replace it with a directory.
                    string subDirName = di.FullName + "\\";
                    XfeDirectoryInfo fileOrDir;
                    // Only the backslash-suffixed key is replaced, and favourites are never
                    // demoted; a favourite keyed without the backslash is left untouched.
                    if (dirCollection.TryGetValue(subDirName, out fileOrDir) && fileOrDir.Type != DirectoryType.Favorite)
                    {
                        // Remove saves and notifies on its own, so this path writes the file
                        // twice: once after removal and once in Save below.
                        Remove(fileOrDir,addToDesktop);
                        dirCollection.Add(di.FullName + "\\", new XfeDirectoryInfo
                        {
                            Directory = di.FullName + "\\",
                            Name = di.Name,
                            Type = DirectoryType.File,
                            DriveType = GetDriveType(di)
                        });

                    }
                }

                // Save
                Save(addToDesktop);
            }
            catch (Exception err)
            {
                // The err.Message was "Collection was modified"
                if (err is InvalidOperationException || err.Message.Contains("Collection was modified"))
                {
                    // Log nothing and continue
                }
                else
                {
                    TraceHelper.WriteError("Add; Failed to add file directory to the recent directories list. {0}", err);
                }
            }
        }

        /// <summary>
        /// iterate list of expected assay or controller folders that should have favorite status.
        /// remove those that no longer apply, and add new assay or controller favorite status objects.
        /// </summary>
        /// <param name="folders"> list of paths that should have favorite status </param>
        public void SyncFavorites(List<string>folders)
        {
            // The snapshot with ToList is required because entries are removed from _data inside
            // the loop. Keys are compared exactly, so a favourite stored with a trailing backslash
            // is dropped unless folders lists it the same way.
            foreach (var kvp in _data.Where(item => item.Value.Type == DirectoryType.Favorite).ToList())
            {
                if (!folders.Contains(kvp.Key))
                {
                    _data.Remove(kvp.Key);
                }
            }

            var foldersToAdd = new List<string>();
            var favoriteFolders = _data.Where(item => item.Value.Type == DirectoryType.Favorite).ToList();
            foreach (var folder in folders)
            {
                var found = false;
                foreach (var favorite in favoriteFolders)
                {
                    if (folder == favorite.Key)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    foldersToAdd.Add(folder);
                }
            }

            if (foldersToAdd.Count > 0)
            {
                foreach (var folder in foldersToAdd)
                {
                    try
                    {
                        var di = new DirectoryInfo(folder);
                        // A drive root such as "D:\" already ends in a backslash, so an existing
                        // recent entry for it is promoted to favourite. If no entry exists, the
                        // else branch adds one under di.FullName.
                        if (di.Name == di.Root.Name && _data.ContainsKey(di.FullName + "\\"))
                        {
                            var xDir = _data[di.FullName + "\\"];
                            if (xDir.Type != DirectoryType.Favorite)
                            {
                                xDir.Type = DirectoryType.Favorite;
                            }
                        }
                        else if (!_data.ContainsKey(di.FullName))
                        {
                            // We don't have this in the list. Add it as a favorite.
                            _data.Add(di.FullName, new XfeDirectoryInfo
                            {
                                Directory = di.FullName,
                                Name = di.Name,
                                Type = DirectoryType.Favorite,
                                DriveType = GetDriveType(di)
                            });
                        }
                        else
                        {
                            // Set the type to favorite if not already. Could be there as a recent, in which case we don't want to lose that.
                            var xDir = _data[di.FullName];
                            if (xDir.Type != DirectoryType.Favorite)
                            {
                                xDir.Type = DirectoryType.Favorite;
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        TraceHelper.WriteError("SyncFavorites; Failed to sync favorites to the recent directories list. {0} ", err);
                    }
                }
            }

            // Only the main cache is written; favourites are never kept in the desktop cache.
            Save();
        }

        /// <summary>
        /// iterate through collection and remove match
        /// IndexOf not always reliable for a KVP list
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="saveToDesktop"></param>
        /// <returns>bool indicating success of removal</returns>
        public bool Remove(IXfeDirectoryInfo dir, bool saveToDesktop = false)
        {
            bool bRemoved=false;
            try
            {
                if (!saveToDesktop)
                {
                    // The lookup key is dir.Directory, so the entry must have been stored under
                    // exactly that string, backslash included.
                    bRemoved = _data.Remove(dir.Directory);
                }
                else
                {
                    bRemoved = _data2.Remove(dir.Directory);
                }
                // Saving runs even when nothing was removed, which also raises the update event.
                Save(saveToDesktop);
            }
            catch (Exception err)
            {
                TraceHelper.WriteError("Remove; Failed to remove directory. {0}", err);
            }
            finally
            {
                if (!bRemoved)
                {
                    // Being in the finally block, this is also logged after an exception, in
                    // addition to the error above.
                    TraceHelper.WriteError("Remove; Failed to remove file directory from the recent directories list");
                }
            }
            return bRemoved;
        }

        #endregion

        #region private member functions and helpers

        protected string DataFile { get { return XfeSettings.DataDirectory + "DirectoryInfo.xml"; } }
        /// <summary>
        /// The desktop file path differs only when the data directory contains "Controller";
        /// otherwise both paths are equal and Load sets _data2 to null.
        /// </summary>
        protected string DesktopDataFile { get { return DataFile.Replace("Controller", "Desktop"); } }

        /// <summary>
        /// Subscribe to drive load/unload events.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Subscribe();
        }

        /// <summary>
        /// Subscribe to the proper events
        /// </summary>
        private void Subscribe()
        {
            EventAggregator.GetEvent<LogicalDriveAdded>().Subscribe(OnLogicalDriveAdded);
            EventAggregator.GetEvent<LogicalDriveRemoved>().Subscribe(OnLogicalDriveRemoved);
        }

        /// <summary>
        /// A drive has been removed. Check for status change. Notify.
        /// </summary>
        /// <param name="obj"></param>
        private void OnLogicalDriveRemoved(XfeDriveEventArgs obj)
        {
            RescanAvailability();
            Notify();
        }

        /// <summary>
        /// A drive has been added. Check for status change. Notify. 
        /// </summary>
        /// <param name="obj"></param>
        private void OnLogicalDriveAdded(XfeDriveEventArgs obj)
        {
            RescanAvailability();
            Notify();
        }

        /// <summary>
        /// Unsubscribe from the proper events.
        /// </summary>
        private void Unsubscribe()
        {
        }

        /// <summary>
        /// Re-scan availability based on current drive list.
        /// </summary>
        private void RescanAvailability()
        {
            foreach (var fileInfo in _data.Values)
            {
                // Only the main cache is rescanned; desktop entries keep their previous
                // availability.
                fileInfo.IsAvailable = Directory.Exists(fileInfo.DirectoryName);
            }
        }

        private void TakeOwnership()
        {
            try
            {
                var f = new FileInfo(DataFile);
                var accessControl = f.GetAccessControl();

                // If the current user already owns the file, no ACL change is attempted.
                if ((accessControl.GetOwner(typeof(SecurityIdentifier)) == WindowsIdentity.GetCurrent().User))
                {
                    return;
                }

                if (XfeHelper.TakeFileOwnership(DataFile))
                {
                    TraceHelper.WriteInfo("TakeOwnership; Ownership of {0} transferred.", DataFile);
                }
                else
                {
                    TraceHelper.WriteWarning("TakeOwnership; Could not take ownership of {0}", DataFile);
                }

                if (XfeHelper.SetFullControl(DataFile))
                {
                    TraceHelper.WriteInfo("TakeOwnership; User has Full Control ACL for {0}", DataFile);
                }
                else
                {
                    TraceHelper.WriteWarning("TakeOwnership; Could not add Full Control ACL for {0}", DataFile);
                }
            }
            catch (Exception err)
            {
                TraceHelper.WriteError("TakeOwnership; While attempting to take ownership of the directory cache: {0}", err);
            }
        }

        /// <summary>
        /// Notify interested parties of modifications.
        /// </summary>
        private void Notify()
        {
            if (EventAggregator != null)
            {
                EventAggregator.GetEvent<AssayDirectoryCacheUpdatedEvent>().Publish(DateTime.Now);
            }
        }

        /// <summary>
        /// Save the list.
        /// </summary>
        public void Save(bool saveToDesktop = false)
        {
            // The static lock is shared by every instance and guards file access only; the
            // dictionaries themselves are changed outside it.
            lock (SettingsLock)
            {
                var lst = _data;
                var filePath = DataFile;
                if (saveToDesktop) // wants the desktop/vortex path file and has one to give
                {
                    lst = _data2;
                    filePath = DesktopDataFile;
                }

                using (var sw = new StringWriter())
                {
                    XfeDirectoryInfoSerialzerObj.Serialize(sw, lst);
                    // WriteAllText replaces the whole file, so a crash midway can leave a
                    // truncated file that Load then recovers from the X:\ backup.
                    System.IO.File.WriteAllText(filePath, sw.ToString());
                }
            }

            // Notify runs outside the lock, so subscribers can call back into Save without holding
            // SettingsLock.
            Notify();
        }

        /// <summary>
        /// Load the file. If no file exists, create one for future use.
        /// </summary>
        private void Load()
        {
            lock (SettingsLock)
            {
                TraceHelper.WriteInfo($"Load; Data File: {DataFile}");
                if (System.IO.File.Exists(DataFile))
                {
                    try
                    {
                        TakeOwnership();

                        var sr = new StringReader(System.IO.File.ReadAllText(DataFile));
                        _data = (SerializableDictionary<string, XfeDirectoryInfo>)XfeDirectoryInfoSerialzerObj.Deserialize(new XmlTextReader(sr));

                        OnDataLoaded();
                    }
                    catch (Exception err)
                    {
                        TraceHelper.WriteError("Load; Error while attempting to read Directory Cache file. Attempting retrieval from backup.\r\n{0}", err);
                        LoadFromXDrive();
                    }
                }
                else
                {
                    _data = new SerializableDictionary<string, XfeDirectoryInfo>();
                }

                // for vortex compatibility
                if (System.IO.File.Exists(DesktopDataFile) && DataFile != DesktopDataFile)
                {
                    try
                    {
                        // This checks and takes ownership of the primary DataFile, not
                        // DesktopDataFile.
                        TakeOwnership();

                        var sr = new StringReader(System.IO.File.ReadAllText(DesktopDataFile));
                        _data2 = (SerializableDictionary<string, XfeDirectoryInfo>)XfeDirectoryInfoSerialzerObj.Deserialize(new XmlTextReader(sr));
                    }
                    catch (Exception err)
                    {
                        // On failure the desktop cache has no backup recovery, so _data2 keeps
                        // whatever value it had before.
                        TraceHelper.WriteError("Load; Error while attempting to read Directory Cache file. Attempting retrieval from backup.\r\n{0}", err);
                    }
                }
                else
                {
                    _data2 = null;
                }
            }     
        }

        private void LoadFromXDrive()
        {
            // The backup is the same path with its root swapped for X:\, e.g.
            // C:\Data\Controller\DirectoryInfo.xml becomes X:\Data\Controller\DirectoryInfo.xml.
            // Every failure here leaves _data as an empty dictionary, so callers never see it null
            // after Load.
            var backupFile = DataFile.Replace(Path.GetPathRoot(DataFile), "X:\\");

            if (!System.IO.File.Exists(backupFile))
            {
                TraceHelper.WriteError("LoadFromXDrive; No backup Directory Cache found. Operation will proceed with empty cache.");

                _data = new SerializableDictionary<string, XfeDirectoryInfo>();
                return;
            }

            try
            {
                // Copy the backup cache over
                System.IO.File.Copy(backupFile, DataFile, true);

                using (var sr = new StringReader(System.IO.File.ReadAllText(DataFile)))
                {
                    _data = (SerializableDictionary<string, XfeDirectoryInfo>)XfeDirectoryInfoSerialzerObj.Deserialize(new XmlTextReader(sr));

                    OnDataLoaded();
                }
            }
            catch (Exception err)
            {
                TraceHelper.WriteError("LoadFromXDrive; Error while attempting to restore the Directory Cache from backup for use: {0} ", err);
                TraceHelper.WriteError("LoadFromXDrive; Operation will proceed with empty cache.");

                _data = new SerializableDictionary<string, XfeDirectoryInfo>();
            }
        }

        /// <summary>
        /// Event handler called when data has been loaded into the <see cref="_data" /> collection.
        /// 
        /// Allows for post-processing of the data.
        /// </summary>
        private void OnDataLoaded()
        {
            // Perform on-load setup.
            foreach (XfeDirectoryInfo info in _data.Values)
            {
                try
                {

                    // A zero value means the drive type was never set or was lost; it is resolved
                    // from the path again.
                    if (info.DriveType == 0)
                    {
                        var di = new DirectoryInfo(info.Directory);
                        TraceHelper.WriteInfo("OnDataLoaded; Unknown Drive Type for directory {0}", di.Name);
                        info.DriveType = GetDriveType(di);
                        TraceHelper.WriteInfo("OnDataLoaded; Resolved unknown drive type as {0}", info.DriveType.ToString());
                    }
                    else if (info.DriveType == DriveType.NoRootDirectory)
                    {
                        TraceHelper.WriteInfo(
                            "OnDataLoaded; NoRootDirectory Drive Type for directory {0}", info.Name);
                        // NoRootDirectory is treated as Network, which matches GetDriveType for
                        // entries whose network drive was disconnected.
                        info.DriveType = DriveType.Network;
                        TraceHelper.WriteInfo("OnDataLoaded; Setting drive type to Network for directory {0}",
                            info.Name);
                    }
                }
                catch (Exception err)
                {
                    TraceHelper.WriteError(
                        "OnDataLoaded; Error while attempting to get DirectoryInfo for path: {0}, {1} ",
                        info.Directory, err);
                    TraceHelper.WriteError("OnDataLoaded; Proceed with unknown drive type.");
                }
            }
        }

        public DriveType GetDriveType(DirectoryInfo di)
        {
            try
            {
                // UNC paths such as \\server\share are reported as Network without querying
                // DriveInfo.
                if (di.FullName.StartsWith("\\"))
                    return DriveType.Network;
                if (Path.IsPathRooted(di.FullName))
                {
                    var driveInfo = new DriveInfo(Path.GetPathRoot(di.FullName));
                    // An unmapped drive letter reports NoRootDirectory; it is treated as a network
                    // drive that is currently disconnected.
                    if (driveInfo.DriveType == DriveType.NoRootDirectory)
                    {
                        TraceHelper.WriteInfo(
                            "GetDriveType; NoRootDirectory Drive Type for directory {0}", di.Name);

                        TraceHelper.WriteInfo("GetDriveType; Setting drive type to Network for directory {0}",
                            di.Name);
                        return DriveType.Network;

                    }
                    return driveInfo.DriveType;
                }
            }
            catch (Exception err)
            {
                TraceHelper.WriteError("GetDriveType; Error determining DriveType of folder path. {0}", err);
            }
            // Relative paths and errors both fall through to Unknown.
            return DriveType.Unknown;
        }
        #endregion
    }
}
