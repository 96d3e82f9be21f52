/*
 * Answers record questions from the pending operations of one ObjectTransaction rather than from
 * the database. Each method reads the transaction's Ops map or looks up an op by id, and records
 * are exposed through ObjectTransactionFieldResolver over the same transaction. IsChild decides
 * membership in one of two ways. For foreign-key relationships it builds a key-equality expression
 * and evaluates it between the op and its master. For other relationships it looks in the master's
 * recorded links and in container ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.AbsoluteReferences;
using DataLayer.Expressions;
using DataLayer.Extensions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;



namespace DataLayer
{
    internal class ObjectTransactionCachedRecordResolver : ICachedRecordResolver
    {
        public ObjectTransactionCachedRecordResolver(ObjectTransaction transaction)
        {
            this._transaction = transaction;
        }

        #region Public

        /// <summary>
        /// Ids with no op in the transaction give null, so records known only to the database are
        /// not resolved here.
        /// </summary>
        public IFieldResolver GetRecord(string id)
        {
            ObjectTransaction.ObjectOp op;
            if (!this._transaction.TryGetOp(id, out op)) return null;
            return new ObjectTransactionFieldResolver(this._transaction, op.Id);
        }



        /// <summary>
        /// Deleted ops are skipped and RealId is reported when set, otherwise the op's Id; ToList
        /// fixes the result so later changes to Ops do not alter it.
        /// </summary>
        public IEnumerable<string> GetActiveRecordIds(string tableRef)
        {
            return _transaction.Ops.Values
                .Where(op => op.OpKind != ObjectTransaction.ObjectOp.Kind.Delete && op.Table.Is(tableRef))
                .Select(op => op.RealId ?? op.Id)
                .ToList();
        }



        public bool IsChild(string id, DependentInfo masterObject)
        {
            ObjectTransaction.ObjectOp op = this._transaction.GetOp(id);
            return this.DoesSatisfyRelationshipCondition(op, masterObject);
        }

        /// <summary>
        /// Throws when the op's table has no relationship to the master table with the given tag,
        /// and returns false when the master has no op in the transaction.
        /// </summary>
        private bool DoesSatisfyRelationshipCondition(ObjectTransaction.ObjectOp op, DependentInfo masterObjectInfo)
        {
            IConnection connection = this._transaction.GetConnection();
            ITableMetaData masterTable = Meta.Readonly.Get<ITableMetaData>(masterObjectInfo.MasterObjectTableRef,
                                                                           this._transaction.SessionContext, connection);
            IRelationshipMetaData revRelationship = op.Table.FindRelationship(
                                                                          this._transaction.SessionContext,
                                                                          masterTable,
                                                                          masterObjectInfo.RelationshipTag, connection);

            if (revRelationship == null)
            {
                throw new ObjectTransactionException(S._E(
                                                  "Unable to find relationship with internal reference '{0}' in {1}",
                                                  masterObjectInfo.RelationshipTag, op.Table.DesignerName));
            }
            ObjectTransaction.ObjectOp masterOp = this._transaction.GetOp(masterObjectInfo.MasterObjectId);
            if (masterOp == null) return false; //Master already deleted

            if (revRelationship.Implementation == RelationshipImplementation.ForeignKey)
            {
                // By default the primary-key field is marked as the other record's and the
                // foreign-key field as this record's; IsNormalDirection swaps both markings, since
                // the key sits on the opposite side.
                string pkField = FieldRefOrigin.ToOtherRecord(FieldRefOrigin.ToThisRecord(revRelationship.ForeignKey.PKField));
                string fkField = FieldRefOrigin.ToThisRecord(revRelationship.ForeignKey.FKField);
                if (revRelationship.IsNormalDirection())
                {
                    pkField = FieldRefOrigin.ToThisRecord(pkField);
                    fkField = FieldRefOrigin.ToOtherRecord(fkField);
                }
                // Builds the expression FieldRefs[0] == FieldRefs[1]; each FieldNode's FieldIndex
                // points into the FieldRefs list.
                IExpressionMetaData relationshipFilterExpoMetaData = new ExpressionMetaData
                {
                    FieldRefs = new List<string> { pkField, fkField },
                    Tree = new ExpressionMetaData.BinaryNode
                    {
                        Op = ExpressionMetaData.BinaryOp.Equal,
                        Left = new ExpressionMetaData.FieldNode { FieldIndex = 0 },
                        Right = new ExpressionMetaData.FieldNode { FieldIndex = 1 },
                    }
                };

                // The relationship's own condition is ANDed in, so the link counts only if that
                // condition also holds.
                if (revRelationship.Condition != null)
                    relationshipFilterExpoMetaData = ExpressionUtils.Combine(relationshipFilterExpoMetaData, revRelationship.Condition, ExpressionMetaData.BinaryOp.And);

                ObjectTransactionFieldResolver rFieldResolver = new ObjectTransactionFieldResolver(_transaction, masterOp.Id);
                // The expression is evaluated for op.Id, with a field resolver over the master op
                // supplying the master's fields.
                object isRelationshipActive = this._transaction.EvalExpression(op.Id, relationshipFilterExpoMetaData, rFieldResolver);
                // Any non-boolean result, null included, counts as not related.
                return isRelationshipActive is bool && (bool)isRelationshipActive;
            }
            else
            {
                // First checks the master's related ids under keys of the form "Table.Tag": a key
                // "T.R" matches when op.Table is T and R equals the relationship tag.
                // IsRelationshipKey is tested first, so the splits run only on keys it accepts.
                // Failing that, the container ops are asked for the related ids.
                return masterOp.GetRelatedIds(k => TableExtension.IsRelationshipKey(k) && op.Table.Is((k.Split('.'))[0]) && (k.Split('.'))[1] == masterObjectInfo.RelationshipTag, op.Is).Any()
                    || ObjectTransactionContainerOps.GetRelatedObjectIds(masterOp.Id, masterOp.Table, masterObjectInfo.RelationshipTag, op.Table, connection, this._transaction.SessionContext).Any(p => op.Is(p.Value));
            }
        }



        /// <summary>
        /// Ops with no current value for the field are skipped. object.Equals compares boxed values
        /// by value, and op.Id is returned, not RealId as in GetActiveRecordIds.
        /// </summary>
        public IEnumerable<string> GetIdsByValue(string fieldName, object value)
        {
            object fieldValue;
            return this._transaction.Ops.Values.Where(op => op.TryGetCurrentValue(fieldName, out fieldValue) && Equals(fieldValue, value)).Select(o => o.Id).ToList();
        }



        /// <summary>
        /// Ids with no op in the transaction are reported as not deleted.
        /// </summary>
        public bool IsDeleted(string id)
        {
            ObjectTransaction.ObjectOp op;
            return this._transaction.TryGetOp(id, out op) && op.OpKind == ObjectTransaction.ObjectOp.Kind.Delete;
        }

        /// <summary>
        /// Checks both directions: an unlink recorded on otherId targeting recId, or on recId
        /// targeting otherId.
        /// </summary>
        public bool IsUnlinked(string recId, string otherId)
        {
            return this._transaction.Ops.Values.Any(op => op.LinkOps.Any(lo =>
                 lo.OpKind == Transaction.LinkOp.Kind.Unlink && (op.Is(otherId) && lo.TargetId == recId || op.Is(recId) && lo.TargetId == otherId)));
        }
        #endregion
        #region Members

        private readonly ObjectTransaction _transaction;

        #endregion
    }
}
