/*
 * Finds the related record attached to the tree node that comes first in an ordered list of tree
 * ids, such as a path from a node up to the root. The related records can optionally be filtered
 * by a condition.
 */
namespace DataLayer
{
    using System;
    using System.Collections.Generic;

    using Mindbox.Data.Linq;

    using SaaS.Shared;

    public class SearchHierarchy
    {
        public static string FindNearestObjectReference(string treeTableRef, string tableRef, string relationshipTag,
            IList<string> hierarchyItems, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData cond, ExpressionEvalContext ec)
        {
            var q1 = new ObjectQuery(ec.SessionContext, nullAsEmpty: false) { Connection = ec.Connection };
            var treeTable = q1.AddTable(treeTableRef);
            var relatedTable = q1.AddRelatedTable("rt", tableRef, treeTable, relationshipTag, MetaDataDefinition.QueryJoinKind.Inner, null);
            var ttId = q1.AddField(treeTable.TableKey, treeTable.Table.PrimaryKeyFieldRef, null);
            var rtId = q1.AddField(relatedTable.TableKey, relatedTable.Table.PrimaryKeyFieldRef, null);

            // Only tree rows whose key is in hierarchyItems are read.
            q1.AddWhere(r => SQLFunctions.In(r.of[ttId], hierarchyItems), false);
            if (cond != null)
            {
                q1.AddWhere(ExpressionToSQL.GetSQLExpression<bool>(cond, new QueryFieldResolver(relatedTable.TableKey), ec.ThisRecord, ec.SessionContext), false);
            }

            string foundRecId = null;
            var nearestPosition = int.MaxValue;
            foreach (var r in q1)
            {
                var itemRecId = r.of[ttId].FetchString();
                var position = hierarchyItems.IndexOf(itemRecId);
                // The lowest list index wins. With items [C, B, A] and matches on B and A, B's
                // related record is returned. A later row at the same index is ignored, and the
                // result is null when nothing matches.
                if (position < 0 || position >= nearestPosition) continue;
                nearestPosition = position;
                foundRecId = r.of[rtId].FetchString();
            }

            return foundRecId;
        }
    }
}
