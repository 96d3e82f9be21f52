/*
 * Implements PromptHtml, which asks the user for HTML input during evaluation. The message
 * argument, localized when the session uses a non-default language pack, is the key for prompt
 * data already held in the evaluation context; when an answer is found, its value is the result.
 * Otherwise evaluation stops with a PromptException. Its PromptData describes the field, the
 * action and prompt targets, the editor size, whether input is required, and the default value.
 */
using System;
using MetaDataDefinition;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using DataLayer.Localization;
using System.Collections.Generic;

namespace DataLayer.Expressions.SystemFunctions
{
    /// <summary>
    /// The <c>PromptHtml</c> function is like the <see cref="PromptFunction"/> function, except that it
    /// presents the user with the full-featured HTML editor instead of a plain input.
    /// </summary>
    internal class PromptHtmlFunction : IExpressionFunction
    {
        /// <summary>
        /// Used only to localize the label; set once in the constructor.
        /// </summary>
        private readonly IPromptLocalizationService _promptLocalizationService;

        public string Name => "PromptHtml";

        /// <inheritdoc />
        public bool IsEnabled => true;

        /// <summary>
        /// Rebuilt on every access. PureFunction is false and UserRequired is set, because the
        /// result comes from prompt data gathered during evaluation rather than from the arguments
        /// alone.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation
        {
            get
            {
                return new ExpressionFunctionImpl.FunctionImpl()
                {
                    MinimumArgumentCount = 1,
                    MaximumArgumentCount = 5,
                    Category = "System Functions",
                    Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor | ExpressionFunction.DesignerVisibility.Search | ExpressionFunction.DesignerVisibility.Reports,
                    Scope = ExpressionFunction.ImplementationScope.Server,
                    Restrictions = ExpressionFunction.ImplementationRestrictions.UserRequired,
                    PureFunction = false,
                    ResultType = typeof(string),
                    ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Any },
                    ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>()
                            {
                                new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "message" },
                                new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Number, Name = "fieldAreaWidth", Optional = true },
                                new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Number, Name = "fieldAreaHeight", Optional = true },
                                new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Boolean, Name = "required", Optional = true },
                                new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "defaultValue", Optional = true }
                            },
                    CheckFunc = (MetaDataDefinition.Revisions.R1.ExpressionMetaData.FunctionNode node, IList<TypedValue> argList,
                        TypeDescriptor requiredType, ExpressionStatus.Status status) =>
                    {
                        // Only a constant fifth argument, the default value, is checked against
                        // the required type. Every other argument passes, and the check always
                        // returns true.
                        if (argList.Count > 4 && argList[4].IsCTE)
                        {
                            // validation value
                            ExpressionValidator.CheckValidationValue(node, requiredType, argList[4], status);
                        }
                        return true;
                    },
                    Eval = (object[] args, ExpressionEvalContext ec) => EvaluatePromptHtml(args, ec),
                };
            }
        }

        /// <summary>
        /// Creates a new instance of <c>PromptHtmlFunction</c>.
        /// </summary>
        public PromptHtmlFunction() : this(new PromptLocalizationService())
        {
        }

        /// <summary>
        /// Creates a new instance of <c>PromptHtmlFunction</c>.
        /// </summary>
        public PromptHtmlFunction(IPromptLocalizationService promptLocalizationService)
        {
            _promptLocalizationService = promptLocalizationService;
        }

        private object EvaluatePromptHtml(object[] args, ExpressionEvalContext ec)
        {
            // The localized label, not the raw message, is what FindPromptData receives, so prompt
            // data is looked up under the localized text.
            var label = ExpressionFunctionImpl.GetTextArg(args, 0, "PromptHtml");
            // If the user language pack is not the default, try to localize the label based on the user.
            if (!ec.SessionContext.IsDefaultLanguagePack())
            {
                string languagePack = ec.SessionContext.LanguagePack();
                label = _promptLocalizationService.GetLocalizedPromptMessage(label, ec.FieldName, languagePack,
                                ec.Connection, "PromptHtml");
            }

            PromptData promptData = ec.FindPromptData(label);

            if (promptData != null)
            {
                return promptData.Value;
            }

            // When there is no ThisRecord, the action object id becomes empty text.
            var ourId = ec.ThisRecord?.Id ?? ""; // if we are evaluating an action
            // The prompt target falls back to the action's own object type and id when no prompt
            // object is named. For example, with an empty PromptObjectId and record id R, pid
            // becomes R.
            var ptype = string.IsNullOrEmpty(ec.PromptObjectType) ? ec.ObjectType : ec.PromptObjectType;
            var pid = string.IsNullOrEmpty(ec.PromptObjectId) ? ourId : ec.PromptObjectId; // ignore PromptObjectId if it has no value
            var aid = ec.ActionId?.ToString() ?? "";

            promptData = new PromptData(isOpen: true, hasMore: true)
            {
                FieldName = ec.FieldName,
                FieldType = ec.FieldType,
                ActionObjectType = ec.ObjectType,
                ActionObjectId = ourId,
                PromptObjectType = ptype,
                PromptObjectId = pid,
                ActionId = aid,
                Label = label,
                FieldLength = ec.FieldLength,
                FieldAreaWidth = ExpressionFunctionImpl.GetInt32Arg(args, 1, "PromptHtml", 400),
                FieldAreaHeight = ExpressionFunctionImpl.GetInt32Arg(args, 2, "PromptHtml", 400),
                Required = ExpressionFunctionImpl.GetBooleanArg(args, 3, "PromptHtml"),
                DefaultValue = ExpressionFunctionImpl.GetObjectArg(args, 4, "PromptHtml")
            };

            // No value is produced on this pass; the prompt request reaches the caller as the
            // PromptData carried on the exception.
            throw new PromptException { PromptData = promptData };
        }
    }
}
