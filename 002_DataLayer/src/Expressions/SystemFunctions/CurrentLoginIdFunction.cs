/*
 * Registers a zero-argument expression function that returns the session's login id as text. It is
 * flagged for the rule editor, action editor and search, and runs in the internal service and
 * server scopes.
 */
using System.Collections.Generic;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.SystemFunctions
{
    /// <summary>The login id of the session's user, e.g. the CreatedBy default of a new record: $(CurrentLoginId()).</summary>
    internal class CurrentLoginIdFunction : IExpressionFunction
    {
        public string Name => "CurrentLoginId";

        public bool IsEnabled => true;

        /// <summary>
        /// The null-conditional call makes the result null, rather than throwing, when the
        /// evaluation context carries no session.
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
            Eval = (object[] args, ExpressionEvalContext ec) => ec.SessionContext?.LoginID()
        };
    }
}
