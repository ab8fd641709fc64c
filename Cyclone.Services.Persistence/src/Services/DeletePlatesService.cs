/*
 * Removes plates by passing a cutoff DateTime to a DBWriter built on the DeletePlates action, with
 * the DB object and the writer sharing one Context.
 */
using Cyclone.Services.Persistence.Runners;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Database.Db;
using System;


namespace Cyclone.Services.Persistence.Services
{
    public class DeletePlatesService : WriterService
    {
        readonly DBWriter<DateTime> _writer;
        public DeletePlatesService()
        {
            _writer = new DBWriter<DateTime>(new DeletePlates(new DeletePlatesDB(Context)), Context);
        }

        public void DeletePlates(DateTime cutoff)
        {
            // The cutoff is passed unchanged, with no range or time zone check here.
            _writer.RunAction(cutoff);
        }
    }
}
