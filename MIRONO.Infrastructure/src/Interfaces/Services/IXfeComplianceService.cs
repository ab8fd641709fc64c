namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Finds a compliance provider by interface type; Initialize must run first.
    /// </summary>
    public interface IXfeComplianceService
    {
        /// <summary>
        /// T must be an IProvideComplianceFeatures type.
        /// </summary>
        T Get<T>() where T : IProvideComplianceFeatures;
        void Initialize();

        /// <summary>The product name the compliance licence covers.</summary>
        string LicensedProductName { get; }
    }
}
