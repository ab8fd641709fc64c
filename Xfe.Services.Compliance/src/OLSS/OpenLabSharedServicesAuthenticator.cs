/*
 * Logs users into OpenLAB shared services, either by the service's own login or with an explicit
 * user name, domain and password. A successful login stores the open connection in the shared
 * connection manager and then publishes a LogIn event. The audit trail and settings providers act
 * on that event by reading the stored connection, so the connection must be stored before
 * publishing. Logged-in state and the user name come from whatever connection the manager
 * currently holds.
 */
namespace Xfe.Services.Compliance.OLSS
{
    #region Using Directives

using System;
using System.ComponentModel.Composition;
using System.Security;
using System.Security.Principal;
using System.Windows;
using Agilent.OpenLab.SharedServices;
using Agilent.OpenLab.SharedServices.Login;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Security;

#endregion

#pragma warning disable 1591

    [ExportProvider(typeof(IProvideComplianceFeatures), ComplianceProvider.OLSS)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class OpenLabSharedServicesAuthenticator : IAuthenticateUsers
    {
        [Import]
        private IEventAggregator EventAggregator { get; set; }

        readonly LoginService _loginService = new LoginService();


        #region IAuthenticateUsers Members

        public bool IsLoggedIn
        {
            get
            {
                var connection = OpenLabConnectionManager.Instance.GetConnection();

                // A connection that is stored but no longer open counts as logged out.
                return connection != null && connection.State == ConnectionState.Open;
            }
        }

        public string Username
        {
            get
            {
                // Returns null when there is no open connection, rather than touching CurrentUser.
                if (!IsLoggedIn) return null;
                return OpenLabConnectionManager.Instance.GetConnection().CurrentUser.UserName;
            }
        }

        public bool Login()
        {
            var connection = _loginService.Login(null,
                "net.tcp://" + XfeSettings.SharedServicesHost + "/Agilent/OpenLAB/", true);
            // A cancelled or failed login returns false without replacing the stored connection or
            // raising any event.
            if (connection == null || connection.State != ConnectionState.Open) return false;

            OpenLabConnectionManager.Instance.SetConnection(connection);

            TraceHelper.WriteInfo("Login; User " + connection.CurrentUser.UserName + " connected to OpenLab at " +
                                  XfeSettings.SharedServicesHost + ".");

            // Published only after SetConnection, so subscribers see the new connection as ready.
            EventAggregator.GetEvent<ComplianceServiceConnectionEvent>().Publish(
                new ComplianceConnectionEventData(DateTime.Now, ComplianceConnectionEventType.LogIn));

            return true;
        }

        public bool Login(string username, SecureString password, string domain)
        {
            // With no user name, this falls back to the service's own login above.
            if (username == null)
            {
                return Login();
            }

            var unmanagedPointer = IntPtr.Zero;

            try
            {
                // The password is copied into an unmanaged Unicode buffer only for as long as it
                // takes to build the plain string the Connection constructor needs.
                unmanagedPointer = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(password);
                var connection = new Connection("net.tcp://" + XfeSettings.SharedServicesHost + "/Agilent/OpenLAB/",
                    username, domain, System.Runtime.InteropServices.Marshal.PtrToStringUni(unmanagedPointer));
                // A connection that does not open returns false and leaves the stored connection
                // as it was.
                if (connection.State != ConnectionState.Open) return false;

                OpenLabConnectionManager.Instance.SetConnection(connection);

                TraceHelper.WriteInfo("Login; User " + connection.CurrentUser.UserName + " connected to OpenLab at " +
                                      XfeSettings.SharedServicesHost + ".");

                EventAggregator.GetEvent<ComplianceServiceConnectionEvent>().Publish(
                    new ComplianceConnectionEventData(DateTime.Now, ComplianceConnectionEventType.LogIn));

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including bad credentials or an unreachable host, is logged and
                // turned into a false result.
                TraceHelper.WriteError("Login; " + ex.GetType().Name + " during Login: " + ex.Message);
            }
            finally
            {
                // The buffer is zeroed before it is freed, whether or not the login succeeded.
                if (unmanagedPointer != IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(unmanagedPointer);
            }

            return false;
        }

        public void Logout()
        {
            // Only the LogOut event is published; the stored connection stays in the manager, so
            // IsLoggedIn keeps reporting that connection's state.
            EventAggregator.GetEvent<ComplianceServiceConnectionEvent>().Publish(
                new ComplianceConnectionEventData(DateTime.Now, ComplianceConnectionEventType.LogOut));
        }

        #endregion
    }

#pragma warning restore 1591
}
