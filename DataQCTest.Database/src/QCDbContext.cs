/*
 * Creates Entity Framework contexts over a SQLite file, using either the configured QC database
 * path or a given path, and exposes the instrument, run and well tables.
 */
using System.Data.Common;
using System.Data.Entity;
using SQLite.CodeFirst;
using MIRONO.Infrastructure;

namespace DataQCTest.Database
{
    public class QCDbContext : DbContext
    {
        public DbSet<Instrument> Instruments { get; set; }
        public DbSet<AssayTestResults> AssayTestResults { get; set; }
        public DbSet<WellResults> WellResults { get; set; }

        public static QCDbContext GetContext()
        {
            return new QCDbContext(XfeSettings.PathToQCDbFile);
        }

        public static QCDbContext GetContext(string path)
        {
            return new QCDbContext(path);
        }

        /// <summary>
        /// Private, so contexts come only from GetContext; passing false means disposing the
        /// context does not dispose the connection.
        /// </summary>
        QCDbContext(string dbfile)
            : base(GetConnection(dbfile), false)
        {
            Configuration.LazyLoadingEnabled = false;
        }

        public static DbConnection GetConnection(string dbfile)
        {
            // The Ticks format makes the provider store DateTime values as tick counts.
            string connectionString = $"data source={dbfile};datetimeformat=Ticks";
            var cnn = DbProviderFactories.GetFactory("System.Data.SQLite.EF6").CreateConnection();
            cnn.ConnectionString = connectionString;
            return cnn;
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            
            // Creates the database file and its tables from this model when the file does not
            // exist yet.
            System.Data.Entity.Database.SetInitializer(
                new SqliteCreateDatabaseIfNotExists<QCDbContext>(modelBuilder));
            
        }
    }
}
