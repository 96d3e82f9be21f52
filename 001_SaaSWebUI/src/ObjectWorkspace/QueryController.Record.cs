/*
 * Loads the requested fields of the object whose primary key equals objectId and returns each
 * matching row as an array of strings in fieldNames order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.ObjectWorkspace
{
    public partial class QueryController
    {
        public static string[][] Query(string objectRef, string objectId, string[] fieldNames, ISessionContext context)
        {
            var rows = new List<string[]>();
            var query = new ObjectQuery(context);
            ObjectTable table = query.AddTable(objectRef);
            // A null fieldNames gives no fields, so each row comes back as an empty array.
            List<ObjectField> fields = (fieldNames ?? new string[0]).Select(name => query.AddField(table.TableKey, name)).ToList();
            query.AddWhere(r => r.of[table, table.Table.PrimaryKeyFieldRef] == (DataValue)objectId);
            using (query.Connection = new Connection(context))
            {
                foreach (Record r in query)
                {
                    // Null values stay null, and invariant culture keeps the text independent of
                    // the session's locale, e.g. 1.5 gives "1.5".
                    rows.Add(fields.Select(f => r.of[f].IsNull() ? null : Convert.ToString(r.of[f].GetValue(), CultureInfo.InvariantCulture)).ToArray());
                }
            }
            return rows.ToArray();
        }
    }
}
