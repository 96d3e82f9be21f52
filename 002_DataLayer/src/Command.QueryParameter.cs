/*
 * Turns a .NET value into SQL literal text for building a query. The result does not depend on the
 * current culture.
 */
using System;
using System.Globalization;

namespace DataLayer
{
    public abstract partial class Command
    {
        public static string CreateQueryParameter(object value)
        {
            switch (value)
            {
                // Null and DBNull both become the unquoted keyword NULL.
                case null:
                case DBNull _:
                    return "NULL";
                // Booleans are written as the bits 1 and 0, not as true/false.
                case bool b:
                    return b ? "1" : "0";
                // Uses a fixed invariant format with milliseconds, quoted but without the N
                // prefix.
                case DateTime dt:
                    return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                case Guid g:
                    return "'" + g.ToString() + "'";
                // Numbers are left unquoted and use the invariant culture, so 1.5 is written as
                // "1.5" even where the culture uses a comma.
                case sbyte _:
                case byte _:
                case short _:
                case ushort _:
                case int _:
                case uint _:
                case long _:
                case ulong _:
                case float _:
                case double _:
                case decimal _:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                default:
                    // Anything else becomes its invariant string with single quotes doubled, so
                    // "it's" becomes N'it''s'.
                    return "N'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
            }
        }
    }
}
