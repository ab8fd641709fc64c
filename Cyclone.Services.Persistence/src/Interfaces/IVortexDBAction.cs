using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;

namespace Cyclone.Services.Persistence.Interfaces
{
    /// <summary>
    /// A writing action that DBWriter runs once: it records what is wrong with its input in Errors
    /// instead of writing it, and DBWriter then rolls back and throws.
    /// </summary>
    public interface IVortexDBAction<TIn>
    {
        IImmutableList<ValidationResult> Errors { get; }
        bool HasErrors { get; }
        void Action(TIn obj);
    }

    /// <summary>
    /// Same as above for an action that returns what it wrote.
    /// </summary>
    public interface IVortexDBAction<TIn, TOut>
    {
        IImmutableList<ValidationResult> Errors { get; }
        bool HasErrors { get; }
        TOut Action(TIn obj);
    }
}
