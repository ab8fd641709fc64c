/*
 * Supplies the authorizer compliance feature as a shared MEF part, exported under the
 * ComplianceProvider.Authenticator key, and the current role it reports is always Role.SuperUser.
 */
using System.ComponentModel.Composition;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Security;

namespace Mirono.Services.Security
{
    [ExportProviderAttribute(typeof(IProvideComplianceFeatures), ComplianceProvider.Authenticator)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class DefaultAuthorizer : IAuthorizeUsers, IProvideComplianceFeatures
    {
        // fake role here
        public Role CurrentRole { get { return Role.SuperUser; } }
    }
}
