using System;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure.Update
{
    /// <summary>
    /// A report generator (an export format with its template archive) offered as deployable content:
    /// its id, name, export type, icon, file filter and archive file name, the version deployed and the
    /// latest version known, and where it is in deployment.
    /// </summary>
    [Serializable]
    public class ReportGeneratorContentPackage : IPackageContent
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Message { get; set; }

        public bool RebootRequired { get; set; }

        public ContentState State { get; set; }

        public SerializableVersion ContentVersion { get; set; }

        public SerializableVersion LatestVersion { get; set; }

        public ExportType Type { get; set; }

        public string Icon { get; set; }

        public string FileFilter { get; set; }

        public string Filename { get; set; }

        /// <summary>Whether the user left this package selected for installing or updating.</summary>
        public bool Updating { get; set; }
    }
}
