// Stand-in for the shared services sign-in: it authenticates no one.
namespace Agilent.OpenLab.SharedServices.Login
{
    public class LoginService
    {
        /// <summary>Signs in at the given address; the stand-in refuses every user, so no connection is returned.</summary>
        public Connection Login(string userName, string address, bool interactive)
        {
            return null;
        }
    }
}
