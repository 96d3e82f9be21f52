/*
 * Checks a parsed expression tree against a required result type and records errors, warnings and
 * simplification messages on a shared status object. The static entry point builds a type
 * descriptor from the target field's metadata, creates a validator and passes the root to the
 * recursive dispatcher. The dispatcher sends each node to a checker for its kind, then folds
 * constant results into literal nodes when transformations are on. The status also carries a depth
 * counter: the dispatcher raises it on entry and lowers it on normal exit. After type checking,
 * references to stored expressions are checked for cycles.
 */
using static DataLayer.Meta;
using DataLayer.ObjectModel.Meta;
using static DataLayer.Query;
using DataLayer.Transaction;
using HEAT.ObjectModel;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using DataLayer.StoredExpressions;

namespace DataLayer.Expressions
{
    public partial class ExpressionValidator
    {
        /// <summary>
        /// The dispatcher compares status.depth before incrementing it, so a depth of 200 still
        /// passes and 201 throws ExpressionComplexityException.
        /// </summary>
        const int MaximumCallDepth = 200;
        IReadOnlyList<string> _fieldRefs;

        /// <summary>
        /// The flag is captured by the lambda and set when the visitor meets a FieldNode; the
        /// visitor returns false for that node and true for every other node.
        /// </summary>
        static bool HasFieldReferences(IExpressionNode expressionNode)
        {
            var hasFieldRefs = false;
            Func<IExpressionNode, bool> visitor = (IExpressionNode n) =>
            {
                if (n is FieldNode)
                {
                    hasFieldRefs = true;
                    return false;
                }

                return true;
            };
            ExpressionUtils.Traverse(expressionNode, visitor);
            return hasFieldRefs;
        }

        public static ExpressionNode CheckExpression(ExpressionNode node, IReadOnlyList<string> fieldRefs, HEATExpressionType requiredType, ExpressionStatus.Status status)
        {
            try
            {
                // A search whose expression touches fields is switched to SQL evaluation before
                // any checker reads the context.
                if (status.functionEvalContext == ExpressionFunction.EvalContext.Search && HasFieldReferences(node))
                    status.functionEvalContext = ExpressionFunction.EvalContext.SearchInSql;

                IValidatedFieldMetaData validatedFieldMetaData = null;
                ValidationListClientDataContainer validationListClientDataContainer = null;
                var defaultDescriptor = new TypeDescriptor(requiredType, false, true);
                // The descriptor is refined only when the expression targets a named field:
                // nullability comes from the resolved field, and list data is added when the table
                // lists the field as validated.
                if (status.fieldName != null)
                {
                    var tableMetaData = status.GetFieldTableMetaData();
                    if (tableMetaData != null)
                    {
                        // GetObjectField writes the resolved table into tableMetaData through its
                        // out parameter, so the validated-field lookup below uses that table
                        // rather than the one taken from status.
                        var field = ExpressionParser2.GetObjectField(tableMetaData, status.fieldResolvers, status.fieldName, out tableMetaData, status.context);
                        if (field != null)
                        {
                            defaultDescriptor.IsNullable = field.Nullable;
                        }

                        if (tableMetaData.ValidatedFields != null && tableMetaData.ValidatedFields.TryGetValue(status.fieldName, out validatedFieldMetaData))
                        {
                            // If loading the validation list fails, a warning is recorded and the
                            // descriptor gets neither the list nor the validated metadata, so
                            // checking continues without them.
                            try
                            {
                                validationListClientDataContainer = ValidationListDataController.GetValidationListDataWithoutCondition(tableMetaData.TableRef, status.fieldName, "", null, status.context);
                                defaultDescriptor.ValidatedFieldMetaData = validatedFieldMetaData;
                                defaultDescriptor.ValidationListClientDataContainer = validationListClientDataContainer;
                            }
                            catch (Exception)
                            {
                                status.AddWarning(S._S("Cannot get validation list data for [^{0}]{1}.", tableMetaData.TableRef, status.fieldName));
                            }
                        }
                    }
                }

                var validator = new ExpressionValidator()
                {
                    _fieldRefs = fieldRefs
                };
                var result = validator.CheckExpression2(node, fieldRefs, defaultDescriptor, status);

                // A replacement at the root counts as a transformation, which suppresses the
                // "cannot be simplified" message below.
                if (result.ReplacementNode != null)
                {
                    status.transformationsApplied = true;
                }

                // The cycle check always runs on the original node, not on any replacement
                // produced above.
                ValidateStoredExpressions(status, node);

                if (status.doTransformations && !status.transformationsApplied && !status.isNestedContext)
                {
                    status.AddSimplificationMessage(S._S("This expression cannot be simplified."));
                }

                // The replacement is returned only when transformations were requested; otherwise
                // the caller gets its own node back even if a replacement was computed.
                return status.doTransformations ? result.ReplacementNode ?? node : node;
            }
            catch (ExpressionComplexityException)
            {
                // A nested validation rethrows so the outermost call reports the complexity error
                // once; at top level the error is recorded and the input node is returned
                // unchanged.
                if (status.isNestedContext)
                {
                    throw;
                }
                else
                {
                    status.AddError(S._S("This expression is too complex and cannot be validated."));
                    return node;
                }
            }
        }

        /// <summary>
        /// A connection is created only when status has none, and the finally block disposes it
        /// only in that case, so a connection owned by the caller stays open. A cyclic dependency
        /// becomes an error; any other exception propagates.
        /// </summary>
        static void ValidateStoredExpressions(ExpressionStatus.Status status, ExpressionNode node)
        {
            var appConn = status.outerConnection ?? new Connection(status.context);
            try
            {
                var refChecker = new DataLayer.StoredExpressions.StoredExpressionCyclicValidator(
                    status.Registry, status.context, status.outerConnection);

                refChecker.CheckForCyclicalDependencies(status.storedExpressionId, node);
            }
            catch (CyclicDependencyException e)
            {
                status.AddError(e.Message);
            }
            finally
            {
                if (status.outerConnection == null)
                {
                    appConn.Dispose();
                }
            }
        }

        /// <summary>
        /// Gives the ref overload its own copy of not. If the checkers did not absorb the pending
        /// negation, the result (or the original node) is wrapped in a Not node. For example, when
        /// folding turns !true into false, not is cleared and no wrapper is added.
        /// </summary>
        TypedValue CheckExpression2(IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType,
            ExpressionStatus.Status status, bool not = false)
        {
            var result = this.CheckExpression2(node, fieldRefs, requiredType, status, ref not);
            if (not)
            {
                ExpressionNode tmpNode = new UnaryNode()
                {
                    Kind = NodeKind.Unary,
                    Op = UnaryOp.Not,
                    Arg = result.ReplacementNode ?? (ExpressionNode)node
                };
                result.ReplacementNode = tmpNode;
                status.transformationsApplied = true;
            }
            return result;
        }

        /// <summary>
        /// Here not is a pending negation that a checker may absorb by setting it to false.
        /// </summary>
        TypedValue CheckExpression2(IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType,
            ExpressionStatus.Status status, ref bool not)
        {
            if (status.depth++ > MaximumCallDepth)
            {
                throw new ExpressionComplexityException();
            }

            TypedValue result;
            switch (node.Kind)
            {
                case NodeKind.Literal:
                    result = CheckLiteral(node, fieldRefs, requiredType, status, ref not);
                    break;
                case NodeKind.Field:
                    result = CheckField(node, fieldRefs, requiredType, status, ref not);
                    break;
                case NodeKind.Relationship:
                    // Checkers called without ref not cannot clear a pending negation, so the
                    // negation survives. The overload above then wraps the result in a Not node.
                    // The regular-expression checker receives not by value for the same reason.
                    result = CheckRelationship(node, fieldRefs, requiredType, status);
                    break;
                case NodeKind.Select:
                    result = CheckSelection(node, fieldRefs, requiredType, status, false);
                    break;
                case NodeKind.Condition:
                    result = CheckCondition(node, fieldRefs, requiredType, status, ref not);
                    break;
                case NodeKind.Unary:
                    result = CheckUnary(node, fieldRefs, requiredType, status, ref not);
                    break;
                case NodeKind.Binary:
                    result = CheckBinary(node, fieldRefs, requiredType, status, ref not);
                    break;
                case NodeKind.Set:
                    result = CheckSet(node, fieldRefs, requiredType, status);
                    break;
                case NodeKind.Function:
                    result = CheckFunction(node, fieldRefs, requiredType, status, ref not);
                    break;
                case NodeKind.Subexpression:
                    result = CheckSubExpression(node, fieldRefs, requiredType, status);
                    break;
                case NodeKind.RegularExpression:
                    result = CheckRegularExpression(node, fieldRefs, requiredType, status, not);
                    break;
                case NodeKind.Placeholder:
                    result = CheckPlaceholder(node, fieldRefs, requiredType, status);
                    break;
                case NodeKind.CaseWhenElse:
                    result = CheckCase(node, fieldRefs, requiredType, status, ref not);
                    break;
                case NodeKind.StoredExpression:
                    result = CheckStoredExpression(node, fieldRefs, requiredType, status);
                    break;
                // Unknown kinds record an error and yield Any, so validation of the rest of the
                // tree can go on.
                default:
                    status.AddError(node, S._S("Unknown kind of node {0}", node.Kind.ToString()));
                    result = (TypedValue)TypeDescriptor.Any;
                    break;
            }

            // Folding applies only to compile-time constant results and only when transformations
            // are requested.
            if (status.doTransformations && result.IsCTE)
            {
                var value = result.Value;
                // A pending negation over a Boolean constant is applied to the value itself, and
                // not is cleared so no Not wrapper is added later.
                if (not && value is bool b)
                {
                    b = !b;
                    value = b;
                    result.Value = b;
                    not = false;
                    status.AddSimplificationMessage(node, S._S("A not operator (!) has been eliminated by changing a constant Boolean value from {0}.",
                        b ? "<b>false</b> to <b>true</b>" : "<b>true</b> to <b>false</b>"));
                }

                // Text required as DateTime is parsed with the current culture first, then the
                // invariant culture. On success, result.Value receives the UTC conversion while
                // the literal keeps the parsed date. On failure an error is recorded and the
                // string stays as the value.
                if (requiredType.ExpressionType == HEATExpressionType.DateTime && value is string s)
                {
                    if (!DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal, out var date) &&
                        !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out date))
                    {
                        status.AddError(node, S._S("The value <code>{0}</code> is not the image of a valid local DateTime.", s));
                    }
                    else
                    {
                        status.AddSimplificationMessage(node, S._S("A Text value has been replaced by a DateTime value."));
                        result.Value = date.ToUtc(status.context);
                        value = date;
                    }
                }

                // An existing literal, whether a replacement or the original node, is reused and
                // its Value overwritten in place. Only a new literal counts as a transformation.
                var n = result.ReplacementNode ?? node;
                var literalNode = n as LiteralNode;
                if (literalNode == null)
                {
                    literalNode = new LiteralNode
                    {
                        Kind = NodeKind.Literal,
                        Value = value,
                    };
                    result.ReplacementNode = literalNode;
                    status.transformationsApplied = true;
                }

                literalNode.Value = value;
            }

            // Implicit conversions run for every result, folded or not, and receive the possibly
            // updated not.
            DoImplicitConversions(node, requiredType, result, status, ref not);

            // Only a constant null is caught here; a non-constant expression that yields null at
            // run time is not flagged.
            if (!requiredType.IsNullable && result.IsCTE && result.Value == null)
            {
                status.AddWarning(node, S._S("The destination of this expression is not nullable; it cannot be assigned a null value."));
            }

            // The counter is lowered only on normal return; when the complexity exception is
            // thrown, the decrement is skipped.
            status.depth--;
            return result;
        }
    }
}
