namespace MIRONO.Client.Domain.Assay.Strategies
{
    /// <summary>
    /// Container for Running Media Port conditions / strategy.
    /// </summary>
    public class RunningMediaStrategy : StrategyBase
    {
        /// <summary>
        /// All behaviour comes from StrategyBase.
        /// </summary>
        public RunningMediaStrategy()
        {

        }
    }
}
