/*
 * Reads the baseline rows linked to one main object. GetBaseline looks through the main table's
 * related tables for the one that is reached by the given relationship tag and whose table is
 * Frs_Baseline. It then queries that table joined to the main table, filtered to the main object's
 * primary key, and returns each row as a dictionary of field name to value.
 */
namespace SaaS.WebUI.ConfigurationManagement
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using DataLayer;

    using MetaDataDefinition;
    using MetaDataDefinition.Revisions.R1.ReadOnly;

    using SaaS.WebUI.Services;

    public partial class CMController
    {
        private const string BaselineTableName = "Frs_Baseline";

        public static GenericResult GetBaseline(string mainObjectType, string mainObjectId, string relation, ISessionContext context)
        {
            var mainTableMeta = Meta.Readonly.Get<ITableMetaData>(mainObjectType, context);
            // The tag and the table name are both compared ignoring case, and the first match
            // wins; an unknown main type or no matching relation gives Code 1 with empty data.
            var baselineInfo = mainTableMeta == null
                ? null
                : mainTableMeta.GetAllRelatedTableInfo(context).FirstOrDefault(t =>
                    string.Equals(t.RelationshipTag, relation, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(t.Table.TableName, BaselineTableName, StringComparison.OrdinalIgnoreCase));
            if (baselineInfo == null)
            {
                return new GenericResult { Code = 1, Data = new object[0] };
            }

            var rows = new List<object>();
            // Every field in the baseline table's metadata is read, and these names become the
            // keys of each row dictionary.
            var fieldNames = baselineInfo.Table.Fields.Keys.ToList();
            ObjectQuery query = new ObjectQuery(context);
            using (IConnection connection = query.Connection = new Connection(context))
            {
                ObjectTable mainTable = query.AddTable(mainObjectType);
                // An inner join, so a main object with no baseline rows gives Code 0 with an empty
                // array, which callers can tell apart from the Code 1 of a missing relation.
                ObjectTable baselineTable = query.AddRelatedTable(null, baselineInfo.Table.TableRef, mainTable, baselineInfo.RelationshipTag, QueryJoinKind.Inner);
                query.AddFields(baselineTable.TableKey, fieldNames);
                query.AddWhere(r => r.of[mainTable, mainTable.Table.PrimaryKeyFieldRef] == mainObjectId);
                foreach (Record r in query)
                {
                    var row = new Dictionary<string, object>();
                    foreach (var fieldName in fieldNames)
                    {
                        row[fieldName] = r.of[baselineTable, fieldName].GetValue();
                    }
                    rows.Add(row);
                }
            }

            return new GenericResult { Code = 0, Data = rows.ToArray() };
        }
    }
}
