using System.Linq.Expressions;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer
{
    /// <summary>
    /// Declares methods used in the expression function nodes evaluation.
    /// </summary>
    public interface IFunctionEval
    {
        /// <summary>
        /// Evaluates a function.
        /// </summary>
        /// <param name="fn">The function node to evaluate.</param>
        /// <param name="ec">The evaluation context: fields, action params etc.</param>
        /// <param name="expressionEvals"></param>
        /// <returns>Function return value.</returns>
        object EvalFunction(FunctionNode fn, IExpressionEvalContext ec, ExpressionEvals expressionEvals = null);

        /// <summary>
        /// Tells whether the specified value is null or empty.
        /// </summary>
        /// <param name="value">The object in test.</param>
        /// <returns>True if the value instance is empty.</returns>
        bool ValueIsNull(object value);

        /// <summary>
        /// Returns the object's value cleaned up from empty instances.
        /// </summary>
        /// <param name="value">The object in test.</param>
        /// <returns>Null if the value is empty.</returns>
        object FetchIfDBValue(object value);
    }
}
