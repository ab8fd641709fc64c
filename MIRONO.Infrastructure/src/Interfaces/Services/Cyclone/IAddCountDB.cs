namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// As with every IQueryContexts member, changes go through the data context until Commit or
    /// Rollback is called.
    /// </summary>
    public interface IAddCountDB : IQueryContexts
    {
        /// <summary>
        /// Add Cell Counts
        /// </summary>
        void AddCount(string barcode, string label, long count);
    }
}
