using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Linq.Expressions;

namespace DataLayer
{
    /// <summary>
    /// Expression evaluation on a record requires field name resolution.
    /// By default getters/setters of such implementation are not cached.
    /// Nulls may be introduced as return values.
    /// </summary>
    public interface IFieldResolver
    {
        /// <summary>
        /// Gets an object that represents a SQL server field reference.
        /// </summary>
        /// <param name="fieldRef">The reference to the field. Should be a
        /// simple reference.</param>
        /// <param name="lambdaParam">The record or a record union, having the field
        /// form found in the <paramref name="fieldRef"/> parameter.</param>
        /// <returns>Binary expression. May be user for building conditions.</returns>
        Expression ToSQLExpression(string fieldRef, ParameterExpression lambdaParam);

        /// <summary>
        /// Gets the field value. Stub implementations are also supported. This method
        /// clears special types into nulls.
        /// </summary>
        /// <param name="fieldRef">The field reference.</param>
        /// <param name="expressionEvals"></param>
        /// <returns>See above for space of possible values.</returns>
        /// <remarks>It's assumed that this method will be run frequently in Business Rules
        /// and should therefore implement some caching mechanism.</remarks>
        object GetValue(string fieldRef, ExpressionEvals expressionEvals = null);

        /// <summary>
        /// Gets the field value in a string representation.
        /// </summary>
        /// <param name="fieldRef">The field reference.</param>
        /// <param name="expressionEvals"></param>
        /// <returns>Corresponding string representation.</returns>
        string GetStringValue(string fieldRef, ExpressionEvals expressionEvals = null);

        string TableKey { get; }

        /// <summary>
        /// Gets the record ID.
        /// </summary>
        string Id { get; }

        IFieldMetaData GetFieldMetaData(string fieldRef);
    }
}
