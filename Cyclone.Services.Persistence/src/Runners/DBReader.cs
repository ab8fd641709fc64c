/*
 * Holds a query object given at construction and forwards each RunAction call to that object's
 * Action method, returning its result unchanged. One form passes an input value through and the
 * other takes no input.
 */
using System;
using Cyclone.Services.Persistence.Interfaces;

namespace Cyclone.Services.Persistence.Runners
{
    public class DBReader<TIn, TOut>
    {
        private readonly IVortexDBQuery<TIn, TOut> _action;
        /// <summary>
        /// A null query is stored as given, so the failure appears only when RunAction is first
        /// called.
        /// </summary>
        public DBReader(IVortexDBQuery<TIn, TOut> action)
        {
            _action = action;
        }
        public TOut RunAction(TIn din)
        {
            return _action.Action(din);
        }
    }

    public class DBReader<TOut>
    {
        private readonly IVortexDBQuery<TOut> _action;
        public DBReader(IVortexDBQuery<TOut> action)
        {
            _action = action;
        }
        public TOut RunAction()
        {
            return _action.Action();
        }
    }


}
