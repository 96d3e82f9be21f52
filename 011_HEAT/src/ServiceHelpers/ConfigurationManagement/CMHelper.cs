/*
 * Compares a baseline's snapshot with the live data. The snapshot rows are grouped per item, each
 * item's current values for the snapshot's fields are read with one query, and
 * BaseLineComparison.Compare builds the result rows from both sides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DataLayer;
using SaaS.WebUI.Services;

namespace HEAT.ServiceHelpers.ConfigurationManagement
{
    public static class CMHelper
    {
        // The variance of a baseline: the fields of its items whose current value differs from the baseline's
        // (rows of {object ref, object id, field, baseline value, current value}; an item gone has no current values).
        public static GenericResult GetVariance(string fromId, string objectId, string objectRef, ISessionContext sessionContext)
        {
            List<string[]> baseline = BaseLineComparison.ReadSnapshot(fromId, objectRef, sessionContext);
            if (baseline.Count == 0)
            {
                return new GenericResult { Code = 1, Data = new object[] { S._S("The baseline holds no items.") } };
            }

            var current = new Dictionary<string, string>();
            // Rows with an empty object ref are taken to belong to the object's own table,
            // objectRef.
            foreach (var item in baseline.GroupBy(r => new { Ref = string.IsNullOrEmpty(r[0]) ? objectRef : r[0], Id = r[1] }))
            {
                string[] fields = item.Select(r => r[2]).Distinct().ToArray();
                ObjectQuery query = new ObjectQuery(sessionContext);
                using (IConnection connection = query.Connection = new Connection(sessionContext))
                {
                    ObjectTable t = query.AddTable(item.Key.Ref);
                    query.AddFields(t.TableKey, fields);
                    query.AddWhere(r => r.of[t, t.Table.PrimaryKeyFieldRef] == item.Key.Id);
                    foreach (Record r in query)
                    {
                        foreach (string field in fields)
                        {
                            // Keys are "id|field", the form Compare looks up; a null column
                            // becomes null, and other values use the invariant culture, so a
                            // decimal 1.5 becomes "1.5" in any locale.
                            current[item.Key.Id + "|" + field] = r.of[t, field].IsNull() ? null : Convert.ToString(r.of[t, field].GetValue(), CultureInfo.InvariantCulture);
                        }
                    }
                }
            }

            // Compare treats null and empty as equal, so an item no longer found is reported only
            // for fields with a non-empty baseline value.
            return new GenericResult { Code = 0, Data = BaseLineComparison.Compare(baseline, current) };
        }
    }
}
