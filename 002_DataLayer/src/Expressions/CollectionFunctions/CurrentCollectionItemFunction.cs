/*
 * Evaluates CurrentCollectionItem by reading the variable named by the context's current
 * collection item, scoped by composite action record id, session id and application id.
 */
using DataLayer.Expressions.Variables;

namespace DataLayer.Expressions.CollectionFunctions
{
    public class CurrentCollectionItemFunction : BaseCollectionFunction
    {
        public override string Name => "CurrentCollectionItem";
        public IVariablesExpressionRepository Repository { get; set; } = null;

        public override object EvalFunc(object[] args, ExpressionEvalContext evalContext)
        {
            // An injected Repository takes precedence; otherwise each call builds a new repository
            // over the shared VariablesCache.
            var repo = Repository ?? new VariablesExpressionRepository(evalContext.Connection, VariablesCache.Instance);
            return repo.GetVariableValue(evalContext.CurrentCollectionItem, evalContext.CompositeActionRecId, evalContext.SessionContext.SessionId(), evalContext.SessionContext.ApplicationID());
        }
    }
}
