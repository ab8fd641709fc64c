using System;
using System.ComponentModel.Composition.Hosting;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Holds the program's one composition container: the one the start sets, else one made on first
    /// use by the given delegate.
    /// </summary>
    public static class CompositionHost
    {
        private static readonly object Sync = new object();
        private static CompositionContainer _container;

        public static void Initialize(CompositionContainer container)
        {
            lock (Sync)
            {
                if (_container != null) throw new InvalidOperationException("The composition container is already set.");
                _container = container ?? throw new ArgumentNullException(nameof(container));
            }
        }

        /// <summary>Gives the shared container, making it with createContainer when none exists; true when it was made now.</summary>
        public static bool TryGetOrCreateContainer(Func<CompositionContainer> createContainer, out CompositionContainer container)
        {
            lock (Sync)
            {
                bool created = false;
                if (_container == null)
                {
                    _container = createContainer();
                    created = true;
                }
                container = _container;
                return created;
            }
        }
    }
}
