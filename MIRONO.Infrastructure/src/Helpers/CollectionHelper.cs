using System;
using System.Collections.Generic;
using System.Linq;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>Disposes the items of a collection that a view model owns, then empties it.</summary>
    public static class CollectionHelper
    {
        public static void DisposeCollection<T>(this ICollection<T> collection)
        {
            if (collection == null)
                return;
            foreach (var item in collection.ToList())
            {
                (item as IDisposable)?.Dispose();
            }
            if (!collection.IsReadOnly)
                collection.Clear();
        }
    }
}
