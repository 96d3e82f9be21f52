/*
 * Turns a string into a SQL Unicode literal or the keyword NULL.
 */
namespace DataLayer
{
    public static class ClientDataController
    {
        public static string GetSQLStringEncode(string value)
        {
            // "O'Brien" becomes N'O''Brien'. Null becomes NULL without quotes.
            return value == null ? "NULL" : "N'" + value.Replace("'", "''") + "'";
        }
    }
}
