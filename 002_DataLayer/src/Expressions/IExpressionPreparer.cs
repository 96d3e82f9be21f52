/*
 * Contract that turns read-only expression metadata into prepared ExpressionMetaData in three
 * variants: a general one, one for the server and one for SQL. Each variant is also given the
 * session context.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Expressions
{
    public interface IExpressionPreparer
    {
        ExpressionMetaData PrepareExpression(IExpressionMetaData expression, ISessionContext context);

        ExpressionMetaData PrepareExpressionForServer(IExpressionMetaData expression, ISessionContext context);

        ExpressionMetaData PrepareExpressionForSQL(IExpressionMetaData expression, ISessionContext context);
    }
}
