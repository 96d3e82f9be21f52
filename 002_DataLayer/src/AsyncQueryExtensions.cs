/*
 * Async LINQ-style helpers over AsyncQuery and IAsyncEnumerable<T>, each built on await foreach.
 * Select streams lazily, so it can be chained, as in query.Select(f).ToListAsync(). The other
 * methods return a task and read the whole source, except FirstOrDefaultAsync, which stops at the
 * first item, and SingleOrDefaultAsync, which stops at a second one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DataLayer
{
    public static class AsyncQueryExtensions
    {
        /// <summary>
        /// Lazy: nothing is read until the result is enumerated, and each record is mapped as it
        /// arrives.
        /// </summary>
        public static async IAsyncEnumerable<T> Select<T>(this AsyncQuery query, Func<Record, T> selector)
        {
            await foreach (Record record in query)
            {
                yield return selector(record);
            }
        }

        /// <summary>
        /// Eager form of Select that reads every record into a list.
        /// </summary>
        public static async Task<List<T>> ExecuteQueryAsync<T>(this AsyncQuery query, Func<Record, T> selector)
        {
            List<T> result = new List<T>();
            await foreach (Record record in query)
            {
                result.Add(selector(record));
            }
            return result;
        }

        /// <summary>
        /// Returns as soon as the first item arrives; an empty source gives default(T), e.g. null
        /// or 0.
        /// </summary>
        public static async Task<T> FirstOrDefaultAsync<T>(this IAsyncEnumerable<T> source)
        {
            await foreach (T item in source)
            {
                return item;
            }
            return default(T);
        }

        /// <summary>
        /// Throws on a second element, so it succeeds only for zero or one; an empty source gives
        /// default(T).
        /// </summary>
        public static async Task<T> SingleOrDefaultAsync<T>(this IAsyncEnumerable<T> source)
        {
            bool found = false;
            T result = default(T);
            await foreach (T item in source)
            {
                if (found)
                    throw new InvalidOperationException(S._S("Sequence contains more than one element."));
                result = item;
                found = true;
            }
            return result;
        }

        public static async Task<List<T>> ToListAsync<T>(this IAsyncEnumerable<T> source)
        {
            List<T> result = new List<T>();
            await foreach (T item in source)
            {
                result.Add(item);
            }
            return result;
        }

        public static async Task<T[]> ToArrayAsync<T>(this IAsyncEnumerable<T> source)
        {
            // Buffers into a list first, then copies it to an array.
            return (await source.ToListAsync().ConfigureAwait(false)).ToArray();
        }

        /// <summary>
        /// A duplicate key throws from Dictionary.Add; a null comparer means the default equality
        /// for TKey.
        /// </summary>
        public static async Task<Dictionary<TKey, TValue>> ToDictionaryAsync<T, TKey, TValue>(this IAsyncEnumerable<T> source, Func<T, TKey> keySelector, Func<T, TValue> valueSelector, IEqualityComparer<TKey> comparer = null)
        {
            Dictionary<TKey, TValue> result = new Dictionary<TKey, TValue>(comparer ?? EqualityComparer<TKey>.Default);
            await foreach (T item in source)
            {
                result.Add(keySelector(item), valueSelector(item));
            }
            return result;
        }
    }
}
