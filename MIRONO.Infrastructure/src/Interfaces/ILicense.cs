/*
 * Read-only license state: an int expiration, demo and licensed flags, a feature name and a
 * license file path.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface ILicense
    {
        int Expiration { get; }

        bool IsDemo { get; }

        bool IsLicensed { get; }

        string FeatureName { get; }

        string LicenseFilePath { get; }
    }
}
