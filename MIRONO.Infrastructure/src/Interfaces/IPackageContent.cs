/*
 * Read-only description of a package that DeployContent accepts: version, id, name, message,
 * reboot flag and state.
 */
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IPackageContent
    {
        SerializableVersion ContentVersion { get; }
        string Id { get; }
        string Name { get; }
        string Message { get; }
        bool RebootRequired { get; }
        ContentState State { get; }
    }
}
