/*
 * Registers a zero-argument expression function that returns the current user's record id as text.
 * Both the session and the database connection from the evaluation context are passed to
 * ExpressionFunction.GetCurrentUserRecId, which computes the value.
 */
using System.Collections.Generic;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.SystemFunctions
{
    /// <summary>The record id of the session's user (a link to the user's business object), e.g. a grid's condition ProfileLink_RecID = $(CurrentUserRecId()); in a query it is SQLFunctions.CurrentUserRecId.</summary>
    internal class CurrentUserRecIdFunction : IExpressionFunction
    {
        public string Name => "CurrentUserRecId";

        public bool IsEnabled => true;

        /// <summary>
        /// The connection is passed along with the session, so this function needs a context that
        /// holds both. The result is declared as Text with CLR type string, matching a RecID field
        /// it is compared with.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation => new ExpressionFunctionImpl.FunctionImpl
        {
            MinimumArgumentCount = 0,
            MaximumArgumentCount = 0,
            Category = "System Functions",
            Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor | ExpressionFunction.DesignerVisibility.Search,
            Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
            ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>(0),
            ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text },
            ResultType = typeof(string),
            Eval = (object[] args, ExpressionEvalContext ec) => ExpressionFunction.GetCurrentUserRecId(ec.SessionContext, ec.Connection)
        };
    }
}
