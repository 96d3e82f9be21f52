/*
 * Fetches a business object's stored definition by TableRef from Bradalin_def_tables.
 */
using DataLayer;

namespace SaaS.WebUI.Maintenance
{
    internal partial class CheckEmbeddedGrids
    {
        // Stored JSON definition of a business object, read straight from the metadata table.
        private static string GetTableMeta(IConnection connection, string tableRef)
        {
            using (var query = new Query { Connection = connection })
            {
                query.AddTable("Bradalin_def_tables");
                query.AddFields("Definition");
                query.AddWhere(r => r.tf["TableRef"] == (DataValue)tableRef);
                // The first matching row is returned and the using block still disposes the query;
                // if no row matches, the method returns null.
                foreach (Record record in query)
                    return record.tf["Definition"].FetchString();
            }
            return null;
        }
    }
}
