// Stand-in for SQLite.CodeFirst's SqliteCreateDatabaseIfNotExists: when a context's SQLite file is missing, it makes the file with a table for each entity set of the model (keys and foreign keys included); an existing file is left as it is.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;

namespace SQLite.CodeFirst
{
    public class SqliteCreateDatabaseIfNotExists<TContext> : IDatabaseInitializer<TContext>
        where TContext : DbContext
    {
        private readonly DbModelBuilder _modelBuilder;

        public SqliteCreateDatabaseIfNotExists(DbModelBuilder modelBuilder)
        {
            _modelBuilder = modelBuilder;
        }

        /// <summary>
        /// This class has no Seed step and calls none after making the file; the real initializer
        /// has an overridable Seed method that it calls with the context once it has created a new
        /// database.
        /// </summary>
        public void InitializeDatabase(TContext context)
        {
            var connection = context.Database.Connection;
            var settings = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
            var file = settings.TryGetValue("data source", out var source) ? source as string : null;
            if (string.IsNullOrEmpty(file) || File.Exists(file))
            {
                return;
            }

            var folder = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(folder);

            // Only CREATE TABLE statements come from the model here; the real SQLite.CodeFirst
            // initializer also creates the indexes the model declares, such as those from Index
            // attributes, so a file made by this class has none of them.
            var container = _modelBuilder.Build(connection).StoreModel.Container;
            var wasClosed = connection.State != ConnectionState.Open;
            if (wasClosed)
            {
                connection.Open();
            }
            try
            {
                foreach (var set in container.EntitySets)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = CreateTable(set, container.AssociationSets);
                        command.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                if (wasClosed)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// A lone store-generated key is SQLite's row id (INTEGER PRIMARY KEY), so inserts number
        /// the rows; other keys are a PRIMARY KEY constraint.
        /// </summary>
        private static string CreateTable(EntitySet set, IEnumerable<AssociationSet> associations)
        {
            var type = set.ElementType;
            var rowId = type.KeyProperties.Count == 1 && type.KeyProperties[0].StoreGeneratedPattern == StoreGeneratedPattern.Identity
                ? type.KeyProperties[0]
                : null;

            var parts = type.Properties.Select(p => p == rowId
                ? Quote(p.Name) + " INTEGER PRIMARY KEY"
                : Quote(p.Name) + " " + p.TypeName + (p.Nullable ? "" : " NOT NULL")).ToList();
            if (rowId == null && type.KeyProperties.Count > 0)
            {
                parts.Add("PRIMARY KEY (" + Columns(type.KeyProperties) + ")");
            }

            foreach (var association in associations)
            {
                var constraint = association.ElementType.Constraint;
                if (constraint == null || association.AssociationSetEnds[constraint.ToRole.Name].EntitySet != set)
                {
                    continue;
                }
                var principal = association.AssociationSetEnds[constraint.FromRole.Name].EntitySet;
                parts.Add("FOREIGN KEY (" + Columns(constraint.ToProperties) + ") REFERENCES " + Quote(Table(principal)) +
                          " (" + Columns(constraint.FromProperties) + ")" +
                          (((AssociationEndMember)constraint.FromRole).DeleteBehavior == OperationAction.Cascade ? " ON DELETE CASCADE" : ""));
            }

            return "CREATE TABLE " + Quote(Table(set)) + " (" + string.Join(", ", parts) + ")";
        }

        private static string Table(EntitySet set) => set.Table ?? set.Name;

        private static string Columns(IEnumerable<EdmProperty> properties) => string.Join(", ", properties.Select(p => Quote(p.Name)));

        private static string Quote(string name) => "[" + name + "]";
    }
}
