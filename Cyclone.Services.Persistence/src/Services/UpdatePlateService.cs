/*
 * Saves changes to a plate by passing the ICyclonePlate to a DBWriter on the UpdatePlate action,
 * with both sharing one Context.
 */
using Cyclone.Services.Persistence.Runners;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Database.Db;
using MIRONO.Infrastructure.Interfaces;


namespace Cyclone.Services.Persistence.Services
{
    public class UpdatePlateService : WriterService
    {
        readonly DBWriter<ICyclonePlate> _writer;
        public UpdatePlateService()
        {
            _writer = new DBWriter<ICyclonePlate>(new UpdatePlate(new UpdatePlateDB(Context)), Context);
        }

        public void UpdatePlate(ICyclonePlate plt)
        {
            // Like ScanPlateService, this takes a plate, but it runs the UpdatePlate action
            // instead.
            _writer.RunAction(plt);
        }
    }
}
