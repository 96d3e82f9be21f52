/*
 * Registers a zero-argument expression function that returns a new record id as text from
 * ODB.NewGuid. The id is requested for the application id of the evaluating session. It is shown
 * in the rule and action editors only.
 */
using System.Collections.Generic;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.SystemFunctions
{
    /// <summary>A new record id, e.g. the RecId default value that the designer gives a new business object: $(NewGuid()).</summary>
    internal class NewGuidFunction : IExpressionFunction
    {
        public string Name => "NewGuid";

        public bool IsEnabled => true;

        /// <summary>
        /// SessionContext is dereferenced directly here, unlike the null-conditional call in
        /// CurrentLoginId.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation => new ExpressionFunctionImpl.FunctionImpl
        {
            MinimumArgumentCount = 0,
            MaximumArgumentCount = 0,
            Category = "System Functions",
            Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor,
            Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
            ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>(0),
            ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text },
            ResultType = typeof(string),
            Eval = (object[] args, ExpressionEvalContext ec) => ODB.NewGuid(ec.SessionContext.ApplicationID())
        };
    }
}
