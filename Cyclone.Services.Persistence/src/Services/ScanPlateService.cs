/*
 * Records a plate scan by passing the ICyclonePlate to a DBWriter on the ScanPlate action, whose
 * ScanPlateDB shares the writer's Context.
 */
using Cyclone.Database.Db;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.Runners;
using MIRONO.Infrastructure.Interfaces;

namespace Cyclone.Services.Persistence.Services
{
    /// <summary>
    /// A write only service
    /// </summary>
    public class ScanPlateService : WriterService
    {
        readonly DBWriter<ICyclonePlate> _dbrunner;
        public ScanPlateService()
        {
            _dbrunner = new DBWriter<ICyclonePlate>(new ScanPlate(new ScanPlateDB(Context)), Context);
        }

        public void ScanPlate(ICyclonePlate plt)
        {
            // Returns nothing, so any outcome of the write is not visible to the caller.
            _dbrunner.RunAction(plt);
        }
    }
}
