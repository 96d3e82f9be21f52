/*
 * RecordQuery builds the object query in its constructor: either a single table, or a parent table
 * inner-joined to a related table. AddWhere then adds filters in order: the parent-record id for
 * relationship containers, the parent-id field for self-relationship containers, and last the
 * node's filter expression. Records are read on a connection opened for each enumeration.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.MVC.DirectControllers;

namespace SaaS.WebUI.ClientData.Tree
{
    /// <summary>
    /// The query of a business object container: the records of TableRef (a selection), or the records related to the parent
    /// node's TableRef record through RelationshipKey ("RelatedTableRef.Tag"; the parent record's id is the parent's
    /// ParentIdProperty value, else the parent node's id), limited by the node's filter expression; of a self-relationship container,
    /// the records whose parent-id field (of TreeRelationshipTag) holds the parent record's id, the top-level ones (no parent) when
    /// not nested in itself and without ParentIdProperty; of a group-by container, the distinct values of GroupByField.
    /// </summary>
    public class BusinessObjectTreeQuery : BaseTreeQuery
    {
        /// <summary>
        /// True when querying a self-relationship container's own children under one of its nodes;
        /// the parent's id then selects them instead of the top-level records.
        /// </summary>
        private readonly bool nested;

        public BusinessObjectTreeQuery(ITreeNode nodeMeta, bool nested = false) : base(nodeMeta)
        {
            this.nested = nested;
        }

        protected override DataQuery CreateQuery(ITreeContainer container, ISessionContext sessionContext)
        {
            return new RecordQuery(nodeMeta, sessionContext);
        }

        protected override void AddWhere(DataQuery query, IExpressionMetaData whereExpr, IFieldResolver otherWhereResolver, ISessionContext sessionContext)
        {
            var q = (RecordQuery)query;
            if (q.ParentTable != null)
            {
                // ParentTable is set only for TreeRelationshipContainer nodes, so this cast holds.
                // "Id" is the parent node's id that ParentResolver supplies.
                string parentId = otherWhereResolver.GetStringValue(((ITreeRelationshipContainer)nodeMeta).ParentIdProperty ?? "Id");
                // The parent's primary key field is added so the filter can refer to it.
                var parentIdField = q.Query.AddField(q.ParentTable.TableKey, q.ParentTable.Table.PrimaryKeyFieldRef);
                q.Query.AddWhere(r => r.of[parentIdField] == (DataValue)parentId);
            }
            var self = nodeMeta as TreeSelfRelationshipContainer;
            if (self != null)
            {
                string idField, parentIdField;
                TreeQuery.GetTreeIdFieldsFromRelTag(q.Table.Table, self.TreeRelationshipTag, sessionContext, out idField, out parentIdField);
                var field = q.Query.AddField(q.Table.TableKey, parentIdField);
                // Example: not nested and no ParentIdProperty gives null, which selects records
                // whose parent-id field is null. A value that is not a string also becomes null
                // and selects those same top-level records.
                string parentId = nested || self.ParentIdProperty != null ? otherWhereResolver.GetValue(self.ParentIdProperty ?? "Id") as string : null;
                // The cast gives the conditional a common expression type.
                q.Query.AddWhere(parentId == null ? (System.Linq.Expressions.Expression<System.Func<Record, bool>>)(r => r.of[field].IsNull()) : r => r.of[field] == (DataValue)parentId);
            }
            if (whereExpr != null)
            {
                // Fields in the filter resolve against the node's table, and the parent's values
                // are the second resolver.
                q.Query.AddWhere(ExpressionToSQL.GetSQLExpression<bool>(whereExpr, new QueryFieldResolver(q.Table.TableKey), otherWhereResolver, sessionContext));
            }
        }

        private class RecordQuery : DataQuery
        {
            public readonly ObjectQuery Query;
            public readonly ObjectTable Table;
            public readonly ObjectTable ParentTable;
            private readonly string groupByField;
            private readonly ISessionContext sessionContext;

            public RecordQuery(ITreeNode nodeMeta, ISessionContext sessionContext)
            {
                this.sessionContext = sessionContext;
                Query = new ObjectQuery(sessionContext);
                // Any node that is not a relationship container must be a select,
                // self-relationship or group-by container; for other types the final cast throws
                // InvalidCastException.
                var relationship = nodeMeta as TreeRelationshipContainer;
                if (relationship == null)
                {
                    groupByField = (nodeMeta as TreeGroupByContainer)?.GroupByField;
                    // Distinct, together with AddIdField requesting only the group-by column,
                    // yields one record per distinct value.
                    Query.Distinct = groupByField != null;
                    Table = Query.AddTable((nodeMeta as TreeSelectBOContainer)?.TableRef ?? (nodeMeta as TreeSelfRelationshipContainer)?.TableRef ?? ((TreeGroupByContainer)nodeMeta).TableRef);
                }
                else
                {
                    // RelationshipKey must contain a dot ("RelatedTableRef.Tag"); without one,
                    // Substring(0, -1) throws ArgumentOutOfRangeException.
                    int dot = relationship.RelationshipKey.IndexOf('.');
                    ParentTable = Query.AddTable(relationship.TableRef);
                    // Table is the related side, so nodes are the related records of the parent
                    // record, joined inner.
                    Table = Query.AddRelatedTable("related", relationship.RelationshipKey.Substring(0, dot), ParentTable, relationship.RelationshipKey.Substring(dot + 1), QueryJoinKind.Inner);
                }
            }

            public override FieldMapping AddIdField()
            {
                // Adds every stored field, or only the group-by field when grouping.
                foreach (var field in Table.Table.Fields.Values.Where(f => f.Stored && (groupByField == null || f.FieldName == groupByField)))
                {
                    AddField(field.FieldName);
                }
                return new FieldMapping
                {
                    Expression = TreeSampleController.ParseExpression("$(" + (groupByField ?? Table.Table.PrimaryKeyFieldRef) + ")", sessionContext, Table.Table.TableRef, false),
                    FieldProperty = TreeNodeFieldProperty.Id
                };
            }

            public override void AddField(string fieldName)
            {
                Query.AddField(Table.TableKey, fieldName);
            }

            public override IEnumerable<IFieldResolver> GetRecords(ISessionContext sessionContext)
            {
                // Each enumeration opens a new connection, which is disposed when enumeration ends
                // or the enumerator is disposed.
                using (Query.Connection = new Connection(sessionContext))
                {
                    foreach (Record r in Query)
                    {
                        // Each record is exposed through a resolver scoped to the node's table.
                        yield return new QueryFieldResolver(r, Table.TableKey);
                    }
                }
            }
        }
    }
}
