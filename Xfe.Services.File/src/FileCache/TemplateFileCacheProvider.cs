using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.File.FileCache
{
    /// <summary>
    /// The file-system file cache of the compliance features: lists the assay templates of a
    /// folder from their cached file info.
    /// </summary>
    [ExportProvider(typeof(IProvideComplianceFeatures), ComplianceProvider.FileSystem)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class TemplateFileCacheProvider : FileCacheProvider, IProvideFileCache
    {
        private static readonly List<string> TemplateExtensions = new List<string> { ".asyt" };

        [ImportingConstructor]
        public TemplateFileCacheProvider(IEventAggregator eventAggregator)
        {
            EventAggregator = eventAggregator;
        }

        protected override string DataFile
        {
            get
            {
                return XfeSettings.DataDirectory + "TemplateFileInfo.xml";
            }
        }

        protected override string DesktopDataFile
        {
            get
            {
                return DataFile;
            }
        }

        /// <summary>
        /// Calls back with up to listSize templates of dir, subfolders included unless
        /// TopFolderOnly; a folder that does not exist has none.
        /// </summary>
        public void GetFileInfo(string dir, int listSize, Action<List<IXfeAssayFileInfo>, Exception> callback, bool TopFolderOnly = false)
        {
            var files = new List<IXfeAssayFileInfo>();
            Exception error = null;
            try
            {
                if (Directory.Exists(dir))
                {
                    files = ReadFolder(dir, TemplateExtensions, TopFolderOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories, CancellationToken.None)
                        .Take(listSize).ToList();
                }
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("GetFileInfo; Failed to list the templates of {0}. {1}", dir, ex);
                error = ex;
            }

            callback(files, error);
        }
    }
}
