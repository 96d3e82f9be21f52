/*
 * Helpers for collections, arrays and text joining that mostly treat a null source as empty.
 * Insert and Remove build new arrays and leave the given array unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SaaS.Shared.Collections.Extensions
{
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (items == null)
            {
                return;
            }
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// A call with a single item binds to ICollection&lt;T&gt;.Add, because instance methods
        /// take precedence over extensions; this overload serves calls with several items or an
        /// array.
        /// </summary>
        public static void Add<T>(this ICollection<T> collection, params T[] items)
        {
            collection.AddRange(items);
        }

        public static void ForEach<T, TResult>(this IEnumerable<T> source, Func<T, TResult> func)
        {
            if (source == null)
            {
                return;
            }
            // Iterates a ToList snapshot, so func may change the source collection without an
            // enumeration error; its results are discarded.
            foreach (var item in source.ToList())
            {
                func(item);
            }
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null)
            {
                return;
            }
            foreach (var item in source.ToList())
            {
                action(item);
            }
        }

        /// <summary>
        /// Returns a new array one element longer, with item at index; index may equal the length
        /// to append, and a null array counts as empty. E.g. [a, b, c] with index 1 and x gives [a,
        /// x, b, c].
        /// </summary>
        public static T[] Insert<T>(this T[] array, int index, T item)
        {
            var source = array ?? new T[0];
            if (index < 0 || index > source.Length)
                throw new ArgumentOutOfRangeException(nameof(index));
            var result = new T[source.Length + 1];
            Array.Copy(source, 0, result, 0, index);
            result[index] = item;
            Array.Copy(source, index, result, index + 1, source.Length - index);
            return result;
        }

        /// <summary>
        /// Returns a new array without the element at index; a null array or an out-of-range index
        /// gives back the same array unchanged. E.g. [a, b, c] with index 1 gives [a, c].
        /// </summary>
        public static T[] Remove<T>(this T[] array, int index)
        {
            if (array == null || index < 0 || index >= array.Length)
                return array;
            var result = new T[array.Length - 1];
            Array.Copy(array, 0, result, 0, index);
            Array.Copy(array, index + 1, result, index, array.Length - index - 1);
            return result;
        }

        public static bool None<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        public static bool None<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source == null || !source.Any(predicate);
        }

        public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T> source)
        {
            return source ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// Creates a new empty list on every call when source is null, so additions to that list
        /// are not kept anywhere.
        /// </summary>
        public static List<T> OrEmptyIfNull<T>(this List<T> source)
        {
            return source ?? new List<T>();
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        /// <summary>
        /// Concatenates the selected strings with no separator; e.g. [1, 2, 3] gives "123".
        /// </summary>
        public static string JoinAsString<T>(this IEnumerable<T> source, Func<T, string> selector)
        {
            var sb = new StringBuilder();
            foreach (var item in source)
            {
                sb.Append(selector(item));
            }
            return sb.ToString();
        }

        public static string JoinAsTextualList<T>(this IEnumerable<T> source, string separator, string lastSeparator)
        {
            // Null items become empty strings.
            return source.JoinAsTextualList(item => item == null ? string.Empty : item.ToString(), separator, lastSeparator);
        }

        public static string JoinAsTextualList<T>(this IEnumerable<T> source, Func<T, string> selector, string separator, string lastSeparator)
        {
            var items = source.Select(selector).ToList();
            if (items.Count == 0)
            {
                return string.Empty;
            }
            if (items.Count == 1)
            {
                return items[0];
            }
            // A space is appended to separator and lastSeparator is surrounded by spaces: [a, b,
            // c] with "," and "and" gives "a, b and c", and two items give "a and b".
            return string.Join(separator + " ", items.Take(items.Count - 1)) + " " + lastSeparator + " " + items[items.Count - 1];
        }
    }
}
