// Stand-in for System.Data.SQLite.EF6's SQLiteProviderFactory: the ADO.NET factory under the invariant name "System.Data.SQLite.EF6", handing out System.Data.SQLite's objects and this provider's services.
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;

namespace System.Data.SQLite.EF6
{
    public sealed class SQLiteProviderFactory : DbProviderFactory, IServiceProvider
    {
        public static readonly SQLiteProviderFactory Instance = new SQLiteProviderFactory();

        public override DbCommand CreateCommand() => SQLiteFactory.Instance.CreateCommand();

        public override DbCommandBuilder CreateCommandBuilder() => SQLiteFactory.Instance.CreateCommandBuilder();

        /// <summary>
        /// System.Data.SQLite 2.0.4 takes foreign keys to be on in SQLite already and never turns them
        /// on; the system's SQLite that Mono maps it to has them off, so a connection asking for
        /// "foreign keys=true" turns them on when it opens.
        /// </summary>
        public override DbConnection CreateConnection()
        {
            var connection = (SQLiteConnection)SQLiteFactory.Instance.CreateConnection();
            connection.StateChange += (sender, e) =>
            {
                if (e.CurrentState == ConnectionState.Open && new SQLiteConnectionStringBuilder(connection.ConnectionString).ForeignKeys)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "PRAGMA foreign_keys = ON";
                        command.ExecuteNonQuery();
                    }
                }
            };
            return connection;
        }

        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => SQLiteFactory.Instance.CreateConnectionStringBuilder();

        public override DbDataAdapter CreateDataAdapter() => SQLiteFactory.Instance.CreateDataAdapter();

        public override DbParameter CreateParameter() => SQLiteFactory.Instance.CreateParameter();

        public object GetService(Type serviceType) =>
            serviceType == typeof(DbProviderServices) ? SQLiteProviderServices.Instance : null;
    }
}
