/*
 * Exports an IPackageContent into a caller-supplied MemoryStream through one method.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IExportAssays
    {
        void Export(System.IO.MemoryStream target, IPackageContent pkg);
    }
}
