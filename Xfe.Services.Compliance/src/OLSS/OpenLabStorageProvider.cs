/*
 * Provides file storage on the signed-in user's Shared Services work area. Each path is resolved
 * against the instrument project: relative paths go under the project root, and absolute paths go
 * under a folder named after the instrument serial. Reads use the work-area copy or download it
 * from the repository first. Writes go only to the work area, and a CommitReadyEvent uploads a
 * file with its comment. PathHelper is set only when a connected ComplianceServiceConnectionEvent
 * arrives with a live connection, so the path-based members need that event to have happened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Net;
using System.Timers;
using CommonServiceLocator;
using Xfe.Services.Compliance.Storage;
using Agilent.OpenLab.Storage;
using Agilent.OpenLab.Storage.WorkArea;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;


namespace Xfe.Services.Compliance.OLSS
{
    /// <summary>
    /// This is exported under the same provider key as the authorizer. Shared creation means a
    /// single instance, so each event handler is subscribed only once.
    /// </summary>
    [ExportProvider(typeof(IProvideComplianceFeatures), ComplianceProvider.Sharedservices)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class OpenLabStorageProvider : IProvideStorage, IProvideComplianceFeatures, IPartImportsSatisfiedNotification
    {

        #region Private Members

        private Agilent.OpenLab.Storage.WorkArea.IWorkArea _primary;
        /// <summary>
        /// The project is fetched from the connection manager on every access and is not cached
        /// here.
        /// </summary>
        private Agilent.OpenLab.SharedServices.Project MainProject
        {
            get
            {
                return OpenLabConnectionManager.Instance.GetInstrumentProject();
            }
        }

        private string InstrumentSerial
        {
            get
            {
                return OpenLabConnectionManager.Instance.InstrumentSerial;
            }
        }

        private string Prefix => Dns.GetHostName();

        #endregion

        private IEventAggregator EventAggregator => ServiceLocator.Current.GetInstance<IEventAggregator>();
        private IPathHelper PathHelper { get; set; }

        /// <summary>
        /// Both handlers are subscribed when the instance is constructed, so events published
        /// before then are not seen.
        /// </summary>
        public OpenLabStorageProvider()
        {
            this.EventAggregator.GetEvent<CommitReadyEvent>()
           .Subscribe(Handlecommitready);
            EventAggregator.GetEvent<ComplianceServiceConnectionEvent>().Subscribe(Initialize);

        }

        private void Initialize(ComplianceConnectionEventData obj)
        {
            // Events other than "connected" are ignored and leave PathHelper as it was.
            if(obj.EventType != ComplianceConnectionEventType.COMPLIANCE_SERVICES_CONNECTED) return;
            var conn = OpenLabConnectionManager.Instance.GetConnection();


            // Before any login there is no connection, so PathHelper stays unset.
            if (conn == null) return; // No login yet.
            using (var api = new StorageConnection(conn.Storage.ConnectionParameters))
            {
                // The path helper comes from a storage connection that is disposed straight away,
                // and it is kept for all later path conversions.
                PathHelper = api.Get<IPathHelper>();
            }
        }


        /// <summary>
        /// The manager opens, or creates, a work area named after the current user on first access
        /// and returns that same one afterwards.
        /// </summary>
        private IWorkArea PrimaryWorkArea => _workAreaManager.UserWorkArea;


        #region IProvideStorage Members

        private readonly OpenLabWorkAreaManager _workAreaManager = new OpenLabWorkAreaManager();

        public char PathSeparator => Path.AltDirectorySeparatorChar;

        /// <summary>
        /// Write access opens for writing without a download, except ReadWrite with Open, which reads
        /// the existing file. Truncate replaces the file; every other mode uses CheckedCreate.
        /// </summary>
        public Stream Open(string path, System.IO.FileMode fmd = System.IO.FileMode.Open, System.IO.FileAccess fac = System.IO.FileAccess.ReadWrite, System.IO.FileShare fsh = System.IO.FileShare.ReadWrite)
        {
            var ext = Path.GetExtension(path);
            var fullPath = BuildFullPath(path);
            var p = fullPath.ToWorkAreaPath(PathHelper);
            // Any access that includes Write takes the write branch, except ReadWrite with Open.
            // For example, Write with Append gives CheckedCreate, ReadWrite with Truncate gives
            // AlwaysCreate, and ReadWrite with Open returns a read stream.
            if ((fac & System.IO.FileAccess.Write) != 0 && !(fac == System.IO.FileAccess.ReadWrite && fmd == System.IO.FileMode.Open))
            {
                return PrimaryWorkArea.OpenWrite(p, fmd == System.IO.FileMode.Truncate ? WriteMode.AlwaysCreate : WriteMode.CheckedCreate);
            }
            // The work-area copy is used first; otherwise the file is downloaded from the
            // repository. If neither works, the exception carries the full repository path.
            if (!(PrimaryWorkArea.Exists(p) || DownloadFileIfExists(fullPath)))
                throw new XfeFileNotFoundException(String.Empty,fullPath.AbsolutePath);
            return PrimaryWorkArea.OpenRead(p);
        }

        public void Delete(string path)
        {
            var fullPath = BuildFullPath(path);
            var p = fullPath.ToWorkAreaPath(PathHelper);
            // Only the work-area copy is deleted; nothing here touches the repository.
            PrimaryWorkArea.DeleteFile(p);
        }

        public bool Exists(string path)
        {
            var fullPath = BuildFullPath(path);
            var p = fullPath.ToWorkAreaPath(PathHelper);
            
            // Unlike the read methods, this checks only the work area and never consults the
            // repository.
            return PrimaryWorkArea.Exists(p);
        }

        /// <summary>
        /// The source is read from the local file system, not the work area. An existing target is
        /// overwritten only when the overwrite flag is set.
        /// </summary>
        public void Copy(string infile, string outfile, bool overwrite)
        {
            var outf = BuildFullPath(outfile);
            // With overwrite off, the target counts as existing if it is in the work area or can
            // be downloaded; checking that downloads it as a side effect.
            if (!overwrite && (Exists(outfile) || DownloadFileIfExists(outf)))
                throw new IOException($"File already exists: {outfile}");

            using (var f1 = PrimaryWorkArea.OpenWrite(outf.ToWorkAreaPath(PathHelper), WriteMode.AlwaysCreate))
            {
                // The source is a local file, so the infile is not passed through BuildFullPath.
                using (var fs = File.Open(infile, FileMode.Open, FileAccess.Read))
                {
                    fs.CopyTo(f1);
                }
            }
        }

        public bool IsReadOnly(string path)
        {
            return false;
        }

        public string ReadAllText(string path)
        {
            var fullPath = BuildFullPath(path);
            var p = fullPath.ToWorkAreaPath(PathHelper);
            // This is the same lookup as Open, but it throws a FileNotFoundException that carries
            // no path.
            if (!(PrimaryWorkArea.Exists(p) || this.DownloadFileIfExists(fullPath)))
                throw new FileNotFoundException();
            using (
                var stream = PrimaryWorkArea.OpenRead(p))
            {
                using (var sr = new StreamReader(stream))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Take a separator of '/', serial "S1" and project root R. Then "/Assays/a.xml" becomes
        /// "/S1/Assays/a.xml" before combining, "/S1/x" is combined as it is, and "Assays/a.xml" is
        /// appended to R. Absolute paths are not placed under the project root.
        /// </summary>
        private UnifiedPath BuildFullPath(string path)
        {
            var pr = MainProject.RootPath;
            UnifiedPath p = null;
            if (path.StartsWith(PathHelper.PathSeparator.ToString()))
            {
                if (!path.StartsWith($"{PathHelper.PathSeparator}{InstrumentSerial}"))
                {
                    string pathWithSerial = $"{PathHelper.PathSeparator}{InstrumentSerial}{path}";
                    p = PathHelper.Combine(pathWithSerial.Split(PathHelper.PathSeparator));
                }
                else
                {
                    p = PathHelper.Combine(path.Split(PathHelper.PathSeparator));
                }
            }
            else
            {
                p = PathHelper.Append(pr, path.Split(PathHelper.PathSeparator));
            }

            return p;
        }


        public void WriteAllText(string path, string content)
        {
            var fullPath = BuildFullPath(path);
            using (
                var stream = PrimaryWorkArea.OpenWrite(fullPath.ToWorkAreaPath(PathHelper), WriteMode.AlwaysCreate))
            {
                // Disposing the writer flushes the text and closes the work-area stream.
                // StreamWriter with no encoding given writes UTF-8 without a byte-order mark.
                using (var sr = new StreamWriter(stream))
                {
                    sr.Write(content);
                }
            }
        }

        public StreamWriter AppendText(string path)
        {
            // Append with ReadWrite takes Open's write branch with CheckedCreate; the caller owns
            // and must dispose the returned writer.
            return new StreamWriter(Open(path, FileMode.Append, FileAccess.ReadWrite, FileShare.ReadWrite));
        }

        public void WriteAllBytes(string path, byte[] bytes)
        {
            var fullPath = BuildFullPath(path);
            using (var stream = PrimaryWorkArea.OpenWrite(fullPath.ToWorkAreaPath(PathHelper), WriteMode.AlwaysCreate))
            {
                using (var bw = new BinaryWriter(stream))
                {
                    // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so
                    // the file holds exactly the given array.
                    bw.Write(bytes);
                }
            }
        }

        #region System.Linq
        public string[] GetFiles(string path, string pattern = "*.*",SearchOption so = SearchOption.TopDirectoryOnly)
        {
            var l = new List<string>();
            var fullPath = BuildFullPath(path);
            // The download only applies when the path names a file, because a repository folder
            // makes DownloadFileIfExists return false without downloading.
            DownloadFileIfExists(fullPath);
            var p = fullPath.ToWorkAreaPath(PathHelper);
            if (!PrimaryWorkArea.Exists(p))
            {
                return l.ToArray();
                
            }
            var l2 = PrimaryWorkArea.GetFiles(p, pattern);
            // Work-area paths are returned with backslashes turned into '/', matching
            // PathSeparator.
            l.AddRange(l2.Select((wp) => wp.ToString().Replace(@"\","/")));
            return l.ToArray();
        }

        /// <summary>
        /// Returns false when there is no repository, when the path is absent, or when it is a
        /// folder in the repository. Returns true when the work area already holds a folder or a
        /// modified file there, or after a download. Each call opens its own storage connection.
        /// </summary>
        bool DownloadFileIfExists(UnifiedPath path)
        {
            using (var api = new StorageConnection(OpenLabConnectionManager.Instance.GetConnection().Storage.ConnectionParameters))
            {
                // Without a repository nothing can be downloaded, so the caller gets the same
                // answer as for a file that is not in the repository.
                IRepository repo;
                if (!api.TryGet(out repo))
                {
                    TraceHelper.WriteError("DownloadFileIfExists; Couldna get repository, Cap'n!");
                    return false;
                }
                if (!repo.DoesPathExist(path)) return false;
                if (repo.IsFolder(path)) return false;
                var wap = path.ToWorkAreaPath(PathHelper);
                if(PrimaryWorkArea.IsFolder(wap)) return true;
                
                // A locally modified copy is reported as present without downloading, so local
                // edits are left in place.
                if(PrimaryWorkArea.GetFileInfo(wap).IsModified) return true;
                TraceHelper.WriteInfo($"DownloadFileIfExists; Started download of {path.AbsolutePath}");
                // This blocks until the download completes; a failure reaches the caller as an
                // AggregateException.
                PrimaryWorkArea.DownloadAsync(path).Wait();
                TraceHelper.WriteInfo($"DownloadFileIfExists; Downloaded {path.AbsolutePath} to Work Area");

            }

            return true;
        }

        #endregion System.Linq

        #endregion System.Linq

        #region IPartImportsSatisfiedNotification Members

        public void OnImportsSatisfied()
        {
        }

        #endregion

        private void Handlecommitready(CommitReadyEventArgs obj)
        {
            // The event's path goes through the same BuildFullPath rules as the other members, and
            // the upload blocks until it finishes.
            _workAreaManager.UploadFile(BuildFullPath(obj.Filepath).ToWorkAreaPath(PathHelper), obj.Comment);
        }
    }
}
