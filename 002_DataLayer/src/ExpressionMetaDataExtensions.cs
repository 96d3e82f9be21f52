/*
 * Extension wrapper that evaluates an expression through ExpressionEvalContext.GetValueOrPrompt,
 * passing null as its last argument.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public static class ExpressionMetaDataExtensions
    {
        public static object GetValueOrPrompt(this IExpressionMetaData expression, IFieldResolver thisRecord, IFieldResolver otherRecord, ISessionContext sessionContext)
        {
            return ExpressionEvalContext.GetValueOrPrompt(expression, thisRecord, otherRecord, sessionContext, null);
        }
    }
}
