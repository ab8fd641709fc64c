/*
 * Bundles the injection, bio material, running media and pretreatment strategies of an assay, and
 * passes Dispose and DeepClone on to each of the four.
 */
using System;

namespace MIRONO.Client.Domain.Assay.Strategies
{
    public class AssayStrategies : IDisposable
    {
        public AssayStrategies()
        {
            InjectionStrategy = new InjectionStrategy();
            BioMaterialStrategy = new BioMaterialStrategy();
            RunningMediaStrategy = new RunningMediaStrategy();
            PretreatmentStrategy = new PretreatmentStrategy();
        }

        /// <summary>
        /// Each strategy's Dispose empties its condition list; a strategy property set to null
        /// makes this throw NullReferenceException before the later strategies are reached.
        /// </summary>
        public void Dispose()
        {
            InjectionStrategy.Dispose();
            BioMaterialStrategy.Dispose();
            RunningMediaStrategy.Dispose();
            PretreatmentStrategy.Dispose();
        }

        public InjectionStrategy InjectionStrategy { get; set; }
        public BioMaterialStrategy BioMaterialStrategy { get; set; }
        public RunningMediaStrategy RunningMediaStrategy { get; set; }
        public PretreatmentStrategy PretreatmentStrategy { get; set; }

        /// <summary>
        /// The memberwise copy would share all four strategies, so each is replaced by its own
        /// DeepClone; InjectionStrategy's override also rebuilds its port list.
        /// </summary>
        public object DeepClone()
        {
            var copy = (AssayStrategies)MemberwiseClone();
            copy.InjectionStrategy = (InjectionStrategy)InjectionStrategy.DeepClone();
            copy.BioMaterialStrategy = (BioMaterialStrategy)BioMaterialStrategy.DeepClone();
            copy.RunningMediaStrategy = (RunningMediaStrategy)RunningMediaStrategy.DeepClone();
            copy.PretreatmentStrategy = (PretreatmentStrategy)PretreatmentStrategy.DeepClone();
            return copy;
        }
    }
}
