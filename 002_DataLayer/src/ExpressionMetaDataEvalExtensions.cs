/*
 * Internal extension methods on IExpressionMetaData that forward to
 * ExpressionEvalContext.GetValueInternal and FieldRefOrigin.InOtherRecord.
 */
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    internal static class ExpressionMetaDataEvalExtensions
    {
        internal static object GetValueInternal(this IExpressionMetaData e, IFieldResolver thisRecord, IFieldResolver otherRecord, ISessionContext sessionContext)
        {
            return ExpressionEvalContext.GetValueInternal(e, thisRecord, otherRecord, sessionContext);
        }

        internal static IEnumerable<string> InOtherRecord(this IExpressionMetaData e)
        {
            return FieldRefOrigin.InOtherRecord(e);
        }

        /// <summary>
        /// Returns true as soon as InOtherRecord yields one item, because Any stops enumerating
        /// there.
        /// </summary>
        internal static bool HasRelatedObjectFieldReferences(this IExpressionMetaData e)
        {
            return FieldRefOrigin.InOtherRecord(e).Any();
        }
    }
}
