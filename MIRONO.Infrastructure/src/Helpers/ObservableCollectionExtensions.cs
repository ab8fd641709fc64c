/*
 * Removes in place every item of an ObservableCollection that matches a predicate.
 */
using System;
using System.Collections.ObjectModel;

namespace MIRONO.Infrastructure.Helpers
{
    public static class ObservableCollectionExtensions
    {
        public static void RemoveAll<T>(this ObservableCollection<T> collection, Func<T, bool> condition)
        {
            // Walks from the end so each RemoveAt leaves the unvisited lower indices unshifted.
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                if (condition(collection[i]))
                {
                    collection.RemoveAt(i);
                }
            }
        }
    }
}
