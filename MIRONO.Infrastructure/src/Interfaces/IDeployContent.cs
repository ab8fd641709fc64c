/*
 * Single-method contract that deploys one package passed as an IPackageContent.
 */
using System.Xml.Serialization;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Client.Domain;
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IDeployContent
    {
        void DeployContent(IPackageContent pkg);
    }
}
