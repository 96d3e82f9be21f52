/*
 * Describes an expression function by its name, its implementation and an enabled flag.
 */
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using SaaS;


namespace DataLayer.Expressions
{
    public interface IExpressionFunction
    {
        string Name { get; }
        ExpressionFunctionImpl.FunctionImpl Implementation { get; }
        bool IsEnabled { get; }
    }
}
