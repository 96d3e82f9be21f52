/*
 * Resolves field values of a single record through an ObjectTransaction, so expressions see
 * pending changes rather than only stored data. All value getters go through GetValueInternal,
 * which chooses the transaction lookup by qualifier. Subclasses override that method to change how
 * particular fields resolve. Table name and reference come from the transaction's op for the
 * record id and are null when no op exists.
 */
using System;
using System.Linq.Expressions;
using DataLayer.AbsoluteReferences;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class ObjectTransactionFieldResolver : IQualifiedFieldResolver, IObjectReferenceProvider
    {
        protected readonly ObjectTransaction m_transaction;
        protected readonly string m_recordId;

        public ObjectTransactionFieldResolver(ObjectTransaction transaction, string recordId)
        {
            m_transaction = transaction;
            m_recordId = recordId;
        }

        /// <summary>
        /// The value is resolved once, with the Neutral qualifier and no evaluator, and embedded as
        /// a constant instead of a column access.
        /// </summary>
        public virtual Expression ToSQLExpression(string fieldRef, ParameterExpression lambdaParam)
        {
            return Expression.Constant(this.GetValue(fieldRef, null));
        }

        public string GetStringValue(string fieldRef, ExpressionEvals expressionEvals)
        {
            object val = this.GetValue(fieldRef, expressionEvals);
            return val == null ? null : val.ToString();
        }

        /// <summary>
        /// Without a qualifier the Neutral lookup is used.
        /// </summary>
        public object GetValue(string fieldRef, ExpressionEvals expressionEvals)
        {
            return this.GetValueInternal(fieldRef, ObjectFieldQualifier.Neutral, expressionEvals);
        }

        public object GetValue(string fieldRef, ISelectorQualifier qualifier, ExpressionEvals expressionEvals)
        {
            return this.GetValueInternal(fieldRef, qualifier, expressionEvals);
        }


        private static readonly object[] EmptyObjectArr = new object[] { };

        /// <summary>
        /// The switch matches exact values, so a combined flag value such as Neutral | Current
        /// falls to the default case and throws. Original uses the transaction's recorded original
        /// first. Failing that, records that are not new read the database value, and new records
        /// give null.
        /// </summary>
        protected virtual object GetValueInternal(string fieldRef, ISelectorQualifier qualifier, ExpressionEvals expressionEvals)
        {
            SelectorQualifierType qualifierType = qualifier.Qualifier;
            switch (qualifierType)
            {
                case SelectorQualifierType.Neutral:
                    return m_transaction.GetNeutralOrCurrentValue(m_recordId, fieldRef, expressionEvals);
                case SelectorQualifierType.Current:
                    return m_transaction.GetCurrentValue(m_recordId, fieldRef, expressionEvals);
                case SelectorQualifierType.Original:
                    {
                        object value;
                        if (m_transaction.TryGetOriginalValue(m_recordId, fieldRef, out value))
                        {
                            return value;
                        }
                        if (!DataModel.IsNewRecordId(m_recordId))
                        {
                            return m_transaction.GetNeutralOrLocalizedDatabaseValue(m_recordId, fieldRef);
                        }
                        return null;
                    }
                default:
                    throw new NotImplementedException(qualifierType.ToString());
            }
        }


        public SelectorQualifierType SupportedQualifiers
        {
            get { return SelectorQualifierType.Original | SelectorQualifierType.Neutral | SelectorQualifierType.Current; }
        }



        public ObjectTransaction GetObjectTransaction()
        {
            return m_transaction;
        }



        public string TableKey
        {
            // Null when the transaction holds no op for this record id.
            get { return m_transaction.Ops.ContainsKey(m_recordId) ? m_transaction.Ops[m_recordId].Table.TableName : null; }
        }

        public string Id
        {
            get
            {
                return m_recordId;
            }
        }

        /// <summary>
        /// A new reference is built on each read; its table ref is null when the record has no op
        /// in the transaction.
        /// </summary>
        public virtual ObjectReference ObjectReference
        {
            get
            {
                return new ObjectReference(m_transaction.Ops.ContainsKey(m_recordId) ? m_transaction.Ops[m_recordId].Table.TableRef : null, m_recordId);
            }
        }

        public ValidatedFieldInfo GetValidatedField(string fieldRef)
        {
            return DatabaseFieldResolver.GetValidatedField(fieldRef, this.ObjectReference, m_transaction.SessionContext, m_transaction.GetConnection());
        }

        public IFieldMetaData GetFieldMetaData(string fieldRef)
        {
            return null;
        }
    }
}
