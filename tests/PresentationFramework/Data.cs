// Test helper: System.Windows.Data.BindingOperations as the analysis frame uses it (a collection shared with its lock), for Mono runs only.
using System.Collections;
using System.Runtime.CompilerServices;

namespace System.Windows.Data
{
    public static class BindingOperations
    {
        private static readonly ConditionalWeakTable<IEnumerable, object> locks = new ConditionalWeakTable<IEnumerable, object>();

        public static void EnableCollectionSynchronization(IEnumerable collection, object lockObject)
        {
            locks.Remove(collection);
            locks.Add(collection, lockObject);
        }
    }
}
