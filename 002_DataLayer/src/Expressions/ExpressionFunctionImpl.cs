/*
 * Builds the shared function registry once, in the static constructor, filling it from
 * AddExpressionFunctionImpl, then EmailFunctionFactory, then AddAll for IExpressionFunction.
 */
using DataLayer.Expressions.EmailFunctions;
using ServiceManager.Logging;

namespace DataLayer.Expressions
{
    public static partial class ExpressionFunctionImpl
    {
        internal static readonly FunctionDictionary Functions;
        public static readonly string GetObjectValueFunctionName;

        private static readonly LogAccess _logger;

        static ExpressionFunctionImpl()
        {
            // Functions must be created first, because every later step in this constructor adds
            // to it.
            Functions = FunctionDictionary.Create();
            GetObjectValueFunctionName = "GetObjectValue";
            _logger = new LogAccess();
            AddExpressionFunctionImpl();

            Functions.AddMultiple(DataLayer.Expressions.EmailFunctions.EmailFunctionFactory.CreateExpressionFunctions());
            Functions.AddAll<IExpressionFunction>();
        }
    }
}
