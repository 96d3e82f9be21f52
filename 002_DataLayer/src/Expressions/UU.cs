/*
 * Builds a double-quoted literal from a string, and null gives the unquoted word null.
 */
namespace DataLayer.Expressions
{
    public static class UU
    {
        public static string QuoteString(string value)
        {
            if (value == null)
                return "null";
            // Backslashes are doubled before quotes are escaped, so the quote escapes are not
            // doubled again: a"b becomes "a\"b".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
