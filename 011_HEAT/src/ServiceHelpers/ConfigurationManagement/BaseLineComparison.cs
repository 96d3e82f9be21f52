using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Services;

namespace HEAT.ServiceHelpers.ConfigurationManagement
{
    // Compares two baselines (snapshots) of a configuration item and its related items, or shows one baseline.
    public class BaseLineComparison
    {
        public BaseLineComparison(string fromId, string toId, string objectId, string objectRef, bool baselineOnly, ISessionContext context)
        {
            FromId = fromId;
            ToId = toId;
            ObjectId = objectId;
            ObjectRef = objectRef;
            BaselineOnly = baselineOnly;
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public string FromId { get; private set; }

        public string ToId { get; private set; }

        public string ObjectId { get; private set; }

        public string ObjectRef { get; private set; }

        public bool BaselineOnly { get; private set; }

        public ISessionContext Context { get; private set; }

        // A baseline (Frs_Baseline) keeps its snapshot in FRS_BaseLine_<table of the object>, one row a field of each object
        // in it (the CI and its related items): rows of {object ref, object id, field, value, baseline number}.
        public GenericResult GetBaselineInfo()
        {
            List<string[]> rows = ReadSnapshot(FromId, ObjectRef, Context);
            if (rows.Count == 0)
            {
                return new GenericResult { Code = 1, Data = new object[] { S._S("The baseline holds no items.") } };
            }
            string number = ReadBaselineNumber(FromId, Context);
            return new GenericResult { Code = 0, Data = rows.Select(r => (object)new[] { r[0], r[1], r[2], r[3], number }).ToArray() };
        }

        // The fields that differ between two baselines: rows of {object ref, object id, field, value in From, value in To}.
        public GenericResult GetBaselineComparisonTree()
        {
            List<string[]> from = ReadSnapshot(FromId, ObjectRef, Context);
            List<string[]> to = ReadSnapshot(ToId, ObjectRef, Context);
            if (from.Count == 0 || to.Count == 0)
            {
                return new GenericResult { Code = 1, Data = new object[] { S._S("The baseline holds no items.") } };
            }
            return new GenericResult { Code = 0, Data = Compare(from, to.ToDictionary(r => r[1] + "|" + r[2], r => r[3])) };
        }

        // Rows of {object ref, object id, field, value, other value} where the other value (key: object id|field) differs;
        // an item only in the other side shows a null value.
        public static object[] Compare(List<string[]> rows, Dictionary<string, string> others)
        {
            var result = new List<object>();
            var seen = new HashSet<string>();
            foreach (string[] r in rows)
            {
                string other;
                others.TryGetValue(r[1] + "|" + r[2], out other);
                seen.Add(r[1] + "|" + r[2]);
                if (!string.Equals(r[3] ?? string.Empty, other ?? string.Empty, StringComparison.Ordinal))
                {
                    result.Add(new[] { r[0], r[1], r[2], r[3], other });
                }
            }
            foreach (var other in others.Where(o => !seen.Contains(o.Key)))
            {
                string[] key = other.Key.Split('|');
                result.Add(new[] { null, key[0], key[1], null, other.Value });
            }
            return result.ToArray();
        }

        // The snapshot rows {object ref, object id, field, value} of a baseline in the baseline table of the object's table.
        public static List<string[]> ReadSnapshot(string baselineId, string objectRef, ISessionContext context)
        {
            var rows = new List<string[]>();
            if (string.IsNullOrEmpty(baselineId))
            {
                return rows;
            }
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(string.IsNullOrEmpty(objectRef) ? "CI#" : objectRef, context);
            Query query = new Query();
            query.AddTable(new QuerySyntax.Table("FRS_BaseLine_" + (table == null ? "CI" : table.TableName), null, null, null, null));
            query.AddFields("ObjectRef", "ObjectId", "FieldName", "FieldValue");
            query.AddWhere(r => r.tf["BaselineLink_RecID"] == (DataValue)baselineId);
            using (IConnection connection = query.Connection = new Connection(context))
            {
                foreach (Record r in query)
                {
                    rows.Add(new[] { r.tf["ObjectRef"].GetString(), r.tf["ObjectId"].GetString(), r.tf["FieldName"].GetString(), r.tf["FieldValue"].GetString() });
                }
            }
            return rows;
        }

        private static string ReadBaselineNumber(string baselineId, ISessionContext context)
        {
            ObjectQuery query = new ObjectQuery(context);
            using (IConnection connection = query.Connection = new Connection(context))
            {
                ObjectTable t = query.AddTable("Frs_Baseline#");
                query.AddFields(t.TableKey, "BaselineID");
                query.AddWhere(r => r.of[t, "RecId"] == baselineId);
                return query.Select(r => Convert.ToString(r.of[t, "BaselineID"].FetchDecimal(), CultureInfo.InvariantCulture)).FirstOrDefault();
            }
        }
    }
}
