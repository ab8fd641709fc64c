using System.Security;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Defines the interface required of a class implementing user authentication
    /// </summary>
    public interface IAuthenticateUsers : IProvideComplianceFeatures
    {
        /// <summary>
        /// The password is passed as a SecureString, so it is not held as a plain string in this
        /// call.
        /// </summary>
        bool Login(string username, SecureString password, string domain);
        void Logout();
        bool IsLoggedIn { get; }
        string Username { get; }
    }
}
