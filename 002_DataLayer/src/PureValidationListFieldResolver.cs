/*
 * Answers field lookups for one in-memory ValidationListItem through IFieldResolver, with no
 * database access. GetValue tries the record's pure values first and falls back to its localized
 * values. Building an SQL expression is not supported, field metadata is always null, and Id reads
 * RecId from the pure values.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Linq.Expressions;

namespace DataLayer
{
    public sealed class PureValidationListFieldResolver : IFieldResolver
    {
        public PureValidationListFieldResolver(ValidationListItem validationListRecord, string tableName)
        {
            ValidationListDataContainer = validationListRecord;
            TableName = tableName;
        }

        private ValidationListItem ValidationListDataContainer { get; }

        private string TableName { get; }
        private ISessionContext SessionContext { get; set; }

        /// <summary>
        /// Always throws NotSupportedException, so this resolver cannot be used where a field must
        /// become part of an SQL expression.
        /// </summary>
        public Expression ToSQLExpression(string fieldRef, ParameterExpression lambdaParam)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Example: if PureValues has no "Name" and LocalizedValues does, the localized value is
        /// returned. Both lookups also apply the "(other)" prefix fallback in ValidationListItem.
        /// </summary>
        public object GetValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            return ValidationListDataContainer.GetPureValue(fieldRef) ??
                   ValidationListDataContainer.GetLocalizedValue(fieldRef);
        }

        /// <summary>
        /// Calls ToString on the result, so a field found in neither dictionary throws
        /// NullReferenceException.
        /// </summary>
        public string GetStringValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            return GetValue(fieldRef, expressionEvals).ToString();
        }

        public string TableKey => TableName;

        /// <summary>
        /// The cast needs the stored RecId to be a string or null.
        /// </summary>
        public string Id => (string) ValidationListDataContainer.GetPureValue("RecId");

        public IFieldMetaData GetFieldMetaData(string fieldRef)
        {
            return null;
        }
    }

    /// <summary>
    /// Processing exception that is specifically related to VL processing
    /// </summary>
    [Serializable]
    public sealed class ValidationListException : SaaS.Exceptions.ExceptionBase
    {
        /// <summary>
        /// Each constructor passes its arguments to ExceptionBase. The SerializationInfo form
        /// supports the [Serializable] attribute.
        /// </summary>
        public ValidationListException() { }
        public ValidationListException(SaaS.Shared.ExceptionMessage message) : base(message) { }
        public ValidationListException(SaaS.Shared.ExceptionMessage message, Exception innerException) : base(message, innerException) { }
        public ValidationListException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
