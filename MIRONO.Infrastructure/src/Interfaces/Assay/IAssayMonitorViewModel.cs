/*
 * Disposable contract whose one method, Initialize, hands it an assay.
 */
using System;

namespace MIRONO.Infrastructure.Interfaces.Assay
{
    public interface IAssayMonitorViewModel : IDisposable
    {
        void Initialize(IXfeAssay assay);
    }
}
