namespace MIRONO.Client.Domain.Assay.Strategies
{
    /// <summary>
    /// Container for pretreatment conditions / strategy.
    /// </summary>
    public class PretreatmentStrategy : StrategyBase
    {
        /// <summary>
        /// All behaviour comes from StrategyBase.
        /// </summary>
        public PretreatmentStrategy()
        {

        }
    }
}
