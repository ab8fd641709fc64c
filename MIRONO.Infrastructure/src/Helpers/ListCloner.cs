/*
 * Returns a shallow copy of a list, or null when given null.
 */
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Helpers
{
    public class ListCloner<T>
    {
        public static List<T> Clone(List<T> listToClone)
        {
            return listToClone == null ? listToClone : new List<T>(listToClone);
        }
    }
}
