/*
 * Defines one expression function per email field. Evaluation reads the field's value from an
 * email field resolver found as the evaluation context's other record. The name and FunctionImpl
 * are fixed in the constructor, so every check and evaluation uses the same field. Outside that
 * context the function yields an empty string.
 */
using System;
using System.Collections.Generic;
using static DataLayer.ExpressionStatus;
using MetaDataDefinition;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Email;
using DataLayer.Repositories.EmailConfig;

namespace DataLayer.Expressions.EmailFunctions
{
    public class EmailExpressionFunction : IExpressionFunction
    {
        public EmailExpressionFunction(string fieldName)
        {
            // A field name such as Subject yields a function named EmailSubject; the bare field
            // name is kept separately for the resolver lookup.
            Name = "Email" + fieldName;
            EmailPropertyName = fieldName;
            Implementation = new ExpressionFunctionImpl.FunctionImpl()
            {
                MinimumArgumentCount = 0,
                MaximumArgumentCount = 0,
                Category = "Email Functions",
                Visibility = ExpressionFunction.DesignerVisibility.ActionEditor,
                Scope = ExpressionFunction.ImplementationScope.Server,
                ResultType = typeof(string),
                ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = EmailPropertyName },
                ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>() { Capacity = 0 },
                CheckFunc = CheckFunc,
                Eval = EvalFunc,
            };
        }

        /// <inheritdoc />
        public string Name { get; }

        /// <inheritdoc />
        public ExpressionFunctionImpl.FunctionImpl Implementation { get; }

        private string EmailPropertyName { get; }

        private Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> CheckFunc
        {
            get
            {
                // Every check adds the same warning and returns true, so the expression is
                // accepted in any context and only the warning signals the restriction.
                return (FunctionNode node, IList<TypedValue> list, TypeDescriptor typeDescriptor, Status status) =>
                {
                    status.AddWarning(S._S("This function is intended for use in quick actions used by the incoming email processor. It will not produce a value when used in other contexts."));
                    return true;
                };
            }
        }

        private object EvalFunc(object[] args, ExpressionEvalContext evalContext)
        {
            string result = string.Empty;
            // If OtherRecord is null or not an EmailFieldResolver, the as-cast gives null and the
            // empty string is returned.
            EmailFieldResolver emailFieldResolver = evalContext.OtherRecord as EmailFieldResolver;
            if (emailFieldResolver != null)
            {
                return emailFieldResolver.GetEmailFieldValue(EmailPropertyName);
            }
            return result;
        }

        /// <inheritdoc />
        public bool IsEnabled => true;
    }
}
