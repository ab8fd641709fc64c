/*
 * Condition holding one Pretreatment. Its deep clone replaces that object with a shallow clone,
 * and an explicit cast from a list of conditions builds an instance through the list constructor.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain.Library;

namespace MIRONO.Client.Domain.Assay.Groups.Conditions
{
    public class PretreatmentCondition : ConditionBase
    {
        private List<ConditionBase> _conditions;

        /// <summary>
        /// Stores only _conditions; Pretreatment stays null, so DeepClone throws a NullReferenceException on
        /// such an instance.
        /// </summary>
        public PretreatmentCondition(List<ConditionBase> conditions)
        {
            this._conditions = conditions;
        }
        /// <summary>
        /// Path for normal instances; Pretreatment starts out non-null.
        /// </summary>
        public PretreatmentCondition()
        {
            Pretreatment = new Pretreatment();
        }

        public Pretreatment Pretreatment { get; set; }

        public override object DeepClone()
        {
            // Goes through ConditionBase.DeepClone, so Id, ConditionName, IsLocked and _conditions
            // match the source.
            var pretreatmentCondition = (PretreatmentCondition)base.DeepClone();
            pretreatmentCondition.Pretreatment = (Pretreatment)Pretreatment.ShallowClone();
            return pretreatmentCondition;
        }

        public static explicit operator PretreatmentCondition(List<ConditionBase> conditions)
        {
            return new PretreatmentCondition(conditions);
        }
    }
}
