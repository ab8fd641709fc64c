/*
 * Wraps whatever authentication and audit-trail features the compliance service provides, exposes
 * login state and the current username, and broadcasts login changes over the Prism event
 * aggregator. Login asks the authenticator first. Only on success does it publish the logged-on
 * and permission-changed events and write an audit entry. Logout calls the authenticator and then
 * publishes the matching events. MEF must satisfy both imports before any member is used, because
 * every member dereferences them.
 */
using Microsoft.Practices.Prism.Events;
using System;
using System.ComponentModel.Composition; // For dependency injection via [Import]
using System.Security;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;

namespace EvroZo
{
    /// <summary>
    /// Manages user logins and passwords. Actually doesn't much more than wrap the authenticator and
    /// audit trail, if any.
    /// </summary>
    [Export(typeof(IUserManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
	public class UserManager : IUserManager
	{
        [Import]
        protected IXfeComplianceService ComplianceService { get; set; }

        /// <summary>
        /// Event aggregator for inter-module messaging.
        /// </summary>
        [Import]
        protected IEventAggregator EventAggregator { get; set; }

        /// <summary>
        /// Indicates whether the user is currently logged in.
        /// </summary>
        public bool IsLoggedIn
        {
            // This is read live from the authenticator on every access, so it reflects that
            // component's current state and nothing is cached here.
            get { return ComplianceService.Get<IAuthenticateUsers>().IsLoggedIn; }
        }

        /// <summary>
        /// Username of the current user, if logged in.
        /// </summary>
        public string CurrentUser
        {
            get { return ComplianceService.Get<IAuthenticateUsers>().Username; }
        }

		/// <summary>
		/// Logs in as current user, using authentication and audit trail services as necessary.
		/// </summary>
        /// <param name="username"></param>
        /// <param name="passwd"></param>
        /// <param name="domain"></param>
        /// <returns>true if login succeeded, false if failed</returns>
        public bool Login(string username = null, SecureString passwd = null, string domain = null)
        {
            try
            {
                // Null arguments are passed straight through, and the authenticator decides what
                // they mean.
                if (ComplianceService.Get<IAuthenticateUsers>().Login(username, passwd, domain))
                {
                    EventAggregator.GetEvent<LoginPresentationEvent>().Publish(LoginEvent.LoggedOn);
                    // This is published after the login event so subscribers can re-evaluate
                    // permissions for the new user; the event args carry no data.
                    EventAggregator.GetEvent<PermissionChangedEvent>().Publish(new PermissionChangeEventArgs());
                    // The audit provider is optional, and the null-conditional skips the entry
                    // when none is registered. CurrentUser is read after the login, so it names
                    // the user who just logged in.
                    ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User " + CurrentUser + " logged in successfully.", "So yeah.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception lands here and the method returns false. This includes exceptions
                // thrown by event subscribers or the audit trail after authentication succeeded.
                ExceptionHelper.ShowException(ex);
            }
            return false;
        }

        /// <summary>
        /// Logs out as current user, using authentication and audit trail services as necessary.
        /// </summary>
        public void Logout()
        {
            try
            {
                ComplianceService.Get<IAuthenticateUsers>().Logout();
                EventAggregator.GetEvent<LoginPresentationEvent>().Publish(LoginEvent.LoggedOff);
                EventAggregator.GetEvent<PermissionChangedEvent>().Publish(new PermissionChangeEventArgs());
            }
            catch (Exception ex)
            {
                // Failures are only traced, not rethrown. If the authenticator throws, neither
                // logged-off event is published.
                TraceHelper.WriteError("Logout; " + ex.GetType().Name + " while logging out: " + ex.Message);
            }
        }
    }
}
