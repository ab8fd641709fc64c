namespace Cyclone.Services.Persistence.Interfaces
{
    /// <summary>
    /// A reading query that DBReader runs; it takes no input.
    /// </summary>
    public interface IVortexDBQuery<TOut>
    {
        TOut Action();
    }

    /// <summary>
    /// A reading query that DBReader runs with one input.
    /// </summary>
    public interface IVortexDBQuery<TIn, TOut>
    {
        TOut Action(TIn obj);
    }
}
