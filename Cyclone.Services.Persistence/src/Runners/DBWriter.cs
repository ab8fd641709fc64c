using System;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Cyclone.Database;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Exceptions;

namespace Cyclone.Services.Persistence.Runners
{
    /// <summary>
    /// Runs a writing action once, then commits or rolls back on the action's own connection
    /// depending on whether it recorded errors.
    /// </summary>
    public class DBWriter<TIn,TOut>
    {
        readonly IVortexDBAction<TIn,TOut> _action;

        public DBWriter(IVortexDBAction<TIn, TOut> action)
        {
            _action = action;
        }

        /// <summary>
        /// For an action whose query object works on context: committing the action saves it.
        /// </summary>
        public DBWriter(IVortexDBAction<TIn, TOut> action, CycloneContext context) : this(action)
        {
        }

        /// <summary>
        /// Holds all errors that have occured with the DBAction
        /// 
        /// </summary>
        public IImmutableList<ValidationResult> Errors
        {
            get { return _action.Errors; }
        }

        /// <summary>
        /// Has an error occurred?
        /// 
        /// </summary>
        public bool HasErrors
        {
            get { return _action.HasErrors; }
        }

        public TOut RunAction(TIn din)
        {
            // An exception thrown inside Action escapes here before either Rollback or Commit is
            // called.
            var ret = _action.Action(din);

            if (HasErrors)
            {
                // Only VortexDBAction carries a connection. Other IVortexDBAction implementations
                // get neither Rollback nor Commit.
                if(_action as VortexDBAction!=null)
                    ((VortexDBAction) _action).Rollback();
                // ValidationResult.ToString gives the error message, so the exception text has one
                // message per line.
                throw new CycloneDBException(String.Join("\r\n", Errors));
            }

            if (_action as VortexDBAction != null)
                ((VortexDBAction) _action).Commit();

            
            return ret;
        }
    }

    /// <summary>
    /// Same flow as DBWriter&lt;TIn,TOut&gt;, for actions that return nothing.
    /// </summary>
    public class DBWriter<TIn>
    {
        readonly IVortexDBAction<TIn> _action;
        public DBWriter(IVortexDBAction<TIn> action)
        {
            _action = action;
        }

        /// <summary>
        /// For an action whose query object works on context: committing the action saves it.
        /// </summary>
        public DBWriter(IVortexDBAction<TIn> action, CycloneContext context) : this(action)
        {
        }

        /// <summary>
        /// Holds all errors that have occured with the DBAction
        /// 
        /// </summary>
        public IImmutableList<ValidationResult> Errors
        {
            get { return _action.Errors; }
        }

        /// <summary>
        /// Has an error occurred?
        /// 
        /// </summary>
        public bool HasErrors
        {
            get { return _action.HasErrors; }
        }

        public void RunAction(TIn din)
        {
            _action.Action(din);

            if (HasErrors)
            {
                if (_action as VortexDBAction != null)
                    ((VortexDBAction)_action).Rollback();
                throw new CycloneDBException(String.Join("\r\n", Errors));
            }

            if (_action as VortexDBAction != null)
                ((VortexDBAction)_action).Commit();
            
        }
    }
}
