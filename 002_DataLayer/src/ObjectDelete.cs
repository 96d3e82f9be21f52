/*
 * Deletes rows from the first mapped table of an object once the caller's role rights allow it.
 * Callers set a connection, choose the target rows with SetId or AddWhere, may call MarkAsPurge,
 * and then call Execute. Execute refuses to run unless a filter was set and the role holds the
 * Delete right. Rows flagged ReadOnly are also refused unless purge mode or the Purge right
 * applies. Filters and the connection live on an inner Delete statement that runs the SQL. Field
 * values are ignored and related tables cannot be added.
 */
namespace DataLayer
{
    using System;
    using System.Linq;
    using System.Linq.Expressions;
    using MetaDataDefinition.Revisions.R1.Table;
    using SaaS.Shared.Extensions;
    using Security;

    public class ObjectDelete : ObjectTableMap
    {
        /// <summary>
        /// Inner statement that receives each filter and the connection, and runs the SQL at the
        /// end of Execute.
        /// </summary>
        private Delete m_delete;
        /// <summary>
        /// Set only by SetId or AddWhere; Execute throws while it is still false.
        /// </summary>
        private bool isWhereSet;
        /// <summary>
        /// Backs Values; SetValue never writes to it.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> m_values;
        /// <summary>
        /// Kept so IsInReadOnlyState can look up the same row by primary key.
        /// </summary>
        private string m_recId;
        /// <summary>
        /// Holds only the text of the most recent AddWhere call, which IsInReadOnlyState reuses;
        /// earlier AddWhere texts are not kept here.
        /// </summary>
        private SQLText m_where;
        /// <summary>
        /// When true, Execute skips the ReadOnly-row check.
        /// </summary>
        private bool isPurge;

        /// <summary>
        /// Adds no row-access condition, so the delete is narrowed only by what SetId and AddWhere
        /// supply.
        /// </summary>
        protected override void AddRowAccessWhere(ObjectTable ot, bool useOuterJoin, int iterations = 0,
            bool localValueForRowAccessExpression = true)
        {
        }

        public ObjectDelete(ISessionContext context) : base(context, PasswordFieldBehavior.UI)
        {
            m_delete = new Delete();
            m_values = new System.Collections.Generic.Dictionary<string, object>();
        }

        /// <summary>
        /// Accepts and discards the value, since a delete writes no fields.
        /// </summary>
        public override void SetValue(string fieldName, object value, string culture = null, bool ignorePasswords = false)
        {
        }

        /// <summary>
        /// Remember to check purge access rights before using this
        /// </summary>
        public void MarkAsPurge()
        {
            isPurge = true;
        }

        /// <summary>
        /// Delegates to the inner Delete; IsInReadOnlyState reads it too, so it must be set before
        /// Execute.
        /// </summary>
        public override IConnection Connection
        {
            get
            {
                return m_delete.Connection;
            }
            set
            {
                m_delete.Connection = value;
            }
        }

        public override System.Collections.Generic.IDictionary<string, object> Values
        {
            get
            {
                return m_values;
            }
        }

        public void AddWhere(Expression<Func<Record, bool>> where)
        {
            // The lambda becomes a SQL expression tree, which is then mapped to table text through
            // the object mapping; the inner statement receives both the text and the original
            // lambda.
            SQLExpression o = ExpressionConversion.ExpressionToSQLNode(where, null);
            SQLText t = ObjectExpressionToSQLText(o, true);
            m_delete.AddWhere(t, where);
            m_where = t;
            isWhereSet = true;
        }

        public void SetId(string recId)
        {
            // For table T with key K the filter is the literal text "T.K=" followed by a token
            // carrying the id as a parameter.
            m_delete.AddWhere(new SQLText { new SQLToken { Text = m_firstTable.Table.TableName + "." + m_firstTable.Table.PrimaryKeyFieldRef + "=" }, new SQLToken { Parameter = recId } }, null);
            isWhereSet = true;
            m_recId = recId;
        }

        /// <summary>
        /// Checks whether any row the delete targets carries a true ReadOnly flag, using a separate
        /// query on the same connection.
        /// </summary>
        private bool IsInReadOnlyState()
        {
            // Tables without a ReadOnly field never block a delete.
            if (!FirstTable.Table.Fields.ContainsKey("ReadOnly"))
            {
                return false;
            }
            var q = new Query { Connection = this.Connection };
            q.AddTable(new QuerySyntax.Table(m_firstTable.Table.TableName, null, null, null));
            q.AddField("ReadOnly");
            // The record id wins over m_where, so if both were set only the id filter is used
            // here; with an empty id and no AddWhere call, no filter is added and every row is
            // checked.
            if (!string.IsNullOrEmpty(m_recId))
            {
                q.AddWhere(r => r.tf[m_firstTable.Table.PrimaryKeyFieldRef] == m_recId);
            }
            else if (m_where != null)
            {
                q.AddWhere(m_where);
            }
            return q.Any(r => r.tf["ReadOnly"].FetchBool() == true);
        }

        public override void Execute()
        {
            // The Delete right is checked before the filter and table checks, so a role without it
            // fails first.
            if (!DataLayer.Security.Authorization.HasObjectRight(m_session, FirstTable.Table.TableRef, SecurityRight.Delete))
            {
                throw new DataLayer.Exceptions.InsufficientRightsException(
                    S._E("Role {0} does not have rights to delete object {1}.",
                        m_session.CurrentRole(),
                        FirstTable.Table.TableRef).SetLocalized());
            }

            if (!isWhereSet)
            {
                throw new Exception(S._S("ObjectDelete: You should call either SetId or SetAllRecords or AddWhere before Execute()"));
            }
            if (m_tables.Count == 0)
            {
                throw new Exception(S._S("ObjectDelete: delete: no tables"));
            }
            // Because && stops at the first false operand, the ReadOnly query runs only when the
            // delete is not marked as purge and the role lacks the Purge right.
            if (!isPurge && !DataLayer.Security.Authorization.HasObjectRight(m_session, FirstTable.Table.TableRef, SecurityRight.Purge) && IsInReadOnlyState())
            {
                throw new DataLayer.Exceptions.InsufficientRightsException(
                    S._E("Role {0} does not have rights to delete object {1} in the final state.",
                        m_session.CurrentRole(),
                        FirstTable.Table.TableRef).SetLocalized());
            }
            // The target is set just before running, from the first mapped table only.
            m_delete.m_table = new QuerySyntax.Table(m_firstTable.Table.TableName, null, null, null);
            m_delete.IsCallerHandlingSqlConstraintExceptions = IsCallerHandlingSqlConstraintExceptions;
            m_delete.Execute();
        }

        /// <summary>
        /// Only the first table can be deleted from, so any request to join another table throws.
        /// </summary>
        protected override FindStatus RequestRelatedTableInternal(string tableKey, ObjectTable parentTable, RelatedTableSpecifier rt,
            MetaDataDefinition.QueryJoinKind joinKind, out ObjectTable outTable, ref RequestedJoins requestedJoins, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData additionalCondition)
        {
            throw new Exception(S._S("Can't add related table to non-query"));
        }
        protected override FindStatus AddLinkDataTable(string tableKey, ObjectTable parentTable, string rel2Name, out ObjectTable outTable, ref RequestedJoins requestedJoins)
        {
            throw new Exception(S._S("Can't add related table to non-query"));
        }
    }
}
