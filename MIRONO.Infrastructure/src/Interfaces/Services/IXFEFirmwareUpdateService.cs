/*
 * Extends IXfeUpdateService with a read-only IXFEServiceProxy property.
 */
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using Xfe.Infrastructure.Update;

namespace MIRONO.Infrastructure.Interfaces.Services
{
	public interface IXfeFirmwareUpdateService : IXfeUpdateService
    {
        IXFEServiceProxy ServiceProxy {get;}
    }
}
