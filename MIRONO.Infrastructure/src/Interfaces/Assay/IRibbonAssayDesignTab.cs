/*
 * Two disposable assay parts, each initialized with an assay; setting parts also report a header
 * and whether they apply to an instrument and app pair.
 */
using MIRONO.Client.Domain;
using System;

namespace MIRONO.Infrastructure.Interfaces.Assay
{
    public interface IAssayDesignPart : IViewModel, IDisposable
    {
        void Initialize(IXfeAssay assay);

        void SelectionChanged();
    }

    public interface IAssaySettingPart : IDisposable
    {
        string Header { get; }

        void Initialize(IXfeAssay assay);

        bool IsAvailable(Guid instrument, Guid app);
    }
}
