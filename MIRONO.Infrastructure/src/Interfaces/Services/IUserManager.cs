/*
 * Logs one current user in and out. Login takes a SecureString password, and all of its arguments
 * are optional.
 */
using System.Security;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IUserManager
    {
        bool IsLoggedIn { get; }

        bool Login(string username = null, SecureString password = null, string domain = null);

        void Logout();

        string CurrentUser { get; }
    }
}
