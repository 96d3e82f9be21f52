/*
 * Parses enum names case-insensitively and converts between enum types by member name, yielding
 * default(T) when a value has no member of the same name.
 */
using System;

namespace SaaS.Shared.Extensions
{
    public static class EnumExtensions
    {
        public static bool TryParse<T>(string value, out T result) where T : struct
        {
            // IsDefined rejects numeric strings such as "42", which TryParse accepts even when no
            // member has that value.
            return Enum.TryParse(value, true, out result) && Enum.IsDefined(typeof(T), result);
        }

        public static T Convert<T>(this Enum value) where T : struct
        {
            T result;
            if (value != null && Enum.TryParse(value.ToString(), true, out result))
            {
                return result;
            }

            return default(T);
        }
    }
}
