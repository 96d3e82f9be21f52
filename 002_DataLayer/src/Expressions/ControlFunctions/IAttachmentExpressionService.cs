/*
 * Contract for attachment expression functions: checks a function node against an expression
 * status and gets an attachment count from an evaluation context.
 */
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Expressions.ControlFunctions
{
    public interface IAttachmentExpressionService
    {
        bool ValidateContext(ExpressionStatus.Status status, ExpressionMetaData.FunctionNode node);
        int GetAttachmentCount(ExpressionEvalContext evaluationContext);
    }
}
