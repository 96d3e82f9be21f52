/*
 * Registers a one-argument expression function that takes a counter name and returns the counter's
 * value as text from CounterController.IncrementValue. It is offered in the rule and action
 * editors but, unlike CurrentDateTime, not in search.
 */
using System.Collections.Generic;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.SystemFunctions
{
    /// <summary>The next value of a counter (Frs_def_counters), e.g. the IncidentNumber default of a new incident: $(GetNextCounter("IncidentNumber")).</summary>
    internal class GetNextCounterFunction : IExpressionFunction
    {
        public string Name => "GetNextCounter";

        public bool IsEnabled => true;

        /// <summary>
        /// The counter name is resolved through FetchIfDBValueImpl and converted with ToString, and
        /// a null result is passed on as null. The session and connection go with it, so evaluation
        /// needs a database connection. args[0] is read without a length check, which relies on the
        /// single-argument limits.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation => new ExpressionFunctionImpl.FunctionImpl
        {
            MinimumArgumentCount = 1,
            MaximumArgumentCount = 1,
            Category = "System Functions",
            Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor,
            Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
            ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType> { new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "counterName" } },
            ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text },
            ResultType = typeof(string),
            Eval = (object[] args, ExpressionEvalContext ec) => CounterController.IncrementValue(FunctionEvalImpl.FetchIfDBValueImpl(args[0])?.ToString(), ec.SessionContext, ec.Connection)
        };
    }
}
