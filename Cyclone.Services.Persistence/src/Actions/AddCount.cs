/*
 * Forwards a barcode, label and count tuple to IAddCountDB.AddCount. If the database object lacks
 * that interface, nothing is written, yet DBWriter still calls Commit because no error was
 * recorded.
 */
using System;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class AddCount:VortexDBAction , IVortexDBAction<Tuple<string,string,long>>
    {
        public AddCount(IAddCountDB dbo):base(dbo)
        {
        }

        public void Action(Tuple<string, string, long> obj)
        {
            if (DBObj as IAddCountDB != null)
                ((IAddCountDB) DBObj).AddCount(obj.Item1,obj.Item2,obj.Item3);
        }
    }
}
