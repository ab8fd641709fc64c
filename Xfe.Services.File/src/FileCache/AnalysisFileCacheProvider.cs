/*
 * Caches info on analysis result files, accepting only assays that have run and whose file name
 * ends in .asyr or .xflr, then passing them to the base FileCacheProvider's Add.
 */
using System.ComponentModel.Composition;
using System.IO;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.Services.File.FileCache
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(AnalysisFileCacheProvider))]
    public class AnalysisFileCacheProvider : FileCacheProvider
    {

        [ImportingConstructor]
        public AnalysisFileCacheProvider(IEventAggregator eventAggregator)
        {
            EventAggregator = eventAggregator;
        }

        protected override string DataFile
        {
            get
            {
                return XfeSettings.DataDirectory + "AnalysisFileInfo.xml";
            }
        }

        protected override string DesktopDataFile
        {
            get
            {
                // Every "Controller" in the full path becomes "Desktop"; if the path has none,
                // this equals DataFile.
                return (XfeSettings.DataDirectory + "AnalysisFileInfo.xml").Replace("Controller", "Desktop");
            }
        }

        public override void Add(IXfeAssay assay, bool addToDesktop = false)
        {
            if (assay.HasRun())
            {
                // The extension check is case-sensitive, so ".ASYR" is skipped; assays that fail
                // either check are silently dropped.
                if (Path.GetExtension(assay.FileName) == ".asyr" || Path.GetExtension(assay.FileName) == ".xflr")
                {
                    base.Add(assay, addToDesktop);
                }
            }
        }

    }
}
