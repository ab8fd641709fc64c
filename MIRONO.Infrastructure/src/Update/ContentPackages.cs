using System;
using System.Collections.Generic;
using System.IO;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Infrastructure.Update
{
    /// <summary>The fields every content package shares.</summary>
    [Serializable]
    public abstract class ContentPackageBase : IPackageContent
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Message { get; set; }

        public bool RebootRequired { get; set; }

        public ContentState State { get; set; }

        public SerializableVersion ContentVersion { get; set; }
    }

    /// <summary>Content found as files (assay templates, plate, cartridge or catalog files) to be copied in.</summary>
    public class FileContentPackage : ContentPackageBase
    {
        public FileContentPackage()
        {
            Files = new List<FileInfo>();
        }

        public List<FileInfo> Files { get; private set; }
    }

    /// <summary>Content found as one XML document (an instrument configuration update).</summary>
    public class XmlContentPackage : ContentPackageBase
    {
        public string Payload { get; set; }
    }

    /// <summary>The report generators that can be installed or updated at once; the user picks which.</summary>
    public class ReportGeneratorMassUpdatePackage : ContentPackageBase
    {
        public ReportGeneratorMassUpdatePackage()
        {
            Updates = new List<ReportGeneratorContentPackage>();
        }

        public List<ReportGeneratorContentPackage> Updates { get; private set; }
    }
}
