/*
 * Base for services that get one database context when constructed, expose it to subclasses, and
 * release it when disposed through the standard dispose pattern.
 */
using System;
using Cyclone.Database;

namespace Cyclone.Services.Persistence.Services
{
    public class WriterService : IDisposable
    {
        private readonly CycloneContext _ctx;

        protected CycloneContext Context => _ctx;

        protected WriterService()
        {
            _ctx = CycloneContext.GetContext();
        }

        protected virtual void Dispose(bool disposing)
        {
            // The context is released only when disposing is true, as from the public Dispose.
            if (disposing)
            {
                _ctx?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
