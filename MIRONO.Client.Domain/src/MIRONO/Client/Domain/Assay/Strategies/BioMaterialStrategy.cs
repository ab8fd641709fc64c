namespace MIRONO.Client.Domain.Assay.Strategies
{
    /// <summary>
    /// Container for bio material conditions / strategy.
    /// </summary>
    public class BioMaterialStrategy : StrategyBase
    {
        /// <summary>
        /// All behaviour comes from StrategyBase.
        /// </summary>
        public BioMaterialStrategy()
        {

        }
    }
}
