namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Interface to abstract whatever implements a license.
    /// </summary>
    public interface ILicenseUsage
    {
        /// <summary>
        /// Links a license to the product and feature name it covers.
        /// </summary>
        ILicense License { get; }
        string LicensedProductName { get; }
        string FeatureName { get; }
    }
}
