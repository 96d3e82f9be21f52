/*
 * Exposes an expression function that takes no arguments, needs an object context, and yields the
 * attachment count as a number. Both steps go through an injected attachment expression service.
 * The check step asks the service to validate the context for the function node. Evaluation asks
 * it for the count from the evaluation context.
 */
using System.Collections.Generic;
using static DataLayer.ExpressionStatus;
using MetaDataDefinition;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using ServiceManager.Service.Common;

namespace DataLayer.Expressions.ControlFunctions
{
    /// <summary>
    /// The <c>AttachmentCount</c> function evaluates to an <c>int</c> that represents the number of attachments for the current object.
    /// The function requires an object context.
    /// </summary>
    internal class AttachmentCountFunction : IExpressionFunction
    {
        /// <summary>
        /// Set once in the constructor and shared by the check and evaluation lambdas below.
        /// </summary>
        private readonly IAttachmentExpressionService _attachmentExpressionService;

        /// <inheritdoc/>
        public string Name => "AttachmentCount";

        /// <inheritdoc/>
        public bool IsEnabled => true;

        /// <inheritdoc/>
        public ExpressionFunctionImpl.FunctionImpl Implementation =>
            new ExpressionFunctionImpl.FunctionImpl
            {
                RequiresBOContext = true,
                MinimumArgumentCount = 0,
                MaximumArgumentCount = 0,
                Category = "Control Functions",
                Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor | ExpressionFunction.DesignerVisibility.Reports,
                Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
                ResultType = typeof(int),
                ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Number },
                ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>(0),

                CheckFunc = (FunctionNode node, IList<TypedValue> args, TypeDescriptor reqType, Status status) =>
                {
                    return _attachmentExpressionService.ValidateContext(status, node);
                },
                Eval = (object[] args, ExpressionEvalContext ec) =>
                {
                    return _attachmentExpressionService.GetAttachmentCount(ec);
                }
            };
        
        /// <summary>
        /// Default wiring: an attachment expression service over the read-only metadata and a new
        /// AttachmentCountService. The other constructor accepts any IAttachmentExpressionService
        /// instead.
        /// </summary>
        public AttachmentCountFunction() : this(new AttachmentExpressionService(Meta.Readonly, new AttachmentCountService()))
        {}

        public AttachmentCountFunction(IAttachmentExpressionService attachmentExpressionService)
        {   
            _attachmentExpressionService = attachmentExpressionService;
        }
    }
}
