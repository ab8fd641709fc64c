/*
 * Disposable detail line of a sub-test error that carries its own ignored flag.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    using System;
    using MIRONO.Infrastructure.Diagnostics;

    public interface IDataQCSubErrorInfoViewModel : IDisposable
    {
        string SubTestErrorInfo { get; set; }

        bool Ignored { get; set; }
    }
}
