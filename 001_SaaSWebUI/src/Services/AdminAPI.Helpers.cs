/*
 * Helpers for the AdminAPI partial class. One flattens child-object rows from
 * QuickActionsController into string arrays. Another reads chosen columns of a single record,
 * found by RecId, into a BusinessObject. A Pair member exposes its second element as Value.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using static DataLayer.QuerySyntax;
using SaaS.WebUI.QuickActions;

namespace SaaS.WebUI.Services
{
    public partial class AdminAPI
    {
        private static List<string[]> GetChildObjects(string tableRef, bool directOnly, ISessionContext context)
        {
            // Each cell becomes its ToString() text, and null cells stay null instead of throwing.
            return QuickActionsController.GetChildObjects(tableRef, directOnly, context)
                .Select(row => row.Select(v => v?.ToString()).ToArray())
                .ToList();
        }

        private BusinessObject getbusobject(string tableName, string recId, string[] columns)
        {
            // Type and RecId are set before the query, so if no row matches, the caller still gets
            // an object, just without column values.
            var result = new BusinessObject { strType = tableName, strRecId = recId };
            using (var connection = new Connection(SessionContext))
            using (var query = new Query())
            {
                query.Connection = connection;
                query.AddTable(new Table(tableName, "t"));
                query.AddFields(columns.Select(c => "t." + c).ToArray());
                query.AddWhere(r => r.tf["t.RecId"] == (DataValue)recId);
                query.Top = 1;
                foreach (var record in query)
                {
                    foreach (var column in columns)
                    {
                        result[column] = record.tf["t." + column].GetValue();
                    }
                }
            }

            return result;
        }

        private partial class Pair<firstT, secondT>
        {
            public secondT Value => second;
        }
    }
}
