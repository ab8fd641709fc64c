/*
 * Disposable view model that receives an assay through SetAssay; ApplyChanges commits edits and
 * returns a bool, and CancelChanges discards them.
 */
using MIRONO.Client.Domain;
using System;

namespace MIRONO.Infrastructure.Interfaces.Assay
{
    public interface IAnalysisPropertyPane : IViewModel, IDisposable
    {
        void SetAssay(IXfeAssay iXfAssay);
        bool ApplyChanges();
        void CancelChanges();
    }
}
