/*
 * Answers permission checks for the application as one shared MEF export, and CanDo grants every
 * operation without consulting anything. The permission manager is fetched from the imported
 * compliance service on each access. The user manager comes from the global service locator rather
 * than through MEF.
 */
using CommonServiceLocator;
using System.ComponentModel.Composition;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;

namespace EvroZo
{
    [Export(typeof(ISecurityService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class SecurityService : ISecurityService
	{
        protected IAuthorizeUsers PermissionManager
        {
            get { return ComplianceService.Get<IAuthorizeUsers>(); }
        }

        public IUserManager UserManager
        {
            get { return ServiceLocator.Current.GetInstance<IUserManager>(); }
        }

        [Import]
        private IXfeComplianceService ComplianceService { get; set; }

        public bool CanDo(Permission operation)
        {
            // hello world security implementation!
            return true;
        }
	}
}
