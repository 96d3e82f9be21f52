/*
 * Changes value lookup for one field only. Every other field goes through the base qualifier
 * logic, while the chosen field, matched case-insensitively, ignores the requested qualifier and
 * returns an original value.
 */
using System;
using DataLayer.AbsoluteReferences;
using DataLayer.Expressions;
using DataLayer.Extensions;

namespace DataLayer
{
    /// <summary>
    /// A field resolver that will return the "original" value for a specific field.
    /// </summary>
    public class ObjectTransactionMixedPureCurrentAndDbFieldResolver : ObjectTransactionFieldResolver
    {
        private readonly string _fieldRefToRetrieveOriginalValue;
        private readonly bool _isNewObject;

        public ObjectTransactionMixedPureCurrentAndDbFieldResolver(ObjectTransaction transaction, string recordId, string fieldRefToRetrieveOriginalValue, bool isNewObject) : base(transaction, recordId)
        {
            _fieldRefToRetrieveOriginalValue = fieldRefToRetrieveOriginalValue;
            _isNewObject = isNewObject;
        }

        protected override object GetValueInternal(string fieldRef, ISelectorQualifier qualifier, ExpressionEvals expressionEvals)
        {
            if (!string.Equals(fieldRef, _fieldRefToRetrieveOriginalValue, StringComparison.OrdinalIgnoreCase))
            {
                return base.GetValueInternal(fieldRef, qualifier, expressionEvals);
            }

            return this.GetOriginalValue(fieldRef);
        }

        /// <summary>
        /// For a new object the recorded original is used, falling back to the neutral or current
        /// pending value, since no stored row exists. An existing object always reads the database
        /// value, even when the transaction holds an original, unlike the base Original case.
        /// </summary>
        private object GetOriginalValue(string fieldRef)
        {
            if (_isNewObject)
            {
                object value;
                if (m_transaction.TryGetOriginalValue(m_recordId, fieldRef, out value))
                {
                    return value;
                }
                return m_transaction.GetNeutralOrCurrentValue(m_recordId, fieldRef, null);
            }
            return m_transaction.GetNeutralOrLocalizedDatabaseValue(m_recordId, fieldRef);
        }
    }
}
