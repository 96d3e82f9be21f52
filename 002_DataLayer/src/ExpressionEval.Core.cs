/*
 * Evaluates a parsed expression tree to a single value. GetNodeValue dispatches on each node's
 * kind and recurses into child nodes. It hands field reads to the context's records, function
 * calls to ec.FunctionEval and selections to ec.SelectionEval. Binary operators take two stages:
 * the node overload evaluates operands with AND/OR short-circuiting, and the value overload
 * applies null rules, IN lists, date intervals, currency scaling and type promotion before a
 * per-type operator switch. One ExpressionEvals instance is threaded through every recursive call
 * so that CheckForInfiniteRecursion can detect cyclic field reads, and absolute references become
 * AbsoluteObjectReference values whose constraint subtrees are partly evaluated into literals.
 */
using DataLayer.AbsoluteReferences;
using DataLayer.Exceptions;
using DataLayer.Extensions;
using DataLayer.Expressions;
using DataLayer.Expressions.Constants;
using DataLayer.QueryElements;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Exceptions;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DataLayer
{
    /// <summary>
    /// Holds no fields; every method gets its state from the IExpressionEvalContext argument and
    /// from the ExpressionEvals tracker passed along the call chain.
    /// </summary>
    public static class ExpressionEval
    {
        /// <summary>
        /// Returns the value of one node by testing node.Kind in a fixed order and casting to the
        /// node class for that kind. A node whose Kind does not match its runtime class therefore
        /// fails with an InvalidCastException. currencyfn and expressionEvals are forwarded
        /// unchanged to nested calls. expressionEvals may start as null and is created on the first
        /// plain field read. Errors name ec.RuleName, or the word "expression" when the context has
        /// no rule name.
        /// </summary>
        public static object GetNodeValue(IExpressionNode node, IExpressionEvalContext ec, Func<string> currencyfn = null, ExpressionEvals expressionEvals = null)
        {
            if (node.Kind == NodeKind.Literal)
            {
                return ((LiteralNode)node).Value;
            }
            else if (node.Kind == NodeKind.RegularExpression)
            {
                // The Regex object itself is the value; the Case branch below recognises it with
                // an "as Regex" test and uses it for matching and replacement.
                return ((RegularExpressionNode)node).Regex;
            }
            else if (node.Kind == NodeKind.Field)
            {
                var fieldNode = (IFieldNode)node;

                // A field node can stand for a selection such as a field of this, other or an
                // absolute reference; when GetSelectionNode recognises one, the value comes from
                // evaluating that selection instead of from the field index.
                var selectionNode = GetSelectionNode(fieldNode, ec.FieldRefs);

                if (selectionNode != null)
                {
                    return GetNodeValue(selectionNode, ec, currencyfn, expressionEvals);
                }
                else
                {
                    // int.MaxValue marks a field node without a position in ec.FieldRefs, so it
                    // has to be rejected before the list is indexed.
                    if (fieldNode.FieldIndex == int.MaxValue)
                    {
                        throw new ExpressionException(S._E("Error when evaluating {0}: Field does not have a valid field index.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));
                    }

                    var thisRecord = ec.ThisRecord;
                    var fieldRef = ec.FieldRefs[fieldNode.FieldIndex];

                    // Without a current record, only references that FieldRefOrigin classifies as
                    // fields of the other object can still be resolved; every other reference
                    // would have no record to read from.
                    if (thisRecord == null && !FieldRefOrigin.IsOtherObjectField(fieldRef))
                    {
                        throw new ExpressionException(S._E("Error when evaluating {0}: Cannot reference field {1} because field references are not supported in this kind of expression.",
                            string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName, fieldRef));
                    }

                    // Support for arbitrary field in relationship related to the current object
                    if (ec.OtherRecord is ObjectTransactionFieldResolver && fieldRef.IsRelatedFieldReference())
                    {
                        // Only reached when the other record is transaction-backed. The current
                        // record's table is used to parse the related-field path, and the other
                        // record's table is the root that the path's target must match.
                        var otherRecordTransactionResolver = (ObjectTransactionFieldResolver)ec.OtherRecord;
                        string otherTableRef;
                        // The table reference comes from the current record's ObjectReference when
                        // it is also transaction-backed; otherwise "#" is appended to its
                        // TableKey, the same table reference form that
                        // GetAbsoluteReferenceNodeValue builds.
                        if (ec.ThisRecord is ObjectTransactionFieldResolver thisRecordTransactionResolver)
                        {
                            otherTableRef = thisRecordTransactionResolver.ObjectReference.TableRef;
                        }
                        else
                        {
                            otherTableRef = ec.ThisRecord.TableKey + "#";
                        }
                        var objTableMeta = Meta.Readonly.Get<ITableMetaData>(otherTableRef, ec.SessionContext, otherRecordTransactionResolver.GetObjectTransaction().GetConnection());

                        ITableMetaData rootTableMeta = Meta.Readonly.Get<ITableMetaData>(otherRecordTransactionResolver.ObjectReference.TableRef,
                            ec.SessionContext, otherRecordTransactionResolver.GetObjectTransaction().GetConnection());

                        // When the reference parses as a relationship hop from the current table
                        // whose target table is the other record's table, the reference is
                        // rewritten to "(other)" plus the remainder of the path. For example, a
                        // path whose first hop lands on the other object's table is read as the
                        // next field reference on the other record.
                        if (RelatedFieldReference.Parse(objTableMeta, fieldRef, out RelatedFieldReference relatedField,
                            ec.SessionContext) && rootTableMeta.Is(relatedField.TableRef))
                        {
                            fieldRef = "(other)" + relatedField.NextFieldRef;
                            // Don't goto the other object, since we reference a field related to it!
                        }
                    }
                    
                    // ChooseRecord may strip a prefix from fieldRef and switch thisRecord to
                    // ec.OtherRecord, so the null check that follows has to come after it, and it
                    // tests the record actually chosen.
                    FieldRefOrigin.ChooseRecord(ref fieldRef, ref thisRecord, ec.OtherRecord);

                    if (thisRecord == null)
                    {
                        throw new ExpressionException(S._E("Error when evaluating {0}: Cannot reference field {1} because there is no other object for this expression.",
                            string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName, fieldRef));
                    }

                    // Registers this table and field pair, creating the tracker on the first read,
                    // and throws when the pair has been visited too often. The same tracker is
                    // then handed to GetValue so that nested evaluations add to one shared count.
                    CheckForInfiniteRecursion(ref expressionEvals, thisRecord.TableKey, fieldRef, ec);

                    return thisRecord.GetValue(fieldRef, expressionEvals);
                }
            }
            else if (node.Kind == NodeKind.Condition)
            {
                var conditionNode = (ConditionNode)node;
                // The condition must produce a real bool; null makes the whole if-expression null
                // without choosing a branch, and any other type, for example an integer 1, is an
                // error.
                var conditionResult = GetNodeValue(conditionNode.Condition, ec, currencyfn, expressionEvals);
                if (conditionResult == null)
                {
                    return null;
                }

                if (conditionResult.GetType() != typeof(bool))
                {
                    throw new ExpressionException(S._E("Error when evaluating {0}: The value of the condition of an if statement must be a boolean value; it is of type {1} instead.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName, conditionResult.GetType().FullName));
                }

                // Only the chosen branch is evaluated, so field reads, function calls and errors
                // in the other branch never happen.
                return GetNodeValue(((bool)conditionResult) == false ?
                    conditionNode.WhenFalse : conditionNode.WhenTrue, ec, currencyfn, expressionEvals);
            }
            else if (node.Kind == NodeKind.Case)
            {
                // A CASE without a case value compares every pattern against true, which turns the
                // WHEN items into boolean conditions tested in order.
                var caseNode = (CaseNode)node;

                // find which case matches, compare against case value

                var caseValue = (caseNode.CaseValue == null ? true : GetNodeValue(caseNode.CaseValue, ec, currencyfn, expressionEvals));
                // WHEN items are tried in order and the first item with a matching pattern or
                // value wins. Within an item, patterns are evaluated one by one only until one
                // matches.
                foreach (CaseItemNode whenItem in caseNode.WhenItems)
                {
                    bool found = false;
                    Regex regex = null;
                    foreach (ExpressionNode patternOrValueNode in whenItem.PatternsOrValues)
                    {
                        var patternOrValue = GetNodeValue(patternOrValueNode, ec, currencyfn, expressionEvals);
                        // After the inner loop, regex holds the Regex of the last pattern
                        // evaluated, or null. When found is true, that is the pattern that
                        // matched.
                        regex = patternOrValue as Regex;
                        // A regex pattern is matched against the case value's ToString(). A plain
                        // value, or a regex paired with a null case value, falls back to
                        // Object.Equals, which compares boxed values by type and value, so an int
                        // 5 does not equal a long 5.
                        if (regex != null && caseValue != null)
                        {
                            if (regex.IsMatch((caseValue.ToString())))
                            {
                                found = true;
                                break;
                            }
                        }
                        else
                        {
                            if (Object.Equals(caseValue, patternOrValue))
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found)
                    {
                        var result = GetNodeValue(whenItem.WhenAction, ec, currencyfn, expressionEvals);
                        // After a regex match where both the case value and the action result are
                        // strings, the result is used as a replacement pattern on the case value.
                        // For example, case value "AB-12", pattern (\w+)-(\d+) and action "$2"
                        // yield "12"; text outside the match is kept.
                        if (regex != null && caseValue is string && result is string)
                        {
                            result = regex.Replace(caseValue.ToString(), result.ToString());
                        }

                        return result;
                    }
                }

                // no else case and no match, throw exception

                if (caseNode.ElseAction == null)
                {
                    // With no matching item and no ELSE branch there is no value to return, so the
                    // expression fails; otherwise the ELSE action supplies the result.
                    throw new ExpressionException(S._E("Error when evaluating {0}: Case expression without an ELSE clause does not match any if its conditions.",
                            string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));
                }

                return GetNodeValue(caseNode.ElseAction, ec, currencyfn, expressionEvals);
            }
            else if (node.Kind == NodeKind.Unary)
            {
                return GetUnaryNodeValue((UnaryNode)node, ec, currencyfn, expressionEvals);
            }
            else if (node.Kind == NodeKind.Binary)
            {
                return GetBinaryNodeValue((BinaryNode)node, ec, currencyfn, expressionEvals);
            }
            else if (node.Kind == NodeKind.Function)
            {
                // Function evaluation is delegated entirely to the context's FunctionEval;
                // currencyfn is not passed on to it.
                return ec.FunctionEval.EvalFunction((FunctionNode)node, ec, expressionEvals);
            }
            else if (node.Kind == NodeKind.PlaceHolder)
            {
                var phNode = (PlaceHolderNode)node;
                // A placeholder carries a value that is already prepared; it is returned without
                // further evaluation.
                return phNode.Argument;
            }
            else if (node.Kind == NodeKind.Selection)
            {
                // Selection nodes can only be resolved through ec.SelectionEval, so a context
                // without one is rejected before any part of the selection is evaluated.
                if (ec.SelectionEval == null)
                {
                    throw new ExpressionException(S._E("Error when evaluating {0}: Missing selection resolver.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));
                }

                var selectionNode = (ISelectionNode)node;

                // Without a container expression the selection applies to the current object.
                // Otherwise the container is evaluated first, and a Relationship container, for
                // instance, yields one of the ObjectReference markers below or an
                // AbsoluteObjectReference.
                var container = selectionNode.Container == null ? ObjectReference.ThisObject : GetNodeValue(selectionNode.Container, ec, currencyfn, expressionEvals);
                // The qualifier arguments are evaluated here, before the resolver runs, so
                // argument errors surface ahead of any lookup.
                var fieldQualifier = GetFieldQualifier(selectionNode, ec, currencyfn, expressionEvals);

                // Exceptions derived from ExceptionBase pass through unchanged. Any other
                // exception is rethrown as an ExpressionException carrying its message, with the
                // original kept as the inner exception.
                try
                {
                    return ec.SelectionEval.GetValue(container, selectionNode.Selector, fieldQualifier, expressionEvals);
                }
                catch (ExceptionBase)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new ExpressionException(S._E(e.Message), e);
                }
            }
            else if (node.Kind == NodeKind.Set)
            {
                // Each element is evaluated in order and the results are collected into a
                // List<object>, the form that the IN operator in the value overload of
                // GetBinaryNodeValue accepts as its right side.
                return ((SetNode)node).SetValues.Select(item => GetNodeValue(item, ec, currencyfn, expressionEvals)).ToList();
            }
            else if (node.Kind == NodeKind.Type)
            {
                // Type nodes have no runtime value; the node itself is returned unevaluated.
                return node;
            }
            else if (node.Kind == NodeKind.Relationship)
            {
                var relNode = (IRelationshipNode)node;
                // Relationship kinds map to fixed ObjectReference markers; this_ and self share
                // the same ThisObject marker.
                if (relNode.RelationshipKind == RelationshipKind.this_ || relNode.RelationshipKind == RelationshipKind.self)
                {
                    return ObjectReference.ThisObject;
                }
                else if (relNode.RelationshipKind == RelationshipKind.other)
                {
                    return ObjectReference.OtherObject;
                }
                else if (relNode.RelationshipKind == RelationshipKind.outer)
                {
                    return ObjectReference.OuterObject;
                }
                else if (relNode.RelationshipKind == RelationshipKind.related)
                {
                    return ObjectReference.RelatedObject;
                }
                else if (relNode.RelationshipKind == RelationshipKind.NamedContext)
                {
                    return ObjectReference.NamedContext;
                }
                else if (((IRelationshipNode)node).RelationshipKind == RelationshipKind.AbsoluteReference)
                {
                    return GetAbsoluteReferenceNodeValue(relNode, ec, currencyfn, expressionEvals);
                }
                else
                {
                    // Any relationship kind not listed here is rejected, and this message does not
                    // include the rule name.
                    throw new ExpressionException(S._E("Not supported RelationshipNode Kind: {0}.", relNode.RelationshipKind));
                }
            }
            else
            {
                throw new ExpressionException(S._E("Error when evaluating {0}: Unknown NodeKind: {1}.",
                    string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName, node.Kind.ToString()));
            }
        }

        private static object GetUnaryNodeValue(UnaryNode node, IExpressionEvalContext ec, Func<string> currencyfn, ExpressionEvals expressionEvals)
        {
            // The operand is evaluated first, and a null operand yields null for every unary
            // operator, before any type checks.
            var value = GetNodeValue(node.Arg, ec, currencyfn, expressionEvals);
            if (value == null)
            {
                return null;
            }

            var valueType = value.GetType();
            // Strings accept no unary operator; each operator gets its own error message.
            if (valueType == typeof(string))
            {
                switch (node.Op)
                {
                    case UnaryOp.Minus: throw new ExpressionException(S._E("Error when evaluating {0}: Can't apply unary minus to a string value.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));
                    case UnaryOp.Not: throw new ExpressionException(S._E("Error when evaluating {0}: Can't negate a string value.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));
                    case UnaryOp.Complement: throw new ExpressionException(S._E("Error when evaluating {0}: Bitwise complement cannot be used on a string value.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));
                    default: throw new ExpressionException(S._E("Error when evaluating {0}: Bad operand {1}.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName, node.Op.ToString()));
                }
            }

            // Booleans accept only NOT.
            if (valueType == typeof(bool))
            {
                switch (node.Op)
                {
                    case UnaryOp.Minus: throw new ExpressionException(S._E("Error when evaluating {0}: Can't apply unary minus to a boolean value.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));
                    case UnaryOp.Not: return !(bool)value;
                    case UnaryOp.Complement: throw new ExpressionException(S._E("Error when evaluating {0}: Bitwise complement cannot be used on a Boolean value.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));
                    default: throw new ExpressionException(S._E("Error when evaluating {0}: Invalid unary operator {1}.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName, node.Op.ToString()));
                }
            }

            // Currency values accept only unary minus, which uses Currency's own negation
            // operator.
            if (value is Currency)
            {
                var v = (Currency)value;
                switch (node.Op)
                {
                    case UnaryOp.Minus: return (-v);
                    case UnaryOp.Not: throw new ExpressionException(S._E("Error when evaluating {0}: Cannot apply the NOT operator to a currency value.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));
                    case UnaryOp.Complement: throw new ExpressionException(S._E("Error when evaluating {0}: Bitwise complement cannot be applied to a currency value.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));
                    default: throw new ExpressionException(S._E("Error when evaluating {0}: Invalid unary operator {1}.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName, node.Op.ToString()));
                }
            }

            // GetNumericValue fills one of three nullable outputs. Minus checks them in the order
            // long, double, decimal and keeps that kind, so a long 5 becomes a long -5. Complement
            // is limited to the long kind; for example, ~5 is -6.
            if (value.GetNumericValue(valueType, out long? int64Value, out double? float64Value, out decimal? decimalValue))
            {
                switch (node.Op)
                {
                    case UnaryOp.Minus:
                        if (int64Value.HasValue) { return -int64Value; }
                        else if (float64Value.HasValue) { return -float64Value; }
                        else if (decimalValue.HasValue) { return -decimalValue; }
                        else throw new ExpressionException(S._E("Error when evaluating {0}: Can't happen.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));

                    case UnaryOp.Not: throw new ExpressionException(S._E("Error when evaluating {0}: Can't negate numeric value.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));
                    case UnaryOp.Complement:
                        if (int64Value.HasValue) { return ~int64Value; }
                        else throw new ExpressionException(S._E("Error when evaluating {0}: Cannot apply bitwise complement to a decimal or floating point value.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName));
                    default: throw new ExpressionException(S._E("Error when evaluating {0}: Bad operand {1}.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName, node.Op.ToString()));
                }
            }
            // Reached for any operand type that none of the branches above accepts.
            throw new ExpressionException(S._E("Error when evaluating {0}: Unsupported argument type: {1}.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName, valueType.FullName));
        }

        /// <summary>
        /// Evaluates the left operand first so that AND and OR can short-circuit: false AND x
        /// returns false and true OR x returns true without evaluating the right side, which also
        /// skips its field reads and errors.
        /// </summary>
        private static object GetBinaryNodeValue(BinaryNode node, IExpressionEvalContext ec, Func<string> currencyfn, ExpressionEvals expressionEvals = null)
        {
            var left = GetNodeValue(node.Left, ec, currencyfn, expressionEvals);
            if (left is bool)
            {
                if (node.Op == BinaryOp.And || node.Op == BinaryOp.Or)
                {
                    bool leftb = (bool)left;
                    if (node.Op == BinaryOp.And && leftb == false)
                    {
                        return false;
                    }
                    else if (node.Op == BinaryOp.Or && leftb == true)
                    {
                        return true;
                    }
                }
            }
            var right = GetNodeValue(node.Right, ec, currencyfn, expressionEvals);

            // Both operands are now values, and the value overload applies the operator;
            // currencyfn is forwarded but expressionEvals is not.
            return GetBinaryNodeValue(node.Op, left, right, ec, currencyfn);
        }

        /// <summary>
        /// Applies a binary operator to two values that are already evaluated. The steps run in
        /// this order: AND/OR short-circuit, null rules, FetchIfDBValue, IN and date-interval
        /// operators, currency scaled by a plain number, promotion to a common type, then a switch
        /// on that type. Every exception thrown inside, including the plain Exceptions of the type
        /// switches, is rewrapped at the end in an ExpressionException that names the rule.
        /// </summary>
        internal static object GetBinaryNodeValue(BinaryOp op, object left, object right, IExpressionEvalContext ec, Func<string> currencyfn = null)
        {
            try
            {
                // The short-circuit is repeated here so that callers passing two values directly
                // get the same AND/OR results as the node overload.
                if (left is bool)
                {
                    if (op == BinaryOp.And || op == BinaryOp.Or)
                    {
                        bool leftb = (bool)left;
                        if (op == BinaryOp.And && leftb == false)
                        {
                            return false;
                        }
                        else if (op == BinaryOp.Or && leftb == true)
                        {
                            return true;
                        }
                    }
                }

                // Counts how many operands the function evaluator treats as null (0, 1 or 2). The
                // rules below depend on that count, not on which side is null.
                int nullargs = (ec.FunctionEval.ValueIsNull(left) ? 1 : 0) + (ec.FunctionEval.ValueIsNull(right) ? 1 : 0);

                // With any null operand, the four ordering comparisons are false, Equals is true
                // only when both are null and NotEquals only when exactly one is, IsEmpty is true
                // and IsNotEmpty false. Add, Min and Max return null only when both are null;
                // otherwise they fall through so the null side can later be replaced by the other
                // type's zero, e.g. null + 5 gives 5 in the integer branch. Every other operator
                // returns null.
                if (nullargs > 0)
                {
                    switch (op)
                    {
                        case BinaryOp.GreaterThan:
                        case BinaryOp.GreaterThanOrEqual:
                        case BinaryOp.LessThan:
                        case BinaryOp.LessThanOrEqual:
                            return false;
                        case BinaryOp.Equals: return nullargs == 2;
                        case BinaryOp.NotEquals: return nullargs == 1;
                        case BinaryOp.Add:
                        case BinaryOp.Min:
                        case BinaryOp.Max:
                            if (ec.FunctionEval.ValueIsNull(left) && ec.FunctionEval.ValueIsNull(right))
                            {
                                return null;
                            }
                            break;
                        case BinaryOp.IsEmpty: return true;
                        case BinaryOp.IsNotEmpty: return false;
                        default:
                            return null;
                    }
                }

                // Operands are only passed through FetchIfDBValue after the null checks, and
                // everything below works on the returned values.
                left = ec.FunctionEval.FetchIfDBValue(left);
                right = ec.FunctionEval.FetchIfDBValue(right);

                switch (op)
                {
                    case BinaryOp.MultiRelation:
                    case BinaryOp.MultiRelationNegate:
                        {
                            // With two strings, the right side is a comma-separated list whose
                            // items are trimmed and compared to the left side case-insensitively.
                            // For example, "b" IN "A, B ,c" is true. XOR with the negate flag
                            // turns the result into NOT IN.
                            if (left is string && right is string)
                            {
                                return ((string)right).Split(',').Any(s => string.Equals(s.Trim(), (string)left, StringComparison.OrdinalIgnoreCase)) ^ (op == BinaryOp.MultiRelationNegate);
                            }
                            else if (right is string[])
                            {
                                // A string array is matched the same way, with its null entries
                                // skipped.
                                return ((string[])right).Any(s => s != null && string.Equals(s.Trim(), (string)left, StringComparison.OrdinalIgnoreCase)) ^ (op == BinaryOp.MultiRelationNegate);
                            }
                            else if (right is List<object> l)
                            {
                                // For a list, such as the one produced by a Set node, string pairs
                                // are compared case-insensitively and other pairs are first
                                // promoted to a common type and then compared with Object.Equals.
                                // left is promoted in place, so later elements are compared
                                // against the promoted left.
                                return l.Any(e =>
                                {
                                    bool isEqual = false;
                                    if (e is string && left is string)
                                    {
                                        isEqual = string.Equals((string)left, (string)e, StringComparison.OrdinalIgnoreCase);
                                    }
                                    else
                                    {
                                        DBDataTypeConversion.PromoteToCommonType(ref left, ref e, ec.SessionContext);
                                        isEqual = object.Equals(left, e);
                                    }
                                    return isEqual;
                                }) ^ (op == BinaryOp.MultiRelationNegate);
                            }
                            else
                            {
                                throw new ExpressionException(S._E("The right side of the IN and NOT IN operators must be a list of values."));
                            }
                        }
                    case BinaryOp.DateIntervalDuring:
                    case BinaryOp.DateIntervalNotDuring:
                    case BinaryOp.DateIntervalAfter:
                    case BinaryOp.DateIntervalNotAfter:
                    case BinaryOp.DateIntervalBefore:
                    case BinaryOp.DateIntervalNotBefore:
                        {
                            // Interval operators need a DateTime or Date on the left and a
                            // DateTimeInterval2 on the right; any other type is reported together
                            // with its type name and the operator.
                            if(!(left is DateTime ) && !(left is Date))
                                throw new ExpressionException(S._E("Unsupported type '{0}' encountered when using datetime interval operator '{1}'.", left.GetType(), op.ToString()));

                            if(!(right is DateTimeInterval2 ))
                                throw new ExpressionException(S._E("Unsupported type '{0}' encountered when using datetime interval operator '{1}'.", right.GetType(), op.ToString()));

                            // A Date is turned into a DateTime at midnight of the same day, so
                            // DateTime and Date operands are tested the same way.
                            var date = left is DateTime ? (DateTime)left : new DateTime(((Date)left).Year, ((Date)left).Month, ((Date)left).Day);
                            var interval = (DateTimeInterval2)right;
                            // Each Not variant is the logical negation of its positive test on the
                            // same interval.
                            switch (op)
                            {
                                case BinaryOp.DateIntervalDuring:
                                    return interval.During(date);
                                case BinaryOp.DateIntervalNotDuring:
                                    return !interval.During(date);
                                case BinaryOp.DateIntervalAfter:
                                    return interval.After(date);
                                case BinaryOp.DateIntervalNotAfter:
                                    return !interval.After(date);
                                case BinaryOp.DateIntervalBefore:
                                    return interval.Before(date);
                                case BinaryOp.DateIntervalNotBefore:
                                    return !interval.Before(date);
                                default:
                                    break;
                            }

                        }
                        break;
                }

                // When only the left side is a Currency and the right side converts to decimal28,
                // Mul, Div and MOD scale the currency by that decimal and return at once, e.g. a
                // currency amount of 10 times 3 gives a currency amount of 30. Other operators, or
                // a failed conversion, fall through to promotion.
                if (left is Currency && !(right is Currency))
                {
                    if (DBDataTypeConversion.TryConvertValueToType(DBDataType.decimal28, right, out var v, currencyfn, ec.SessionContext).ok)
                    {
                        switch (op)
                        {
                            case BinaryOp.Mul: return ((Currency)left) * ((decimal)v);
                            case BinaryOp.Div: return ((Currency)left) / ((decimal)v);
                            case BinaryOp.MOD: return ((Currency)left) % ((decimal)v);
                        }
                    }
                }
                else if (!(left is Currency) && right is Currency)
                {
                    // The mirror case keeps the operand order, so a plain number divided by a
                    // Currency uses the decimal-by-Currency operator rather than swapping the
                    // sides.
                    if (DBDataTypeConversion.TryConvertValueToType(DBDataType.decimal28, left, out var v, currencyfn, ec.SessionContext).ok)
                    {
                        switch (op)
                        {
                            case BinaryOp.Mul: return ((decimal)v) * ((Currency)right);
                            case BinaryOp.Div: return ((decimal)v) / ((Currency)right);
                            case BinaryOp.MOD: return ((decimal)v) % ((Currency)right);
                        }
                    }
                }

                // Promotion is expected to leave both operands with one runtime type. The per-type
                // switches below cast both sides to the type of the non-null operand, so a
                // mismatch is reported here instead of failing later as a cast.
                DBDataTypeConversion.PromoteToCommonType(ref left, ref right, ec.SessionContext);

                var type = left == null ? right.GetType() : left.GetType();
                if (right != null && left != null && type != right.GetType())
                {
                    throw new ExpressionException(S._E("Types differ after PromoteToCommonType: {0}, {1}.", left.GetType(), right.GetType()));
                }

                // For strings, Add concatenates. Equals and NotEquals are exact ordinal
                // comparisons, the ordering operators use String.Compare, which is
                // culture-sensitive, and Contains is case-insensitive. MOD parses both sides as
                // int and returns an int, e.g. "7" MOD "3" gives 1.
                if (type == typeof(string))
                {
                    switch (op)
                    {
                        case BinaryOp.Add: return (string)left + (string)right;
                        case BinaryOp.And: throw new Exception("AND-operator is not supported for strings.");
                        case BinaryOp.Div: throw new Exception("DIV-operator is not supported for strings.");
                        case BinaryOp.MOD:
                            if (int.TryParse(left.ToString(), out int stringMOD1) && int.TryParse(right.ToString(), out int stringMOD2))
                            {
                                return stringMOD1 % stringMOD2;
                            }
                            else
                            {
                                throw new Exception("MOD-operator is not supported for non-numeric strings.");
                            }
                        case BinaryOp.Equals: return (string)left == (string)right;
                        case BinaryOp.GreaterThan: return String.Compare((string)left, (string)right) > 0;
                        case BinaryOp.GreaterThanOrEqual: return String.Compare((string)left, (string)right) >= 0;
                        case BinaryOp.LessThan: return String.Compare((string)left, (string)right) < 0;
                        case BinaryOp.LessThanOrEqual: return String.Compare((string)left, (string)right) <= 0;
                        case BinaryOp.Mul: throw new Exception("MUL-operator is not supported for strings.");
                        case BinaryOp.NotEquals: return (string)left != (string)right;
                        case BinaryOp.Or: throw new Exception("OR-operator is not supported for strings.");
                        case BinaryOp.Sub: throw new Exception("SUB-operator is not supported for strings.");
                        case BinaryOp.IsNotEmpty: return !string.IsNullOrEmpty((string)left);
                        case BinaryOp.Contains: return StringContains(left, right);
                        case BinaryOp.NotContains: return !StringContains(left, right);
                        case BinaryOp.StartsWith:
                            // StartsWith treats a null operand as an empty string and uses the
                            // single-argument string.StartsWith, which compares with the current
                            // culture and is case-sensitive.
                            return ((left as string) ?? "").StartsWith((right as string) ?? "");
                        case BinaryOp.Min:
                        case BinaryOp.Max:
                            throw new Exception("This operation is not supported for strings.");
                        default:
                            throw new Exception(string.Format("Unexpected operator: {0}.", op));
                    }
                }
                else if (type == typeof(bool))
                {
                    // For booleans, a null operand that reaches this point counts as false.
                    if (left == null) left = false;
                    if (right == null) right = false;
                    switch (op)
                    {
                        case BinaryOp.Add: throw new Exception("ADD-operator is not supported for booleans.");
                        case BinaryOp.And: return (bool)left && (bool)right;
                        case BinaryOp.Div: throw new Exception("DIV-operator is not supported for booleans.");
                        case BinaryOp.MOD: throw new Exception("MOD-operator is not supported for booleans.");
                        case BinaryOp.Equals: return ((bool)left == (bool)right);
                        case BinaryOp.GreaterThan: throw new Exception(">-operator is not supported for booleans.");
                        case BinaryOp.GreaterThanOrEqual: throw new Exception(">=-operator is not supported for booleans.");
                        case BinaryOp.LessThan: throw new Exception("<-operator is not supported for booleans.");
                        case BinaryOp.LessThanOrEqual: throw new Exception("<=-operator is not supported for booleans.");
                        case BinaryOp.Mul: throw new Exception("MUL-operator is not supported for booleans.");
                        case BinaryOp.NotEquals: return ((bool)left != (bool)right);
                        case BinaryOp.Or: return (bool)left || (bool)right;
                        case BinaryOp.Sub: throw new Exception("SUB-operator is not supported for booleans.");
                        case BinaryOp.Min:
                        case BinaryOp.Max:
                            throw new Exception("This operation is not supported for booleans.");
                        default:
                            throw new Exception(string.Format("Unexpected operator: {0}.", op));
                    }
                }
                else if (type == typeof(Int64) || type == typeof(byte) || type == typeof(Int32))
                {
                    if (left == null) { left = 0L; } else if (type != typeof(Int64)) { left = Convert.ToInt64(left); }
                    if (right == null) { right = 0L; } else if (type != typeof(Int64)) { right = Convert.ToInt64(right); }
                    switch (op)
                    {
                        case BinaryOp.Add: return (Int64)left + (Int64)right;
                        case BinaryOp.And: throw new Exception("AND-operator is not supported for integers.");
                        case BinaryOp.Div: return (Int64)left / (Int64)right;
                        case BinaryOp.MOD: return (Int64)left % (Int64)right;
                        case BinaryOp.Equals: return (Int64)left == (Int64)right;
                        case BinaryOp.GreaterThan: return (Int64)left > (Int64)right;
                        case BinaryOp.GreaterThanOrEqual: return (Int64)left >= (Int64)right;
                        case BinaryOp.LessThan: return (Int64)left < (Int64)right;
                        case BinaryOp.LessThanOrEqual: return (Int64)left <= (Int64)right;
                        case BinaryOp.Mul: return (Int64)left * (Int64)right;
                        case BinaryOp.NotEquals: return (Int64)left != (Int64)right;
                        case BinaryOp.Or: throw new Exception("OR-operator is not supported for integers.");
                        case BinaryOp.Sub: return (Int64)left - (Int64)right;
                        case BinaryOp.BitwiseAnd: return (Int64)left & (Int64)right;
                        case BinaryOp.BitwiseOr: return (Int64)left | (Int64)right;
                        case BinaryOp.BitwiseXor: return (Int64)left ^ (Int64)right;
                        // The shift count is cast to int, and C# uses only its low six bits for a
                        // long shift, so 1 << 65 gives 2.
                        case BinaryOp.BitwiseShiftLeft: return (Int64)left << (int)(Int64)right;
                        case BinaryOp.BitwiseShiftRight: return (Int64)left >> (int)(Int64)right;
                        // Min and Max return the original boxed operand rather than a new value,
                        // so on a tie Min returns the right side.
                        case BinaryOp.Min: return (Int64)left < (Int64)right ? left : right;
                        case BinaryOp.Max: return (Int64)left > (Int64)right ? left : right;
                        default: throw new Exception(string.Format("Unexpected operator: {0}.", op));
                    }
                }
                else if (type == typeof(double))
                {
                    // For doubles, a null side becomes 0.0. Division by zero yields Infinity or
                    // NaN instead of throwing.
                    if (left == null) { left = 0.0; }
                    if (right == null) { right = 0.0; }
                    switch (op)
                    {
                        case BinaryOp.Add: return (double)left + (double)right;
                        case BinaryOp.And: throw new Exception("AND-operator is not supported for doubles.");
                        case BinaryOp.Div: return (double)left / (double)right;
                        case BinaryOp.MOD: return (double)left % (double)right;
                        case BinaryOp.Equals: return (double)left == (double)right;
                        case BinaryOp.GreaterThan: return (double)left > (double)right;
                        case BinaryOp.GreaterThanOrEqual: return (double)left >= (double)right;
                        case BinaryOp.LessThan: return (double)left < (double)right;
                        case BinaryOp.LessThanOrEqual: return (double)left <= (double)right;
                        case BinaryOp.Mul: return (double)left * (double)right;
                        case BinaryOp.NotEquals: return (double)left != (double)right;
                        case BinaryOp.Or: throw new Exception("OR-operator is not supported for floating point numbers.");
                        case BinaryOp.Sub: return (double)left - (double)right;
                        case BinaryOp.BitwiseAnd:
                        case BinaryOp.BitwiseOr:
                        case BinaryOp.BitwiseXor:
                        case BinaryOp.BitwiseShiftLeft:
                        case BinaryOp.BitwiseShiftRight:
                            throw new Exception("Bitwise-operators are not supported for floating point numbers.");
                        // Any comparison with NaN is false, so Min(NaN, 1) returns 1 while Min(1,
                        // NaN) returns NaN.
                        case BinaryOp.Min: return (double)left < (double)right ? left : right;
                        case BinaryOp.Max: return (double)left > (double)right ? left : right;
                        default: throw new Exception(string.Format("Unexpected operator: {0}.", op));
                    }
                }
                else if (type == typeof(decimal))
                {
                    // For decimals, a null side becomes zero. Division or MOD by zero throws
                    // DivideByZeroException, which the outer catch wraps.
                    if (left == null) { left = decimal.Zero; }
                    if (right == null) { right = decimal.Zero; }
                    switch (op)
                    {
                        case BinaryOp.Add: return (decimal)left + (decimal)right;
                        case BinaryOp.And: throw new Exception("AND-operator is not supported for decimals.");
                        case BinaryOp.Div: return (decimal)left / (decimal)right;
                        case BinaryOp.MOD: return (decimal)left % (decimal)right;
                        case BinaryOp.Equals: return (decimal)left == (decimal)right;
                        case BinaryOp.GreaterThan: return (decimal)left > (decimal)right;
                        case BinaryOp.GreaterThanOrEqual: return (decimal)left >= (decimal)right;
                        case BinaryOp.LessThan: return (decimal)left < (decimal)right;
                        case BinaryOp.LessThanOrEqual: return (decimal)left <= (decimal)right;
                        case BinaryOp.Mul: return (decimal)left * (decimal)right;
                        case BinaryOp.NotEquals: return (decimal)left != (decimal)right;
                        case BinaryOp.Or: throw new Exception("OR-operator is not supported for decimal numbers.");
                        case BinaryOp.Sub: return (decimal)left - (decimal)right;
                        case BinaryOp.BitwiseAnd:
                        case BinaryOp.BitwiseOr:
                        case BinaryOp.BitwiseXor:
                        case BinaryOp.BitwiseShiftLeft:
                        case BinaryOp.BitwiseShiftRight:
                            throw new Exception("Bitwise-operators are not supported for decimal numbers.");
                        case BinaryOp.Min: return (decimal)left < (decimal)right ? left : right;
                        case BinaryOp.Max: return (decimal)left > (decimal)right ? left : right;
                        default: throw new Exception(string.Format("Unexpected operator: {0}.", op));
                    }
                }
                else if (type == typeof(Currency))
                {
                    // The currency code is taken from the left operand when it is present,
                    // otherwise from the right. An empty code is replaced by evaluating the
                    // DefaultCurrencyCode function through the context's FunctionEval, and a null
                    // side becomes zero in that code.
                    var curCode = left != null ? ((Currency)left).Code : ((Currency)right).Code;
                    if (String.IsNullOrEmpty(curCode))
                    {
                        var defaultCurCodeFunc = new FunctionNode()
                        {
                            FunctionName = "DefaultCurrencyCode",
                            Arguments = new List<ExpressionNode>()
                        };
                        curCode = (string)ec.FunctionEval.EvalFunction(defaultCurCodeFunc, ec);
                    }
                    if (left == null) { left = new Currency(decimal.Zero, curCode); }
                    if (right == null) { right = new Currency(decimal.Zero, curCode); }
                    switch (op)
                    {
                        case BinaryOp.Add: return (Currency)left + (Currency)right;
                        case BinaryOp.And: throw new Exception("AND-operator is not supported for decimals.");
                        case BinaryOp.Div: return (Currency)left / (Currency)right;
                        case BinaryOp.MOD: return  (Currency)left %  (Currency)right;
                        case BinaryOp.Equals: return (Currency)left == (Currency)right;
                        case BinaryOp.GreaterThan: return (Currency)left > (Currency)right;
                        case BinaryOp.GreaterThanOrEqual: return (Currency)left >= (Currency)right;
                        case BinaryOp.LessThan: return (Currency)left < (Currency)right;
                        case BinaryOp.LessThanOrEqual: return (Currency)left <= (Currency)right;
                        case BinaryOp.Mul: return (Currency)left * (Currency)right;
                        case BinaryOp.NotEquals: return (Currency)left != (Currency)right;
                        case BinaryOp.Or: throw new Exception("OR-operator is not supported for decimals.");
                        case BinaryOp.Sub: return (Currency)left - (Currency)right;
                        case BinaryOp.BitwiseAnd:
                        case BinaryOp.BitwiseOr:
                        case BinaryOp.BitwiseXor:
                        case BinaryOp.BitwiseShiftLeft:
                        case BinaryOp.BitwiseShiftRight:
                            throw new Exception("Bitwise-operators are not supported for currency values.");
                        case BinaryOp.Min: return (Currency)left < (Currency)right ? left : right;
                        case BinaryOp.Max: return (Currency)left > (Currency)right ? left : right;
                        default: throw new Exception(string.Format("Unexpected operator: {0}.", op));
                    }
                }
                else if (type == typeof(DateTime))
                {
                    // For DateTime, a null side becomes DateTime.MinValue. Only comparisons are
                    // allowed, and CompareTo compares ticks without regard to DateTimeKind.
                    if (left == null) left = new DateTime();
                    if (right == null) right = new DateTime();

                    switch (op)
                    {
                        case BinaryOp.Add: throw new Exception("ADD-operator is not supported for DateTime.");
                        case BinaryOp.And: throw new Exception("AND-operator is not supported for DateTime.");
                        case BinaryOp.Div: throw new Exception("DIV-operator is not supported for DateTime.");
                        case BinaryOp.MOD: throw new Exception("MOD-operator is not supported for DateTime.");
                        case BinaryOp.Equals: return ((DateTime)left).CompareTo((DateTime)right) == 0;
                        case BinaryOp.GreaterThan: return ((DateTime)left).CompareTo((DateTime)right) > 0;
                        case BinaryOp.GreaterThanOrEqual: return ((DateTime)left).CompareTo((DateTime)right) >= 0;
                        case BinaryOp.LessThan: return ((DateTime)left).CompareTo((DateTime)right) < 0;
                        case BinaryOp.LessThanOrEqual: return ((DateTime)left).CompareTo((DateTime)right) <= 0;
                        case BinaryOp.Mul: throw new Exception("MUL-operator is not supported for DateTime.");
                        case BinaryOp.NotEquals: return ((DateTime)left).CompareTo((DateTime)right) != 0;
                        case BinaryOp.Or: throw new Exception("OR-operator is not supported for DateTime.");
                        case BinaryOp.BitwiseAnd:
                        case BinaryOp.BitwiseOr:
                        case BinaryOp.BitwiseXor:
                        case BinaryOp.BitwiseShiftLeft:
                        case BinaryOp.BitwiseShiftRight:
                            throw new Exception("Bitwise-operators are not supported for DateTime.");
                        case BinaryOp.Sub: throw new Exception("SUB-operator is not supported for DateTime.");
                        case BinaryOp.Min:
                        case BinaryOp.Max:
                            throw new Exception("This operation is not supported for DateTime.");
                        default:
                            throw new Exception(string.Format("Unexpected operator: {0}.", op));
                    }

                }
                else if (type == typeof(Guid))
                {
                    // Guids support only Equals and NotEquals. IsNotEmpty returns true here
                    // because a null-like operand has already returned false in the null handling
                    // above.
                    switch (op)
                    {
                        case BinaryOp.Add: throw new Exception("ADD-operator is not supported for guids.");
                        case BinaryOp.And: throw new Exception("AND-operator is not supported for guids.");
                        case BinaryOp.Div: throw new Exception("DIV-operator is not supported for guids.");
                        case BinaryOp.MOD: throw new Exception("MOD-operator is not supported for guids.");
                        case BinaryOp.Equals: return (Guid)left == (Guid)right;
                        case BinaryOp.GreaterThan: throw new Exception(">-operator is not supported for guids.");
                        case BinaryOp.GreaterThanOrEqual: throw new Exception(">=-operator is not supported for guids.");
                        case BinaryOp.LessThan: throw new Exception("<-operator is not supported for guids.");
                        case BinaryOp.LessThanOrEqual: throw new Exception("<=-operator is not supported for guids.");
                        case BinaryOp.Mul: throw new Exception("MUL-operator is not supported for guids.");
                        case BinaryOp.NotEquals: return (Guid)left != (Guid)right;
                        case BinaryOp.Or: throw new Exception("OR-operator is not supported for guids.");
                        case BinaryOp.Sub: throw new Exception("SUB-operator is not supported for guids.");
                        case BinaryOp.IsNotEmpty:
                            {
                                var v = (Guid)left;
                                return true;
                            }
                        case BinaryOp.Min:
                        case BinaryOp.Max:
                            throw new Exception("This operation is not supported for guids.");
                        default:
                            throw new ExpressionException(S._E("Unexpected operator: {0}.", op));
                    }


                }
                else
                {
                    // Any common type without a branch here is rejected, with the type in the
                    // message.
                    throw new ExpressionException(S._E("Unexpected argument type: {0}.", type));
                }
            }
            catch (Exception e)
            {
                // Every exception from the steps above is wrapped, including the
                // ExpressionExceptions thrown inside, so the rule name sits in the outer message
                // and the specific reason in the inner exception.
                throw new ExpressionException(S._E("Error when evaluating {0}.", string.IsNullOrEmpty(ec.RuleName) ? "expression" : ec.RuleName), e);
            }
        }

        /// <summary>
        /// On the first call it creates the tracker seeded with this table and field pair; on later
        /// calls it asks the tracker whether the pair has exceeded its iteration limit and throws a
        /// cyclic-expression error if so. Because the parameter is by ref, the caller's variable
        /// receives the new tracker, and later recursive calls share it. ec may be null; the
        /// message then names "expression".
        /// </summary>
        internal static void CheckForInfiniteRecursion(ref ExpressionEvals expressionEvals, string tableKey, string fieldRef, IExpressionEvalContext ec = null)
        {
            if (expressionEvals == null)
                expressionEvals = new ExpressionEvals(tableKey, fieldRef);
            else
            {
                if (expressionEvals.ExceedsMaxIterations(tableKey, fieldRef))
                {
                    throw new ExpressionException(S._E("Error when evaluating {0}: Cyclic expression detected in business object '{1}', field '{2}'.",
                        string.IsNullOrEmpty(ec?.RuleName) ? "expression" : ec.RuleName, tableKey, fieldRef));
                }
            }
        }
        /// <summary>
        /// Builds an absolute reference from a type name and a constraint. The type name gets a
        /// trailing "#" when it lacks one, e.g. "X" becomes "X#".
        /// </summary>
        private static AbsoluteObjectReference GetAbsoluteReferenceNodeValue(IRelationshipNode relationshipNode, IExpressionEvalContext ec, Func<string> currencyfn, ExpressionEvals expressionEvals)
        {
            var typeName = relationshipNode.TypeName;
            if (!typeName.Contains('#'))
            {
                typeName += "#";
            }

            switch (relationshipNode.Constraint.Kind)
            {
                // A field or literal constraint must evaluate to a string record id. Null or any
                // other type, for example a number, is rejected.
                case NodeKind.Field:
                case NodeKind.Literal:
                    {
                        var recId = GetNodeValue(relationshipNode.Constraint, ec, currencyfn, expressionEvals) as string;
                        if (recId == null)
                        {
                            throw new ExpressionException(S._E("Expression returned empty value for RecId or value of invalid type."));
                        }
                        return new AbsoluteObjectReference(typeName, recId);
                    }
                default:
                    {
                        // Any other constraint is kept as an expression tree, with the parts that
                        // depend on the current evaluation replaced by their values first.
                        var preproccessedConstraint = PreprocessAbsoluteReferenceNodes(relationshipNode.Constraint, ec, currencyfn, expressionEvals);
                        return new AbsoluteObjectReference(typeName, preproccessedConstraint);
                    }
            }
        }
        /// <summary>
        /// Walks the constraint tree with ProcessExpression, whose callback returns the node to use
        /// in place of each node it receives. Fields selected from an absolute-reference container
        /// or a self container, and prompt functions, are evaluated now and replaced by literals
        /// carrying their values; every other node is returned unchanged.
        /// </summary>
        private static IExpressionNode PreprocessAbsoluteReferenceNodes(IExpressionNode sourceNode, IExpressionEvalContext ec, Func<string> currencyfn = null, ExpressionEvals expressionEvals = null)
        {
            var value = sourceNode.ProcessExpression(node =>
            {
                if (node.Kind == NodeKind.Field)
                {
                    var fieldNode = (IFieldNode)node;

                    if (fieldNode.Details is ISelectionNode && ((ISelectionNode)fieldNode.Details).Container != null && ((ISelectionNode)fieldNode.Details).Container is IRelationshipNode)
                    {
                        var containerNode = (IRelationshipNode)((ISelectionNode)fieldNode.Details).Container;
                        if (containerNode.RelationshipKind == RelationshipKind.AbsoluteReference)
                        {
                            // For an absolute-reference container the selection in Details is
                            // evaluated directly, which goes through the Selection branch of
                            // GetNodeValue.
                            var calcVal = GetNodeValue(fieldNode.Details, ec, currencyfn, expressionEvals);
                            return new LiteralNode() { Value = calcVal };
                        }
                        else if (containerNode.RelationshipKind == RelationshipKind.self)
                        {
                            // For a self container the field node itself is evaluated, and
                            // GetNodeValue routes it back to its selection through
                            // GetSelectionNode.
                            var calcVal = GetNodeValue(fieldNode, ec, currencyfn, expressionEvals);
                            return new LiteralNode() { Value = calcVal };
                        }
                    }
                }
                else if (node.Kind == NodeKind.Function && FunctionNames.IsPromptFunctionName(((IFunctionNode)node).FunctionName))
                {
                    var calcVal = GetNodeValue(node, ec, currencyfn, expressionEvals);
                    return new LiteralNode() { Value = calcVal };

                }

                return (ExpressionNode)node;
            });

            return value;
        }
        /// <summary>
        /// Asks the parser for the selection behind a field node and returns it only when its
        /// container is a relationship of one of the listed kinds. A null result tells GetNodeValue
        /// to read the field by index instead.
        /// </summary>
        internal static ISelectionNode GetSelectionNode(IFieldNode fieldNode, IList<string> fieldRefs)
        {
            var res = ExpressionParser2.GetSelectionNode(fieldNode, fieldRefs);

            if (res?.Container is IRelationshipNode)
            {
                var relNode = (IRelationshipNode)res.Container;

                if (relNode.RelationshipKind == RelationshipKind.this_
                    || relNode.RelationshipKind == RelationshipKind.other
                    || relNode.RelationshipKind == RelationshipKind.AbsoluteReference
                    || relNode.RelationshipKind == RelationshipKind.self
                    || relNode.RelationshipKind == RelationshipKind.outer
                    || relNode.RelationshipKind == RelationshipKind.related
                    || relNode.RelationshipKind == RelationshipKind.NamedContext)
                {
                    return res;
                }
                else if (relNode.RelationshipKind == RelationshipKind.normal && fieldNode.FieldIndex == int.MaxValue)
                {
                    throw new ExpressionException(S._E("Related object reference for field '{0}.{1}' is not supported for absolute references.", relNode.TypeName, res.Selector));
                }
            }

            return null;
        }
        /// <summary>
        /// Builds the qualifier for a selection. At most one qualifier is allowed; its name is
        /// parsed case-insensitively as a SelectorQualifierType, and its arguments are evaluated in
        /// order. Without a qualifier the result is Neutral.
        /// </summary>
        private static ISelectorQualifier GetFieldQualifier(ISelectionNode selectionNode, IExpressionEvalContext ec, Func<string> currencyfn, ExpressionEvals expressionEvals)
        {
            ISelectorQualifier fieldQualifier = null;
            if (selectionNode.Qualifiers != null && selectionNode.Qualifiers.Count > 0)
            {
                if (selectionNode.Qualifiers.Count > 1)
                {
                    throw new ExpressionException(S._E("Multiple qualifiers for field are not supported."));
                }
                var qualifierNode = selectionNode.Qualifiers[0];

                var evaluatedArgs = qualifierNode.Arguments?.Select(n => GetNodeValue(n, ec, currencyfn, expressionEvals))?.ToArray();

                // Enum.Parse throws ArgumentException for a name that is not a
                // SelectorQualifierType member; this method does not catch it.
                fieldQualifier = new ObjectFieldQualifier((SelectorQualifierType)Enum.Parse(typeof(SelectorQualifierType), qualifierNode.QualifierName, true), evaluatedArgs);
            }
            else
            {
                fieldQualifier = ObjectFieldQualifier.Neutral;
            }
            // A language qualifier with no argument means the current language. A match with the
            // session's language pack or language id also becomes Current, a match with the
            // default pack or native language id becomes Neutral wrapping the original qualifier,
            // and any other language is kept as given.
            if (fieldQualifier.Qualifier == SelectorQualifierType.Language)
            {
                if (!fieldQualifier.Arguments.Any())
                {
                    return ObjectFieldQualifier.Current;
                }
                var language = Convert.ToString(fieldQualifier.Arguments.First());
                if (string.Equals(language, ec.SessionContext.LanguagePack(), StringComparison.OrdinalIgnoreCase) || string.Equals(language, ec.SessionContext.LanguageId(), StringComparison.OrdinalIgnoreCase))
                {
                    fieldQualifier = ObjectFieldQualifier.Current;
                }
                else if (string.Equals(language, ec.SessionContext.DefaultLanguagePack(), StringComparison.OrdinalIgnoreCase) || string.Equals(language, ec.SessionContext.NativeLanguageId(), StringComparison.OrdinalIgnoreCase))
                {
                    fieldQualifier = new ObjectFieldQualifier(SelectorQualifierType.Neutral, new object[] { fieldQualifier });
                }
            }

            return fieldQualifier;
        }

        /// <summary>
        /// Treats a null or non-string operand as an empty string and searches case-insensitively,
        /// so an empty right side is always contained, e.g. "abc" contains "" is true.
        /// </summary>
        private static bool StringContains(object left, object right)
        {
            return (left as string ?? "").Contains((right as string ?? ""), StringComparison.OrdinalIgnoreCase);
        }

    }
}
