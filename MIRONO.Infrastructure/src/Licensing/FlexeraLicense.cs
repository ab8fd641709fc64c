/*
 * License object for one named feature that reads its key text from a file when it is constructed.
 * IsLicensed is true only when the license is not marked as demo and that key text is non-empty.
 */
namespace MIRONO.Infrastructure.Licensing
{
    using System.ComponentModel;
    using System.IO;

    using MIRONO.Infrastructure.Interfaces;

    public class FlexeraLicense : License, ILicense
    {
        public int Expiration
        {
            get;
        }
        public bool IsDemo { get; }

        public bool IsLicensed => !this.IsDemo && !string.IsNullOrEmpty(LicenseKey);

        public string FeatureName { get; }

        public string LicenseFilePath { get; }

        public FlexeraLicense(string featureName, string licenseFilePath, int expiry, bool isDemo = false)
        {
            this.FeatureName = featureName;
            this.LicenseFilePath = licenseFilePath;
            this.Expiration = expiry;
            this.IsDemo = isDemo;
            // A null or empty path, or a file that does not exist, leaves the key empty and makes
            // IsLicensed false. The file is read only once, so later edits to it are not seen.
            LicenseKey = (!string.IsNullOrEmpty(this.LicenseFilePath) && File.Exists(this.LicenseFilePath)) ? File.ReadAllText(this.LicenseFilePath) : string.Empty;
        }

        /// <summary>
        /// Holds no resources, so disposing does nothing.
        /// </summary>
        public override void Dispose()
        {
        }

        public override string LicenseKey { get; }
    }
}
