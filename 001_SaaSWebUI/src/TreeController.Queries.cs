/*
 * Builds object queries whose records become ObjectTreeData tree nodes. GetObjectDataForTree lists
 * records of any object type with their key and one display field. It can join them to a parent
 * through a relationship and narrow them by search conditions. The two CI methods share
 * CreateCIQuery, which selects a fixed set of CI# fields. They differ only in their filter on the
 * org unit link, and they hand the finished query to ProcessQueryResult.
 */
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.src
{
    public partial class TreeController
    {
        private const string CITableRef = "CI#";
        private const string OrgUnitLinkField = "OrgUnitLink_RecID";

        public static List<ObjectTreeData> GetObjectDataForTree(string objectType, string field, ISessionContext context, string parentObjectType,
            string relationship, bool leafNodes, List<SearchCondition> conditions, string parentFieldName, string parentFieldValue)
        {
            var result = new List<ObjectTreeData>();
            var query = new ObjectQuery(context);
            ObjectTable tbl = query.AddTable(objectType);
            query.AddField(tbl.TableKey, tbl.Table.PrimaryKeyFieldRef);
            query.AddField(tbl.TableKey, field);

            // The parent join and its filter apply only when both the parent type and the parent
            // field name are given. The inner join drops records that have no matching parent.
            if (!string.IsNullOrEmpty(parentObjectType) && !string.IsNullOrEmpty(parentFieldName))
            {
                ObjectTable parentTbl = query.AddRelatedTable("parent", parentObjectType, tbl, relationship, QueryJoinKind.Inner);
                query.AddWhere(r => r.of[parentTbl, parentFieldName] == (DataValue)parentFieldValue);
            }

            // A null or empty condition list adds no filter.
            if (conditions != null && conditions.Count > 0)
            {
                query.AddSearchConditionWhere(objectType, objectType, null, conditions, tbl, context);
            }

            // The connection is created from the session context and disposed once all records are
            // read.
            using (query.Connection = new Connection(context))
            {
                foreach (Record rec in query)
                {
                    // A null display field shows as "NA". Every node of one call gets the same
                    // leaf flag, taken from leafNodes.
                    result.Add(new ObjectTreeData
                    {
                        RecId = rec.of[tbl, tbl.Table.PrimaryKeyFieldRef].GetString(),
                        text = rec.of[tbl, field].IsNull() ? "NA" : rec.of[tbl, field].GetValue().ToString(),
                        objectType = objectType,
                        leaf = leafNodes
                    });
                }
            }
            return result;
        }

        public static List<ObjectTreeData> GetUnassignedCI(ISessionContext context)
        {
            ObjectQuery query;
            ObjectTable tbl = CreateCIQuery(context, out query);
            // Matches CIs that have no org unit link at all.
            query.AddWhere(r => r.of[tbl, OrgUnitLinkField] == null);
            return ProcessQueryResult(context, tbl, tbl, query, null);
        }

        public static List<ObjectTreeData> GetCIForSelectedOU(string ouRecId, ISessionContext context)
        {
            ObjectQuery query;
            ObjectTable tbl = CreateCIQuery(context, out query);
            query.AddWhere(r => r.of[tbl, OrgUnitLinkField] == (DataValue)ouRecId);
            return ProcessQueryResult(context, tbl, tbl, query, ouRecId);
        }

        /// <summary>
        /// The query is returned through the out parameter still unfiltered, so each caller adds
        /// its own where clause before it runs.
        /// </summary>
        private static ObjectTable CreateCIQuery(ISessionContext context, out ObjectQuery query)
        {
            query = new ObjectQuery(context);
            ObjectTable tbl = query.AddTable(CITableRef);
            query.AddField(tbl.TableKey, tbl.Table.PrimaryKeyFieldRef);
            foreach (string fieldName in new[] { "Name", "OperatingSystem", "Owner", "CIType", "CILocation" })
            {
                query.AddField(tbl.TableKey, fieldName);
            }
            return tbl;
        }
    }
}
