/*
 * Exposes the HasAttachments expression function, which takes no arguments, needs a business
 * object context and returns true when the current record has at least one attachment. Checking
 * and evaluation go to IAttachmentExpressionService. The parameterless constructor wires it to
 * Meta.Readonly and a new AttachmentCountService.
 */
using System;
using System.Collections.Generic;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using DataLayer.Revisions.R1;

namespace DataLayer.Expressions.ControlFunctions
{
    class HasAttachmentsFunction : IExpressionFunction
    {
        private readonly IAttachmentExpressionService _attachmentExpressionService;

        public string Name => "HasAttachments";

        public bool IsEnabled => true;

        public HasAttachmentsFunction() : this(new AttachmentExpressionService(Meta.Readonly, new AttachmentCountService()))
        {
        }

        /// <summary>
        /// Accepts any IAttachmentExpressionService, so the metadata and counting sources can be
        /// replaced.
        /// </summary>
        public HasAttachmentsFunction(IAttachmentExpressionService attachmentExpressionService)
        {
            _attachmentExpressionService = attachmentExpressionService;
        }

        /// <summary>
        /// A count of 0, including when no attachment relationship exists, gives false; 1 or more
        /// gives true.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation => new ExpressionFunctionImpl.FunctionImpl
        {
            RequiresBOContext = true,
            MinimumArgumentCount = 0,
            MaximumArgumentCount = 0,
            Category = "Control Functions",
            Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor | ExpressionFunction.DesignerVisibility.Reports,
            Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
            ResultType = typeof(bool),
            ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Boolean },
            ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>(0),
            CheckFunc = (node, args, reqType, status) => _attachmentExpressionService.ValidateContext(status, node),
            Eval = (args, ec) => _attachmentExpressionService.GetAttachmentCount(ec) > 0
        };
    }
}
