/*
 * Works out the signed-in Shared Services user's role for this application from the instrument
 * project's role assignments. CurrentRole reads a cached role and calls SetRole whenever that
 * cache is null. SetRole finds the current user's assignment in the project, takes the first of
 * its roles whose name starts with "Wave", and maps an exact known name to one of the
 * OpenLabPersonae values.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using Agilent.OpenLab.SharedServices;
using Agilent.OpenLab.SharedServices.Login;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using Application = Agilent.OpenLab.SharedServices.Application;
using Task = System.Threading.Tasks.Task;

namespace Xfe.Services.Compliance.OLSS
{
    /// <summary>
    /// Shared creation gives one instance per container, so every importer sees the same cached
    /// role.
    /// </summary>
    [ExportProvider(typeof(IProvideComplianceFeatures), ComplianceProvider.Sharedservices)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class OpenLabSharedServicesAuthorizer: IAuthorizeUsers, IProvideComplianceFeatures
    {

        private const string InstUserRoleName = "XFe Instrument User";


        [Import(typeof(IEventAggregator))]
        protected IEventAggregator EventAggregator { get; set; }


        #region IAuthorizeUsers Members

        private MIRONO.Infrastructure.Security.Role _currentrole;

        /// <summary>
        ///     The role of the logged in user
        /// </summary>
        public MIRONO.Infrastructure.Security.Role CurrentRole
        {
            get
            {
                // Null means either "not looked up yet" or "no mapped role", so for an unmapped
                // user every read repeats the connection, project and assignment lookups.
                if (_currentrole == null)
                {
                    SetRole();
                }
                return _currentrole;
            }
        }

        public void SetRole()
        {
            var conn = OpenLabConnectionManager.Instance.GetConnection();
            var p = OpenLabConnectionManager.Instance.GetInstrumentProject();
            if (p == null)
            {
                // A missing instrument project is reported as an installation error rather than as
                // a null role.
                throw new XfeInstallationException("Missing Wave Default Projects in Shared Services");
            }

            // The project's member name is compared with the current user name, ignoring case, and
            // the first matching assignment wins; with no match, ra is null and the ?. below
            // leaves roles null.
            var ra =
                p.RoleAssignments.FirstOrDefault(
                    x => x.Member.Name.Equals(conn.CurrentUser.UserName, StringComparison.OrdinalIgnoreCase));
            // Only the first role whose name starts with "Wave" (ordinal, case-sensitive) is used,
            // so a user listed with "Wave Scientist" before "Wave Admin" is mapped to Scientist.
            var roles = ra?.Roles.FirstOrDefault(x => x.Name.StartsWith("Wave", StringComparison.Ordinal));
            if (roles == null)
            {
                _currentrole = null;
    
            }
            else if ("Wave Super User".Equals(roles.Name, StringComparison.Ordinal))
            {
                _currentrole = OpenLabPersonae.SuperUser;
            }
            else if ("Wave Admin".Equals(roles.Name, StringComparison.Ordinal))
            {
                _currentrole = OpenLabPersonae.Administrator;
            }
            else if ("Wave Scientist".Equals(roles.Name, StringComparison.Ordinal))
            {
                _currentrole = OpenLabPersonae.Scientist;
            }
            else if ("Wave Technician".Equals(roles.Name, StringComparison.Ordinal))
            {
                _currentrole = OpenLabPersonae.Technician;
            }
            else if ("Wave Servicer".Equals(roles.Name, StringComparison.Ordinal))
            {
                _currentrole = OpenLabPersonae.Servicer;
            }
            else
            {
                // A name that starts with "Wave" but is not one of the five listed, such as "Wave
                // Guest", gives the same null role as having none.
                _currentrole = null;
            }
            // When no role is mapped, the role name is logged as empty because interpolating a
            // null value gives an empty string.
            TraceHelper.WriteInfo($"SetRole; User {conn.CurrentUser.UserName} has the role {_currentrole?.Name}");
        }

        #endregion

        private readonly System.Collections.Generic.HashSet<Permission> _permissions = new System.Collections.Generic.HashSet<Permission>();
    }
}
