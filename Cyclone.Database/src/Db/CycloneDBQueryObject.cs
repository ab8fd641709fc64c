namespace Cyclone.Database.Db
{
    using System;
    using System.Linq.Expressions;
    using System.Data.Entity;

    /// <summary>
    /// Base class for query objects working on the database context.
    /// </summary>
    public abstract class CycloneDBQueryObject : MIRONO.Infrastructure.Interfaces.Services.Cyclone.IQueryContexts, IDisposable
    {
        /// <summary>
        /// Returns the context as a specific context type
        /// </summary>
        public CycloneContext Context
        {
            // Yields null when DataContext holds anything other than a CycloneContext, so Commit
            // and Dispose then throw.
            get { return DataContext as CycloneContext; }
            set { DataContext = value; }
        }
        public object DataContext { get; set; }
        protected CycloneDBQueryObject() {
            DataContext = CycloneContext.GetContext();
        }
        protected CycloneDBQueryObject(CycloneContext context) {
            DataContext = context;
        }
        /// <summary>
        /// Saves the pending changes of the context.
        /// </summary>
        public virtual void Commit()
        {
           
             Context.SaveChanges();
           
        }
        public virtual void Rollback() { }
        protected virtual void Dispose(bool disposing) {
            if (disposing)
                Context.Dispose();

        }
        public void Dispose()
        {
            Dispose(true);
            // Cleanup already ran, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
        ~CycloneDBQueryObject() {
            // Passes false so the finalizer never touches the context, which may already have been
            // finalized.
            this.Dispose(false);
        }
    }

}
