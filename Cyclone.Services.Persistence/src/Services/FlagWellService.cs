/*
 * Sets flags on one well by filling a WellFlagDTO and running it through a DBWriter on the
 * FlagWell action, whose FlagWellDB shares the writer's Context.
 */
using Cyclone.Database.Db;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.DTO;
using Cyclone.Services.Persistence.Runners;
using MIRONO.Infrastructure.Interfaces;

namespace Cyclone.Services.Persistence.Services
{
    public class FlagWellService : WriterService
    {
        DBWriter<WellFlagDTO> _writer;
        public FlagWellService()
        {
            _writer = new DBWriter<WellFlagDTO>(new FlagWell(new FlagWellDB(Context)), Context);
        }

        public void FlagWell(string barcode, string label, ImageFlags flags)
        {
            // The barcode maps to PlateID and the label to Label, so a well is identified by plate
            // and label together, next to its ImageFlags value.
            var tstemplate = new WellFlagDTO() { PlateID = barcode, Label = label, Flags = flags };
            _writer.RunAction(tstemplate);
        }
    }
}
