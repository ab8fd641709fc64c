using System;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Helpers
{
    public static class EnumerableExtensions
    {
        /// <summary>Runs the action on each item in turn.</summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }
    }
}
