using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.FileCache;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.File.FileCache
{
    /// <summary>
    /// Keeps the file info of assay files, keyed by path, in an XML file (DataFile), and a second
    /// copy for the desktop (DesktopDataFile) when that path differs. Lists the cached files, or
    /// the files of a folder, read once and then taken from the cache while unchanged.
    /// </summary>
    public abstract class FileCacheProvider
    {
        /// <summary>
        /// Shared by every cache; guards the cached lists and their files.
        /// </summary>
        public static object SettingsLock = new object();
        private static readonly XmlSerializer FileCacheSerializerObj = new XmlSerializer(typeof(global::XfeFileManager.FileCache.FileCache));

        private global::XfeFileManager.FileCache.FileCache _cache;
        private global::XfeFileManager.FileCache.FileCache _desktopCache;

        protected IEventAggregator EventAggregator { get; set; }

        protected abstract string DataFile { get; }

        protected abstract string DesktopDataFile { get; }

        /// <summary>
        /// Adds or replaces the info of an assay file. The desktop copy is kept only when its path
        /// differs from DataFile. Errors are traced, never thrown to the caller.
        /// </summary>
        public virtual void Add(IXfeAssay assay, bool addToDesktop = false)
        {
            if (assay == null || string.IsNullOrWhiteSpace(assay.FileName))
            {
                return;
            }

            try
            {
                lock (SettingsLock)
                {
                    var cache = GetCache(addToDesktop);
                    if (cache == null)
                    {
                        return;
                    }

                    cache.List[assay.FileName] = new XfeAssayFileInfo(null, assay);
                    Save(cache, addToDesktop ? DesktopDataFile : DataFile);
                }

                Notify();
            }
            catch (Exception err)
            {
                TraceHelper.WriteError("Add; Failed to add {0} to the file cache. {1}", assay.FileName, err);
            }
        }

        /// <summary>
        /// Removes a file from both caches.
        /// </summary>
        public void Remove(string fileName)
        {
            try
            {
                lock (SettingsLock)
                {
                    if (GetCache(false).List.Remove(fileName))
                    {
                        Save(_cache, DataFile);
                    }

                    var desktop = GetCache(true);
                    if (desktop != null && desktop.List.Remove(fileName))
                    {
                        Save(desktop, DesktopDataFile);
                    }
                }
            }
            catch (Exception err)
            {
                TraceHelper.WriteError("Remove; Failed to remove {0} from the file cache. {1}", fileName, err);
            }
        }

        /// <summary>
        /// Tells listeners that the cache changed.
        /// </summary>
        public void Refresh()
        {
            Notify();
        }

        public void Notify()
        {
            if (EventAggregator != null)
            {
                EventAggregator.GetEvent<AssayCacheUpdatedEvent>().Publish(DateTime.Now);
            }
        }

        /// <summary>
        /// Lists up to count files with one of the extensions, most recently added first: the
        /// files of the folder path when it exists, otherwise the cached files that still exist.
        /// The callback always gets a list; a failure comes as its exception. Nothing is called
        /// back once the token is cancelled.
        /// </summary>
        public void GetFileInfo(string path, List<string> extensions, int count, CancellationToken token, Action<List<IXfeAssayFileInfo>, Exception> callback)
        {
            var files = new List<IXfeAssayFileInfo>();
            Exception error = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                {
                    files = ReadFolder(path, extensions, SearchOption.TopDirectoryOnly, token);
                }
                else
                {
                    lock (SettingsLock)
                    {
                        files = GetCache(false).List.Values
                            .Where(info => HasExtension(info.FileName, extensions) && System.IO.File.Exists(info.FileName))
                            .Cast<IXfeAssayFileInfo>().ToList();
                    }
                }

                files = files.OrderByDescending(info => info.DateAdded).Take(count).ToList();
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("GetFileInfo; Failed to list the files of {0}. {1}", path, ex);
                error = ex;
            }

            if (!token.IsCancellationRequested)
            {
                callback(files, error);
            }
        }

        /// <summary>
        /// Reads the info of the files with one of the extensions in a folder. A file whose cached
        /// info is newer than the file is not read again; a file that cannot be read as an assay
        /// is skipped. New infos are saved to the cache without notifying.
        /// </summary>
        protected List<IXfeAssayFileInfo> ReadFolder(string folder, IList<string> extensions, SearchOption option, CancellationToken token)
        {
            var files = new List<IXfeAssayFileInfo>();
            var changed = false;
            foreach (var file in Directory.GetFiles(folder, "*.*", option).Where(f => HasExtension(f, extensions)))
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }

                XfeAssayFileInfo info;
                lock (SettingsLock)
                {
                    GetCache(false).List.TryGetValue(file, out info);
                }

                if (info == null || info.DateAdded < System.IO.File.GetLastWriteTime(file))
                {
                    var assay = ReadAssay(file);
                    if (assay == null)
                    {
                        TraceHelper.WriteWarning("ReadFolder; {0} cannot be read as an assay and is not listed.", file);
                        continue;
                    }

                    using (assay)
                    {
                        info = new XfeAssayFileInfo(null, assay);
                    }

                    lock (SettingsLock)
                    {
                        GetCache(false).List[file] = info;
                    }

                    changed = true;
                }

                files.Add(info);
            }

            if (changed)
            {
                try
                {
                    lock (SettingsLock)
                    {
                        Save(_cache, DataFile);
                    }
                }
                catch (Exception err)
                {
                    TraceHelper.WriteError("ReadFolder; Failed to save the file cache. {0}", err);
                }
            }

            return files;
        }

        private static XfeAssay ReadAssay(string file)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var assay = XfeAssaySerializer.Deserialize(stream);
                if (assay != null)
                {
                    assay.FileName = file;
                    assay.Name = Path.GetFileNameWithoutExtension(file);
                }

                return assay;
            }
        }

        private static bool HasExtension(string file, IEnumerable<string> extensions)
        {
            var ext = Path.GetExtension(file);
            return extensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The cache, loaded on first use; the desktop cache is null when its path is DataFile.
        /// </summary>
        private global::XfeFileManager.FileCache.FileCache GetCache(bool desktop)
        {
            if (!desktop)
            {
                return _cache ?? (_cache = Load(DataFile));
            }

            if (DesktopDataFile == DataFile)
            {
                return null;
            }

            return _desktopCache ?? (_desktopCache = Load(DesktopDataFile));
        }

        private static global::XfeFileManager.FileCache.FileCache Load(string file)
        {
            TraceHelper.WriteInfo("Load; Data File: {0}", file);
            if (System.IO.File.Exists(file))
            {
                try
                {
                    using (var reader = new XmlTextReader(new StringReader(System.IO.File.ReadAllText(file))) { DtdProcessing = DtdProcessing.Prohibit })
                    {
                        return (global::XfeFileManager.FileCache.FileCache)FileCacheSerializerObj.Deserialize(reader);
                    }
                }
                catch (Exception err)
                {
                    TraceHelper.WriteError("Load; Error while reading the file cache {0}. Operation will proceed with empty cache. {1}", file, err);
                }
            }

            return new global::XfeFileManager.FileCache.FileCache();
        }

        private static void Save(global::XfeFileManager.FileCache.FileCache cache, string file)
        {
            using (var sw = new StringWriter())
            {
                FileCacheSerializerObj.Serialize(sw, cache);
                System.IO.File.WriteAllText(file, sw.ToString());
            }
        }
    }
}
