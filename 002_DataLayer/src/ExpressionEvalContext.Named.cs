/*
 * Part of the partial ExpressionEvalContext: a GetValue overload that forwards to the
 * six-parameter overload with null as the last argument.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public partial class ExpressionEvalContext
    {
        public static object GetValue(IExpressionMetaData expression, IFieldResolver fieldResolver, IFieldResolver fallbackResolver, ISessionContext context, IConnection connection)
        {
            return GetValue(expression, fieldResolver, fallbackResolver, context, connection, null);
        }
    }
}
