/*
 * Supplies the authenticator compliance feature as a shared MEF part. Login always succeeds
 * whatever user name, password or domain is passed, and logout clears the flag. The reported
 * username is always "admin".
 */
using System.ComponentModel.Composition;
using System.Security;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Mirono.Services.Security
{
    [ExportProviderAttribute(typeof(IProvideComplianceFeatures), ComplianceProvider.Authenticator)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class DefaultAuthenticator : IAuthenticateUsers, IProvideComplianceFeatures
	{
        public bool IsLoggedIn { get; private set; }

        // fake username here
        public string Username { get { return "admin"; } }

        /// <summary>
        /// Securely stored config service.
        /// </summary>
        [Import(typeof(IConfigurationService))]
        protected IConfigurationService ConfigurationService { get; set; }

        public bool Login(string uname, SecureString pwd, string domain)
        {
            // The value of the assignment is returned, so this sets IsLoggedIn and returns true in
            // one step.
            return IsLoggedIn = true;
        }

        public void Logout()
        {
            IsLoggedIn = false;
        }
    }
}
