using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using X=MIRONO.Infrastructure.Interfaces;

namespace Cyclone.Services.Persistence.Interfaces
{
    /// <summary>
    /// Base for every action. Errors accumulate through AddError and are never cleared, so one
    /// instance serves a single run.
    /// </summary>
    public abstract class VortexDBAction:IDisposable
    {
        /// <summary>
        /// Holds all errors that have occured with the DBAction
        /// 
        /// </summary>
        public IImmutableList<ValidationResult> Errors
        {
            // Returns a snapshot, so errors added later do not appear in a list already handed
            // out.
            get { return _errors.ToImmutableList(); }
        }

        /// <summary>
        /// Holds the connection to the database. Managed by the vortex Dependency injector
        /// 
        /// </summary>
        protected IQueryContexts DBObj { get; set; }

        /// <summary>
        /// Has an error occurred?
        /// 
        /// </summary>
        public bool HasErrors
        {
            get { return _errors.Any(); }
        }

        private readonly List<ValidationResult> _errors = new List<ValidationResult>();

        /// <summary>
        /// The property names become the result's MemberNames.
        /// </summary>
        protected void AddError(string errorMessage, params string[] propertyNames)
        {
            _errors.Add(new ValidationResult(errorMessage,propertyNames));
        }

        protected VortexDBAction(IQueryContexts obj)
        {
            DBObj = obj;
        }

        /// <summary>
        /// With no DBObj, Commit and Rollback do nothing.
        /// </summary>
        public void Commit()
        {
            if (DBObj!= null) DBObj.Commit();
        }
        
        public void Rollback()
        {
            if (DBObj != null) DBObj.Rollback();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // free other managed objects that implement
                // IDisposable only
                try
                {
                    // Any exception from disposing the connection is discarded, so Dispose does
                    // not throw.
                    if (DBObj as IDisposable!=null)
                        ((IDisposable)DBObj).Dispose();
                }
                catch
                {
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);

            // tell the GC that the Finalize process no longer needs
            // to be run for this object.
            GC.SuppressFinalize(this);
        }
    }
}
