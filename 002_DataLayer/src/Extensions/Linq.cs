/*
 * Small enumeration helpers: one takes a query's first record as a dictionary, and the others run
 * actions over sequences, either eagerly or lazily as items are pulled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DataLayer.Extensions
{
    public static class Linq
    {
        public static IDictionary<string, object> FirstOrDefault(this Query q)
        {
            foreach (var record in q)
                return record.ToDictionary();
            return null;
        }

        public static void ForEach<T>(this IEnumerable<T> enumeration, Action<T> action)
        {
            foreach (T item in enumeration)
                action(item);
        }

        /// <summary>
        /// The action runs only when the result is enumerated, once per item and before that item
        /// is yielded.
        /// </summary>
        public static IEnumerable<T> Do<T>(this IEnumerable<T> list, Action<T> action)
        {
            foreach (T item in list)
            {
                action(item);
                yield return item;
            }
        }

        public static IEnumerable<U> Do<T, U>(this IEnumerable<T> list, Func<T, U> action)
        {
            foreach (T item in list)
            {
                var result = action(item);
                yield return result;
            }
        }

        /// <summary>
        /// Calls the action until it returns false, always at least once; the item is ignored.
        /// </summary>
        public static void Do(this object item, Func<bool> action)
        {
            do { } while (action());
        }
    }

}
