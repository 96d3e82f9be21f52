/*
 * Provides the IsNew expression function, which takes no arguments, needs a business object
 * context and reports whether the current record is new. It passes ThisRecord.Id to
 * DataModel.IsNewRecordId. It runs in both server and browser scope and is offered in the rule,
 * action and search editors.
 */
using System;
using System.Collections.Generic;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.ControlFunctions
{
    /// <summary>Returns a boolean indicating if record is new.</summary>
    /// <remarks>IF(IsNew(),"new",""}}</remarks>
    class IsNewFunction : IExpressionFunction
    {
        public string Name => "IsNew";

        /// <summary>
        /// The result depends only on the record id, not on any field values of the record.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation => new ExpressionFunctionImpl.FunctionImpl()
        {
            MinimumArgumentCount = 0,
            MaximumArgumentCount = 0,
            Category = "Control Functions",
            Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor | ExpressionFunction.DesignerVisibility.Search,
            Scope = ExpressionFunction.ImplementationScope.Server | ExpressionFunction.ImplementationScope.Browser,
            ResultType = typeof(Boolean),
            ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>(),
            ResultExpressionType = new ExpressionFunctionImpl.SignatureType()
            {
                Type = TypeDescriptor.Boolean
            },
            Eval = (args, ec) => DataModel.IsNewRecordId(ec.ThisRecord.Id),
            RequiresBOContext = true
        };

        public bool IsEnabled => true;
    }
}
