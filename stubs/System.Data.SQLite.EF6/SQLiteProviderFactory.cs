// Stand-in for System.Data.SQLite.EF6's SQLiteProviderFactory: the ADO.NET factory under the invariant name "System.Data.SQLite.EF6", handing out System.Data.SQLite's objects and this provider's services.
using System.Data.Common;
using System.Data.Entity.Core.Common;

namespace System.Data.SQLite.EF6
{
    public sealed class SQLiteProviderFactory : DbProviderFactory, IServiceProvider
    {
        public static readonly SQLiteProviderFactory Instance = new SQLiteProviderFactory();

        public override DbCommand CreateCommand() => SQLiteFactory.Instance.CreateCommand();

        public override DbCommandBuilder CreateCommandBuilder() => SQLiteFactory.Instance.CreateCommandBuilder();

        public override DbConnection CreateConnection() => SQLiteFactory.Instance.CreateConnection();

        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => SQLiteFactory.Instance.CreateConnectionStringBuilder();

        public override DbDataAdapter CreateDataAdapter() => SQLiteFactory.Instance.CreateDataAdapter();

        public override DbParameter CreateParameter() => SQLiteFactory.Instance.CreateParameter();

        public object GetService(Type serviceType) =>
            serviceType == typeof(DbProviderServices) ? SQLiteProviderServices.Instance : null;
    }
}
