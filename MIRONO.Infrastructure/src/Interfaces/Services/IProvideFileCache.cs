using System;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Interface to mark a class as a provider of Assay file information in the background.
    /// </summary>
    public interface IProvideFileCache : IProvideComplianceFeatures
    {
        /// <summary>
        /// Results come back through the callback: a list on success or an exception on failure.
        /// TopFolderOnly defaults to false, so subfolders are searched too.
        /// </summary>
        void GetFileInfo(string dir, int listSize, Action<List<IXfeAssayFileInfo>, Exception> callback, bool TopFolderOnly = false);
        /// <summary>
        /// Signals the cache, for example when the files it holds info for may have changed.
        /// </summary>
        void Notify();
    }
}
