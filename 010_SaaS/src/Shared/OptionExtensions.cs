/*
 * Wraps a reference as Just or Nothing, and takes the first element of a sequence as an Option,
 * where a null sequence counts as empty and a null first element gives Nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace SaaS.Shared
{
    public static class OptionExtensions
    {
        public static Option<T> ToOption<T>(this T value) where T : class
        {
            return value == null ? (Option<T>)new Nothing<T>() : new Just<T>(value);
        }

        public static Option<T> FirstOrNothing<T>(this IEnumerable<T> source) where T : class
        {
            return (source ?? Enumerable.Empty<T>()).FirstOrDefault().ToOption();
        }
    }
}
