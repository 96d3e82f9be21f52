/*
 * Predicates that share one delegate signature: function node, typed arguments, required type and
 * status. Value, ContextInfo and List accept anything. String and NumericToNumeric check argument
 * types through ArgumentsOf. ConstString adds the rule that each argument is constant or carries a
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static DataLayer.ExpressionStatus;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.Constants
{
    public static class Is
    {
        public static readonly Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> Value = (node, args, required, status) => true;
        public static readonly Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> ContextInfo = (node, args, required, status) => true;
        public static readonly Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> List = (node, args, required, status) => true;
        /// <summary>
        /// Each argument must be null, constant or have a non-null Value; a null argument list
        /// passes both parts.
        /// </summary>
        public static readonly Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> ConstString = (node, args, required, status) => ArgumentsOf(args, status, HEATExpressionType.Text) && (args == null || args.All(a => a == null || a.IsCTE || a.Value != null));
        public static readonly Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> String = (node, args, required, status) => ArgumentsOf(args, status, HEATExpressionType.Text);
        public static readonly Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> NumericToNumeric = (node, args, required, status) => ArgumentsOf(args, status, HEATExpressionType.Number | HEATExpressionType.Currency);

        /// <summary>
        /// Checks the arguments in order and stops at the first one whose type shares no bit with
        /// allowed. It adds one error to status only when status is not null. Null arguments,
        /// untyped arguments and the Any and Null types always pass, as does a null list.
        /// </summary>
        private static bool ArgumentsOf(IList<TypedValue> args, Status status, HEATExpressionType allowed)
        {
            if (args == null)
                return true;
            foreach (var arg in args)
            {
                if (arg == null || arg.Type == null)
                    continue;
                var type = arg.Type.ExpressionType;
                // Allowed sets are combined with |, so Number|Currency accepts a Currency argument
                // because the AND is non-zero, while a Text argument fails.
                if (type == HEATExpressionType.Any || type == HEATExpressionType.Null || (type & allowed) != 0)
                    continue;
                status?.AddError(S._S("An argument of type {0} is expected instead of {1}.", allowed, type));
                return false;
            }
            return true;
        }
    }
}
