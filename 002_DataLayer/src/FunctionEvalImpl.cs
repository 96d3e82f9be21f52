/*
 * Links the expression evaluator's function interface to ExpressionFunction and gives it helpers
 * that treat ObjectDataValue and DataValue wrappers as the values they hold.
 */
using ServiceManager.DataLayer.Contract;
using System.Data;
using Mod.DataLayer.Utilities;
using Mod.Shared.Definition.Attribute;

namespace DataLayer
{
    internal class FunctionEvalImpl : IFunctionEval
    {
        public object EvalFunction(MetaDataDefinition.Revisions.R1.ExpressionMetaData.FunctionNode fn, IExpressionEvalContext iec, ExpressionEvals expressionEvals = null)
        {
            // A context of another IExpressionEvalContext type becomes null through the as cast
            // and is passed on as null.
            ExpressionEvalContext ec = iec as ExpressionEvalContext;
            return ExpressionFunction.EvalFunction(fn, ec, expressionEvals: expressionEvals);
        }

        public bool ValueIsNull(object value)
        {
            // A wrapper holding null counts as null, the same as a bare null.
            return value == null || (value is ObjectDataValue && (value as ObjectDataValue).GetValue() == null) || (value is DataValue && (value as DataValue).GetValue() == null);
        }

        public object FetchIfDBValue(object value)
        {
            return FetchIfDBValueImpl(value);
        }

        /// <summary>
        /// Uses is checks, so subclasses of either wrapper are unwrapped too, but only one level.
        /// Other values and null come back unchanged.
        /// </summary>
        public static object FetchIfDBValueImpl(object value)
        {
            if (value == null)
            {
                return value;
            }
            if (value is ObjectDataValue)
            {
                value = ((ObjectDataValue)value).GetValue();
            }
            else if (value is DataValue)
            {
                value = ((DataValue)value).GetValue();
            }
            return value;
        }
    }
}
