/*
 * Looks up the single related record joined to one tree record, with the condition applied as the
 * inner join condition on the related table.
 */
namespace DataLayer
{
    using System;
    using System.Linq;

    using Mindbox.Data.Linq;

    using SaaS.Shared;

    public class SearchListLinear
    {
        public static string FindExactObjectReference(string treeTableRef, string tableRef, string linkRecId,
            MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData cond, ExpressionEvalContext ec)
        {
            var q1 = new ObjectQuery(ec.SessionContext, nullAsEmpty: false) { Connection = ec.Connection };
            var treeTable = q1.AddTable(treeTableRef);
            // The inner join drops the tree row when no related record meets cond, so the result
            // is then null.
            var relatedTable = q1.AddJoin("rt", tableRef, treeTable, MetaDataDefinition.QueryJoinKind.Inner,
                ExpressionToSQL.GetSQLExpression<bool>(cond, new QueryFieldResolver("rt"), ec.ThisRecord, ec.SessionContext));
            var ttId = q1.AddField(treeTable.TableKey, treeTable.Table.PrimaryKeyFieldRef, null);
            var rtId = q1.AddField(relatedTable.TableKey, relatedTable.Table.PrimaryKeyFieldRef, null);

            q1.AddWhere(r => r.of[ttId] == linkRecId, false);
            try
            {
                // SingleOrDefault gives null when nothing matches and throws
                // InvalidOperationException when more than one related record matches.
                return q1.Select(r => r.of[rtId].FetchString()).SingleOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
