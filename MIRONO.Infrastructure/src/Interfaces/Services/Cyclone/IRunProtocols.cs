/*
 * Runs an IPlateReaderFile over the given wells and can abort the run.
 */
namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    public interface IRunProtocols
    {
        void Run(IPlateReaderFile file, string[] desiredWells);

        void Abort();
    }
}
