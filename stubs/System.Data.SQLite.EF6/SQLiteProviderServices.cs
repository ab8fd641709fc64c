// Stand-in for System.Data.SQLite.EF6's SQLiteProviderServices: Entity Framework 6's provider services for SQLite (manifest, and the SQL of queries, inserts, updates and deletes).
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;

namespace System.Data.SQLite.EF6
{
    public sealed class SQLiteProviderServices : DbProviderServices
    {
        public static readonly SQLiteProviderServices Instance = new SQLiteProviderServices();

        internal const string ManifestToken = "SQLite";

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var generated = SqlGenerator.Generate(commandTree);
            var command = new SQLiteCommand(generated.Sql);
            foreach (var parameter in generated.Parameters)
            {
                command.Parameters.Add(parameter);
            }
            return CreateCommandDefinition(command);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection) => ManifestToken;

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) => new SQLiteProviderManifest();

        /// <summary>A SQLite database exists when its file does (an in-memory one always does).</summary>
        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var source = new SQLiteConnectionStringBuilder(connection.ConnectionString).DataSource;
            return source == ":memory:" || File.Exists(source);
        }
    }
}
