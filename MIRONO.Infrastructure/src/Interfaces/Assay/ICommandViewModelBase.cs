using System;

namespace MIRONO.Infrastructure.Interfaces.Assay
{
    /// <summary>
    /// Common interface to the CommandViewModelBase class in the shell library
    /// </summary>
    public interface ICommandViewModelBase : System.IDisposable
    {
        bool CanSelect { get; }
        bool IsSelected { get; }
        bool HasOccured { get; set; }
        bool IsActive { get; set; }
        TimeSpan Duration { get; set; }
        string Description { get; }
        int IndexPosition { get; set; }
        double ColumnPosition { get; set; }
        /// <summary>
        /// Command is get-only, so a view model stays bound to the one instrument command it was
        /// built for.
        /// </summary>
        IInstrumentCommandBase Command { get; }
    }
}
