/*
 * Adds an alias that passes the query and the optional table straight to FilterFrsAdmin.
 */
namespace DataLayer
{
    public static partial class ODB
    {
        public static void FilterBradalinAdmin(ObjectQuery query, ObjectTable table = null)
        {
            FilterFrsAdmin(query, table);
        }
    }
}
