/*
 * Shallow list copy: a new List holding the same elements, or null for a null list.
 */
using System.Collections.Generic;

namespace DataLayer
{
    public static class ListCloneExtensions
    {
        public static List<T> Clone<T>(this List<T> list)
        {
            return list == null ? null : new List<T>(list);
        }
    }
}
