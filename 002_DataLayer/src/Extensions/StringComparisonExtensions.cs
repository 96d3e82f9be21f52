/*
 * Adds a Contains overload that takes a StringComparison and tests whether IndexOf is
 * non-negative. An empty value therefore always matches, and a null source or value throws
 * ArgumentNullException.
 */
using System;

namespace DataLayer.Extensions
{
    public static class StringComparisonExtensions
    {
        public static bool Contains(this string source, string value, StringComparison comparisonType)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            return source.IndexOf(value, comparisonType) >= 0;
        }
    }
}
