// Stand-in for the shared services work areas (local copies of the repository): there are none, and none can be opened or created.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Agilent.OpenLab.SharedServices;

namespace Agilent.OpenLab.Storage.WorkArea
{
    public enum WriteMode { CheckedCreate, AlwaysCreate }

    public interface IWorkArea
    {
        bool Exists(WorkAreaPath path);
        bool IsFolder(WorkAreaPath path);
        WorkAreaFileInfo GetFileInfo(WorkAreaPath path);
        Stream OpenRead(WorkAreaPath path);
        Stream OpenWrite(WorkAreaPath path, WriteMode mode);
        void DeleteFile(WorkAreaPath path);
        IEnumerable<WorkAreaPath> GetFiles(WorkAreaPath path, string pattern);
        Task DownloadAsync(UnifiedPath path);
        Task UploadAsync(WorkAreaPath path, string comment);
        void Close();
    }

    public class WorkAreaFileInfo
    {
        public bool IsModified { get; set; }
    }

    public static class WorkAreas
    {
        public static IEnumerable<string> GetWorkAreaNames()
        {
            return Enumerable.Empty<string>();
        }

        public static IWorkArea Open(string name, Connection connection)
        {
            throw Server.Unavailable();
        }

        public static IWorkArea Create(string name, Connection connection)
        {
            throw Server.Unavailable();
        }
    }

    /// <summary>A path inside a work area, the same as the repository path it copies.</summary>
    public class WorkAreaPath
    {
        private readonly string _path;

        internal WorkAreaPath(string path)
        {
            _path = path;
        }

        public string FileName => _path.Substring(_path.LastIndexOf('/') + 1);

        public WorkAreaPath Append(string name)
        {
            return new WorkAreaPath(_path.TrimEnd('/') + "/" + name);
        }

        public override string ToString()
        {
            return _path;
        }
    }

    public static class WorkAreaPathExtensions
    {
        public static WorkAreaPath ToWorkAreaPath(this UnifiedPath path, IPathHelper pathHelper)
        {
            return new WorkAreaPath(path.AbsolutePath);
        }

        public static WorkAreaPath ToWorkAreaPath(this UnifiedPath path, IRepository repository)
        {
            return new WorkAreaPath(path.AbsolutePath);
        }
    }
}
