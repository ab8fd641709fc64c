/*
 * Cache of directory entries that can be refreshed, read as a size-limited list or as favorites,
 * added to, synced with folder names, and saved.
 */
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IDirectoryCacheProvider
    {
        void Refresh();
        List<IXfeDirectoryInfo> GetDirectoryInfo(int listSize);
        List<MIRONO.Infrastructure.Interfaces.Services.IXfeDirectoryInfo> GetFavoriteDirectoryInfo();
        /// <summary>
        /// The desktop flags on Add, Remove and Save all default to false.
        /// </summary>
        void Add(string fileName, bool addToDesktop = false);
        void SyncFavorites(List<string> folders);
        bool Remove(IXfeDirectoryInfo dir, bool saveToDesktop = false);
        void Save(bool saveToDesktop = false);
    }
}
