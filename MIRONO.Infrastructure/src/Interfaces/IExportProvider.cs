/*
 * Exposes one read-only ComplianceProvider value, Provider.
 */
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IExportProvider
    {
        ComplianceProvider Provider { get; }
    }
}
