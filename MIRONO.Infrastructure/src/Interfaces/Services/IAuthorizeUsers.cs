using MIRONO.Infrastructure.Security;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Defines the interface required of a class implementing user authorization
    /// </summary>
    public interface IAuthorizeUsers : IProvideComplianceFeatures
    {
        /// <summary>
        /// CurrentRole gives the role used for permission checks.
        /// </summary>
        Role CurrentRole { get; }
    }
}
