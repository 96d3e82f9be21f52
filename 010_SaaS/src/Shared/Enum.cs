/*
 * Gives typed wrappers over Enum.Parse and Enum.TryParse for an enum type T, so callers get T back
 * without casting; the one-argument Parse is case-sensitive.
 */
using System;

namespace SaaS.Shared
{
    public static class Enum<T> where T : struct
    {
        public static T Parse(string value)
        {
            return Parse(value, false);
        }

        public static T Parse(string value, bool ignoreCase)
        {
            return (T)Enum.Parse(typeof(T), value, ignoreCase);
        }

        public static bool TryParse(string value, bool ignoreCase, out T result)
        {
            return Enum.TryParse(value, ignoreCase, out result);
        }
    }
}
