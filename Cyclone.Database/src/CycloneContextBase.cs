/*
 * DbContext over the Cyclone tables, exposing one DbSet per entity and built either from an
 * explicit connection string or from the configuration entry named CycloneContextBase.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace Cyclone.Database
{
    public partial class CycloneContextBase : DbContext
    {
        public CycloneContextBase(string cstring)
            : base(cstring)
        {
        }

        public CycloneContextBase()
            : base("name=CycloneContextBase")
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Throwing here stops Entity Framework from building the model by Code First
            // conventions, so the connection string has to supply the model mapping.
            throw new UnintentionalCodeFirstException();
        }
    
        public virtual DbSet<CellCountDB> CellCountDBs { get; set; }
        public virtual DbSet<ImageDB> ImageDBs { get; set; }
        public virtual DbSet<ImageSetDB> ImageSetDBs { get; set; }
        public virtual DbSet<OutgassingDB> OutgassingDBs { get; set; }
        public virtual DbSet<PlateDB> PlateDBs { get; set; }
        public virtual DbSet<PlateScanDB> PlateScanDBs { get; set; }
    }
}
