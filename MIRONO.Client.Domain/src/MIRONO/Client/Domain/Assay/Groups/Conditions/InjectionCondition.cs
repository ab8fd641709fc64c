/*
 * Condition holding a list of port injections. Dispose disposes and removes each injection, and
 * DeepClone gives the copy a new list filled with deep clones. A second constructor and an
 * explicit cast from a list of conditions store that list instead.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain.Library;
using MIRONO.Client.Domain.Assay.Protocol;


namespace MIRONO.Client.Domain.Assay.Groups.Conditions
{
    public class InjectionCondition : ConditionBase
    {
        #region Private fields

        private List<PortInjection> _injections;
        private List<ConditionBase> _conditions;

        #endregion

        #region Constructors


        public InjectionCondition()
        {
            Injections = new List<PortInjection>();
        }

        /// <summary>
        /// This constructor stores the list in _conditions and leaves Injections null, so Dispose and
        /// DeepClone throw on such an instance.
        /// </summary>
        public InjectionCondition(List<ConditionBase> conditions)
        {
            this._conditions = conditions;
        }

        #endregion

        #region Public Properties and Methods


        /// <summary>
        /// Calls the base no-op first, then disposes every injection before emptying the list, so
        /// injection objects that callers still hold are disposed too.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            foreach (PortInjection injection in Injections)
            {
                injection.Dispose();
            }
            Injections.Clear();
        }

        public List<PortInjection> Injections
        {
            get { return _injections; }
            set { _injections = value; }
        }

        /// <summary>
        /// The new list keeps the clone's injections separate from the original's; _conditions is
        /// still the same list reference in both.
        /// </summary>
        public override object DeepClone()
        {
            var injectionCondition = (InjectionCondition)this.MemberwiseClone();

            injectionCondition.Injections = new List<PortInjection>();
            foreach (var injection in Injections)
            {
                injectionCondition.Injections.Add((PortInjection)injection.DeepClone());
            }

            return injectionCondition;
        }

        /// <summary>
        /// Lets code write (InjectionCondition)list, which is the same as calling the list
        /// constructor.
        /// </summary>
        public static explicit operator InjectionCondition(List<ConditionBase> conditions)
        {
            return new InjectionCondition(conditions);
        }

        #endregion
    }
}
