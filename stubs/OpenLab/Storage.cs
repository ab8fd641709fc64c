// Stand-in for the shared services storage: it holds nothing, so no repository or storage service is ever handed out.
using System;

namespace Agilent.OpenLab.Storage
{
    public class StorageConnectionParameters
    {
    }

    public class StorageConnection : IDisposable
    {
        public StorageConnection(StorageConnectionParameters parameters)
        {
        }

        /// <summary>No repository is available.</summary>
        public bool TryGet(out IRepository repository)
        {
            repository = null;
            return false;
        }

        /// <summary>Hands out a storage service; there is no server to provide one.</summary>
        public T Get<T>() where T : class
        {
            throw Agilent.OpenLab.SharedServices.Server.Unavailable();
        }

        public void Dispose()
        {
        }
    }

    public interface IRepository
    {
        bool DoesPathExist(UnifiedPath path);
        bool IsFolder(UnifiedPath path);
        void CreateFolder(UnifiedPath path);
    }

    public interface IPathHelper
    {
        char PathSeparator { get; }
        UnifiedPath Append(UnifiedPath path, params string[] parts);
        UnifiedPath Combine(params string[] parts);
    }

    public class StorageType
    {
        public StorageType(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>A path in the repository: its storage and its absolute path.</summary>
    public class UnifiedPath
    {
        public UnifiedPath(StorageType storageType, string absolutePath)
        {
            StorageType = storageType;
            AbsolutePath = absolutePath;
        }

        public StorageType StorageType { get; }
        public string AbsolutePath { get; }

        public override string ToString()
        {
            return AbsolutePath;
        }
    }
}
