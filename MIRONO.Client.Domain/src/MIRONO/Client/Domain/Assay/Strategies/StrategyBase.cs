/*
 * Common base for assay strategies: a name, a lock flag and a list of conditions that is
 * serialized inline and copied deeply by DeepClone.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using MIRONO.Client.Domain.Assay.Groups.Conditions;

namespace MIRONO.Client.Domain.Assay.Strategies
{
    public abstract class StrategyBase : System.IDisposable
    {
        private string _name;
        private bool _isLocked;
        private List<ConditionBase> _conditions;


        protected StrategyBase()
        {
            Conditions = new List<ConditionBase>();
        }

        /// <summary>
        /// Only empties the list; nothing is called on the conditions themselves.
        /// </summary>
        public void Dispose()
        {
            Conditions.Clear();
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
            }
        }

        public bool IsLocked
        {
            get { return _isLocked; }
            set
            {
                _isLocked = value;
            }
        }

        /// <summary>
        /// XmlSerializer writes each condition as an element named after its concrete type; a
        /// condition of any type not listed here can't be serialized.
        /// </summary>
        [XmlElement(typeof(InjectionCondition))]
        [XmlElement(typeof(BioMaterialCondition))]
        [XmlElement(typeof(PretreatmentCondition))]
        [XmlElement(typeof(RunningMediaCondition))]
        public List<ConditionBase> Conditions
        {
            get { return _conditions; }
            set { _conditions = value; }
        }

        /// <summary>
        /// MemberwiseClone copies Name and IsLocked, and the copy then gets a new list of cloned
        /// conditions. Subclasses with their own reference fields override this, call it first and
        /// then replace those fields, as InjectionStrategy does with Ports.
        /// </summary>
        public virtual object DeepClone()
        {
            var copy = (StrategyBase)MemberwiseClone();
            copy.Conditions = new List<ConditionBase>();
            foreach (var item in Conditions)
            {
                copy.Conditions.Add((ConditionBase)item.DeepClone());
            }
            return copy;
        }
    }
}
