/*
 * Registers a zero-argument expression function that returns the current moment as a DateTime.
 * Unlike AuditHistoryDescription, it is flagged for the rule editor, the action editor and search.
 */
using System;
using System.Collections.Generic;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.SystemFunctions
{
    /// <summary>The current UTC date and time, e.g. the CreatedDateTime default and LastModDateTime before-save value of a record: $(CurrentDateTime()).</summary>
    internal class CurrentDateTimeFunction : IExpressionFunction
    {
        public string Name => "CurrentDateTime";

        public bool IsEnabled => true;

        /// <summary>
        /// Eval reads DateTime.UtcNow on each call, so the value is UTC rather than local time, and
        /// two evaluations within one operation can differ.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation => new ExpressionFunctionImpl.FunctionImpl
        {
            MinimumArgumentCount = 0,
            MaximumArgumentCount = 0,
            Category = "System Functions",
            Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor | ExpressionFunction.DesignerVisibility.Search,
            Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
            ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>(0),
            ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.DateTime },
            ResultType = typeof(DateTime),
            Eval = (object[] args, ExpressionEvalContext ec) => DateTime.UtcNow
        };
    }
}
