/*
 * Base for expression functions that take no arguments and are meant for collections. Subclasses
 * supply Name and EvalFunc. Implementation builds a fresh FunctionImpl on each access, placing the
 * function in the Collections category, the action editor and server scope, with a Text result
 * named after Name.
 */
using System.Collections.Generic;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.CollectionFunctions
{
    public abstract class BaseCollectionFunction : IExpressionFunction
    {
        public abstract string Name { get; }
        public abstract object EvalFunc(object[] args, ExpressionEvalContext evalContext);

        /// <summary>
        /// Eval forwards the arguments and evaluation context straight to the subclass's EvalFunc.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation => new ExpressionFunctionImpl.FunctionImpl
        {
            MinimumArgumentCount = 0,
            MaximumArgumentCount = 0,
            Category = "Collections",
            Visibility = ExpressionFunction.DesignerVisibility.ActionEditor,
            Scope = ExpressionFunction.ImplementationScope.Server,
            ResultType = typeof(string),
            ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = Name },
            ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType> { Capacity = 0 },
            CheckFunc = CheckFunc,
            Eval = (args, ec) => EvalFunc(args, ec)
        };

        public bool IsEnabled => true;

        /// <summary>
        /// Validation always passes by returning true, but it adds a warning that the function
        /// yields no value outside a collection.
        /// </summary>
        private System.Func<FunctionNode, IList<TypedValue>, TypeDescriptor, ExpressionStatus.Status, bool> CheckFunc =>
            (node, list, typeDescriptor, status) =>
            {
                status.AddWarning(S._S("This function is intended for use in collections. It will not produce a value when used in other contexts."));
                return true;
            };
    }
}
