/*
 * Writes a count by packing two strings and a long into one tuple and handing it to a DBWriter
 * built around the AddCount action.
 */
using Cyclone.Database.Db;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.Runners;

namespace Cyclone.Services.Persistence.Services
{
    public class AddCountService : WriterService
    {
        private readonly DBWriter<System.Tuple<string, string, long>> _writer;
        public AddCountService()
        {
            // The AddCountDB and the writer get the same Context, so the action and its runner
            // share it.
            this._writer = new DBWriter<System.Tuple<string, string, long>>(new AddCount(new AddCountDB(Context)), Context);
        }

        public void AddCount(string s, string l, long c)
        {
            this._writer.RunAction(new System.Tuple<string, string, long>(s, l, c));
        }
    }
}
