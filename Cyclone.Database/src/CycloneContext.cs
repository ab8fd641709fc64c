/*
 * Builds the application's DbContext from whichever connection string is available: the shared
 * CycloneContextConfiguration instance first, or else the IConfigureDatabase export resolved
 * through the service locator. The public constructor always reads the shared configuration, so
 * GetContext uses the private string constructor for the fallback path.
 */
using System.Data.Entity;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using CommonServiceLocator;

namespace Cyclone.Database
{

    public partial class CycloneContext : CycloneContextBase
    {
        public CycloneContext() :
            base(CycloneContextConfiguration.GetContextConfiguration().ConnectionString)
        {
        }

        // pass in connection string
        private CycloneContext(string s)
            : base(s)
        {
        }

        /// <summary>
        /// Gets Context from Embedded MEF Configuration class
        /// </summary>
        /// <returns>Context</returns>
        /// <exception cref="CycloneMissingDBException">Throws if Configure Db method wasn't called previously</exception>
        public static CycloneContext GetContext()
        {
            var c = CycloneContextConfiguration.GetContextConfiguration();
            // A non-empty value means PathToDatabaseFile or ConnectionString has already been set
            // on the shared instance.
            if (!string.IsNullOrEmpty(c.ConnectionString))
            {
                return new CycloneContext();
            }
            else
            {
                // A null locator result and an empty connection string are treated alike by the
                // null-conditional check, and both end in CycloneMissingDBException.
                var x = ServiceLocator.Current.GetInstance<IConfigureDatabase>();
                if (string.IsNullOrEmpty(x?.ConnectionString))
                {
                    throw new CycloneMissingDBException();
                }

                return new CycloneContext(x.ConnectionString);
            }
        }

    }
}
