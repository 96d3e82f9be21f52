/*
 * Type-checks the less common expression constructs for ExpressionValidator: argument sets of in
 * and not in, function calls, sub-expressions, regular expressions, placeholders and
 * stored-expression references. It also checks literal values against a field's validation list
 * and rewrites pairs of equality or inequality comparisons on a shared operand into in or not in.
 * Each check receives the node, the required type and the shared ExpressionStatus.Status, which
 * collects errors, warnings and simplification messages and carries flags such as
 * doTransformations and transformationsApplied. Results return as a TypedValue, and a non-null
 * ReplacementNode tells the caller to put that node in place of the one it checked. Nested nodes
 * are checked by recursing through CheckExpression2.
 */
using MetaDataDefinition.Revisions.R1;
using System;
using System.Collections.Generic;
using System.Linq;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using SaaS.Shared.Extensions;
using DataLayer.StoredExpressions;

namespace DataLayer.Expressions
{
    public partial class ExpressionValidator
    {
        /// <summary>
        /// Rewrites an And or Or node whose two children are comparisons on a common operand into
        /// one membership test, reporting the new node through result.ReplacementNode and setting
        /// status.transformationsApplied. Four shapes are handled: two comparisons, a membership
        /// test followed by a comparison, a comparison followed by a membership test, and two
        /// membership tests. For example `X = 1 or X = 2` becomes `X in (1, 2)`, and `X in (1, 2)
        /// or X = 3` then becomes `X in (1, 2, 3)`. If no shape matches, result is left unchanged.
        /// </summary>
        private void ApplyConversionToMembershipOperators(MetaDataDefinition.Revisions.R1.ReadOnly.IBinaryNode bn,
                                                                      IReadOnlyList<string> fieldRefs,
                                                                      TypeDescriptor requiredType,
                                                                      ExpressionStatus.Status status,
                                                                      ref bool not,
                                                                      ref TypedValue result)
        {
            // A child that is not a BinaryNode becomes null here, and then no rewrite is attempted
            // at all.
            BinaryNode leftBranch = bn.Left as BinaryNode;
            BinaryNode rightBranch = bn.Right as BinaryNode;
            // And pairs NE with NotIn, because `X <> a and X <> b` means `X not in (a, b)`; every
            // other operator, Or included, pairs EQ with In.
            BinaryOp oldOp = bn.Op == BinaryOp.And ? BinaryOp.NE : BinaryOp.EQ;
            BinaryOp newOp = bn.Op == BinaryOp.And ? BinaryOp.NotIn : BinaryOp.In;

            //
            // variants on x = y
            //
            if (leftBranch != null && rightBranch != null)
            {
                // Both children are plain comparisons; either side of each may hold the shared
                // operand, so both are treated as commutative.
                if (leftBranch.Op == oldOp && rightBranch.Op == oldOp)
                {
                    CommonArgHelper helper = CommonArgHelper.CreateConditionally(leftBranch, rightBranch,
                                                                                 firstIsCommutative: true,
                                                                                 secondIsCommutative: true);
                    if (helper != null) // there is a common argument
                    {
                        // When both leftover operands are literals, both must be non-null; if
                        // either is a null literal, nothing is rewritten and the method falls
                        // through with result untouched.
                        if (helper.Arg1.Kind == NodeKind.Literal &&
                                helper.Arg2.Kind == NodeKind.Literal)
                        {
                            if (((LiteralNode)helper.Arg1).Value != null &&
                                 ((LiteralNode)helper.Arg2).Value != null)
                            {
                                // The new nodes reuse the existing operand node objects instead of
                                // building new ones.
                                SetNode setNode = new SetNode
                                {
                                    Kind = NodeKind.Set,
                                    SetValues = new List<ExpressionNode> { helper.Arg1, helper.Arg2 }
                                };
                                BinaryNode bnReplacement = new BinaryNode
                                {
                                    Kind = NodeKind.Binary,
                                    Op = newOp,
                                    Left = helper.CommonArg,
                                    Right = setNode
                                };
                                // The caller replaces bn with this node; transformationsApplied
                                // records that the tree changed.
                                result.ReplacementNode = bnReplacement;
                                status.transformationsApplied = true;
                                status.AddSimplificationMessage(bnReplacement,
                                    S._S("A series of comparisons with the same value has been replaced by a membership operator ({0}).", newOp == BinaryOp.In ? "<b>in</b>" : "<b>not in</b>"));
                                return;
                            }
                        }
                        else
                        {
                            // At least one leftover operand is not a literal, so the rewrite
                            // happens with no null test.
                            SetNode setNode = new SetNode
                            {
                                Kind = NodeKind.Set,
                                SetValues = new List<ExpressionNode> { helper.Arg1, helper.Arg2 }
                            };
                            BinaryNode bnReplacement = new BinaryNode
                            {
                                Kind = NodeKind.Binary,
                                Op = newOp,
                                Left = helper.CommonArg,
                                Right = setNode
                            };
                            result.ReplacementNode = bnReplacement;
                            status.transformationsApplied = true;
                            status.AddSimplificationMessage(bnReplacement,
                                S._S("A series of comparisons with the same value has been replaced by a membership operator ({0}).", newOp == BinaryOp.In ? "<b>in</b>" : "<b>not in</b>"));
                            return;
                        }
                    }
                }
                else if (leftBranch.Op == newOp && rightBranch.Op == oldOp)
                {
                    // Left is already a membership test; its left operand must be present before
                    // CreateConditionally compares operands.
                    if (leftBranch.Left != null)
                    {
                        // The membership test is not commutative: its right side is the set, so
                        // only its left operand may be the shared one, and Arg1 is always that
                        // set.
                        CommonArgHelper helper = CommonArgHelper.CreateConditionally(leftBranch, rightBranch,
                                                                                     firstIsCommutative: false,
                                                                                     secondIsCommutative: true);
                        if (helper != null && helper.Arg2.Kind == NodeKind.Literal)
                        {
                            if (((LiteralNode)helper.Arg2).Value != null)
                            {
                                // The as cast skips the rewrite when the right side of the
                                // membership test is not a literal set.
                                SetNode setNodeLeft = helper.Arg1 as SetNode;
                                if (setNodeLeft != null) // Add arg2 to this set
                                {
                                    // The value is appended to the existing set in place, so the
                                    // mutated leftBranch itself becomes the replacement; this case
                                    // adds no simplification message.
                                    setNodeLeft.SetValues.Add(helper.Arg2);
                                    status.transformationsApplied = true;
                                    result.ReplacementNode = leftBranch;
                                    return;
                                }
                            }
                        }
                    }
                }
                else if (leftBranch.Op == oldOp && rightBranch.Op == newOp)
                {
                    if (rightBranch.Left != null)
                    {
                        // Mirror of the previous case: the comparison comes first, so only the
                        // second branch is marked non-commutative.
                        CommonArgHelper helper = CommonArgHelper.CreateConditionally(leftBranch, rightBranch,
                                                                                     firstIsCommutative: true,
                                                                                     secondIsCommutative: false);
                        if (helper != null && helper.Arg1.Kind == NodeKind.Literal)
                        {
                            if (((LiteralNode)helper.Arg1).Value != null)
                            {
                                SetNode setNodeRight = helper.Arg2 as SetNode;
                                if (setNodeRight != null) // Add arg1 to this set
                                {
                                    // Inserting at index 0 keeps the values in source order: `X =
                                    // 1 or X in (2, 3)` becomes `X in (1, 2, 3)`.
                                    setNodeRight.SetValues.Insert(0, helper.Arg1);
                                    status.transformationsApplied = true;
                                    result.ReplacementNode = rightBranch;
                                    return;
                                }
                            }
                        }
                    }
                }
                else if (leftBranch.Op == newOp && rightBranch.Op == newOp)
                {
                    // Two membership tests merge only when their left operands are equal; the null
                    // test guards the ExpressionEquals call.
                    if (rightBranch.Left != null && rightBranch.Left.ExpressionEquals(leftBranch.Left))
                    {
                        SetNode setNodeLeft = leftBranch.Right as SetNode;
                        SetNode setNodeRight = rightBranch.Right as SetNode;
                        if (setNodeLeft != null && setNodeRight != null)
                        {
                            // Values of the right set are appended to the left set in place, and
                            // the right branch drops out because leftBranch replaces the whole
                            // node.
                            setNodeLeft.SetValues.AddRange(setNodeRight.SetValues);
                            status.transformationsApplied = true;
                            result.ReplacementNode = leftBranch;
                        }
                        status.AddSimplificationMessage(leftBranch,
                            S._S("Adjacent membership operators ({0}) have been combined.", newOp == BinaryOp.In ? "<b>in</b>" : "<b>not in</b>"));
                    }
                }
            }
        }

        /// <summary>
        /// Checks every element of an in or not in argument set against requiredType.ElementType
        /// and returns a list type. Elements whose check yields a replacement are swapped into the
        /// set in place. Each incompatible element adds its own warning, all attached to the set
        /// node.
        /// </summary>
        private TypedValue CheckSet(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType, ExpressionStatus.Status status)
        {
            SetNode sn = (SetNode)node;

            // Starts as the required element type; it stays that way only if the set is empty or
            // every element checks as TypeDescriptor.Null.
            TypeDescriptor setType = requiredType.ElementType;

            for (int i = 0; i < sn.SetValues.Count; i++)
            {
                TypedValue result = CheckExpression2(sn.SetValues[i], fieldRefs, requiredType.ElementType, status);
                if (result.ReplacementNode != null)
                {
                    sn.SetValues[i] = result.ReplacementNode;
                }
                if (!result.Type.AreCompatible(requiredType.ElementType))
                {
                    status.AddWarning(node, S._S("The type of an expressions in the argument set of <b>in</b> or <b>not in</b> are not the same as the left operand."));
                }
                // The last element with a non-null type decides the list type; for example, with
                // elements 1, null and 'a', where 'a' checks as Text, the result is a list of
                // Text.
                if (result.Type != TypeDescriptor.Null)
                {
                    setType = result.Type;
                }
            }

            return setType.ListOf();
        }

        /// <summary>
        /// Validates a function call in several passes: it resolves the implementation and counts
        /// the arguments, then takes a provisional type for every argument. Next it matches each
        /// argument to a signature entry, allowing for repeating entries, and checks it against the
        /// type that entry requires, followed by the function's own CheckFunc. The result is the
        /// declared result type, or Any when an error was found.
        /// </summary>
        private TypedValue CheckFunction(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType, ExpressionStatus.Status status, ref bool not)
        {
            TypedValue result;

            FunctionNode fn = (FunctionNode)node;

            string functionName = fn.FunctionName;

            // functionName keeps the name as it was before checking, so a rename done later by
            // CheckFunc can be detected.
            var impl = ExpressionFunctionImpl.FindFunctionImpl(functionName);

            List<ExpressionNode> args = fn.Arguments;

            if (impl == null)
            {
                if (status.AllowUndefinedFunctions)
                {
                    impl = new ExpressionFunctionImpl.FunctionImpl() { Name = fn.FunctionName.TrimStart('_', '@', '$', '.'), MinimumArgumentCount = 0, MaximumArgumentCount = -1 };
                }
                else
                {
                    // The error message includes name suggestions drawn from the functions
                    // supported in any evaluation context, and checking stops with type Any.
                    status.AddError(node, S._S("Unknown function <code>{0}</code>{1}", fn.FunctionName, ExpressionSuggestions.DoYouMean(fn.FunctionName, ExpressionFunctionImpl.GetSupportedFunctions(ExpressionFunction.EvalContext.Any).ConvertAll(f => f.Name), status)));
                    return new TypedValue { Type = TypeDescriptor.Any, Value = null };
                }
            }

            // Functions that need a Business Object context fail when status has no tableRef,
            // meaning the expression is not associated with one.
            if (impl.RequiresBOContext && status.tableRef == null)
            {
                status.AddError(node, S._S("The function <code>{0}</code> is not supported within an unassociated expression, the expression must be associated to a Business Object.", fn.FunctionName));
                return new TypedValue { Type = TypeDescriptor.Any, Value = null };
            }

            // Helper: Figure out which argument check we're on. Since functions can have optional and repeating
            // parameters, each parameter argument may correspond to different actual arguments.
            bool errorInCall = false;

            // A wrong argument count is reported, but checking goes on so the arguments still get
            // messages; errorInCall only forces the final type to Any.
            if (args.Count < impl.MinimumArgumentCount || (impl.MaximumArgumentCount >= 0 && impl.MaximumArgumentCount < args.Count))
            {
                // The message form follows the bounds: equal bounds give an exact count, a
                // negative maximum gives an "at least" message, and otherwise a range is given.
                if (impl.MinimumArgumentCount == impl.MaximumArgumentCount)
                {
                    status.AddError(node, S._S("Wrong number of arguments in call to <code>{0}</code>. Expected {1}; got {2}.", fn.FunctionName, impl.MaximumArgumentCount, args.Count));
                }
                else if (impl.MaximumArgumentCount < 0)
                {
                    status.AddError(node, S._S("Wrong number of arguments in call to <code>{0}</code>. Expected at least {1}; got {2}.", fn.FunctionName, impl.MinimumArgumentCount, args.Count));
                }
                else
                {
                    status.AddError(node, S._S("Wrong number of arguments in call to <code>{0}</code>. Expected between {1} and {2}; got {3}.", fn.FunctionName, impl.MinimumArgumentCount, impl.MaximumArgumentCount, args.Count));
                }
                errorInCall = true;
            }

            // Provisional types for all arguments are gathered first, so a signature TypeFunc can
            // see the types of every argument, later ones included; null arguments keep a null
            // entry.
            List<TypedValue> typedArguments = new List<TypedValue>();
            for (int i = 0, count = fn.Arguments.Count; i < count; i++)
            {
                typedArguments.Add(fn.Arguments[i] == null ? null : GetExpressionType(fn.Arguments[i], fieldRefs, status));
            }

            // Finds the first and last signature entries marked Repeats; both stay -1 when no
            // entry repeats.
            int firstRepeatingSignatureArgIx = -1;
            int lastRepeatingSignatureArgIx = -1;
            for (int i = 0; i < impl.ArgumentTypes.Count; i++)
            {
                if (impl.ArgumentTypes[i].Repeats)
                {
                    if (firstRepeatingSignatureArgIx == -1)
                    {
                        firstRepeatingSignatureArgIx = i;
                    }

                    lastRepeatingSignatureArgIx = i;
                }
            }

            // This is the number of actual arguments minus the signature entries from the last
            // repeating one to the end. For signature [A, B repeating, C] and 5 arguments it is 5
            // - (3 - 1) = 3, so arguments 1 to 3 match B and argument 4 matches C. With no
            // repeating entry the signature index can never equal -1, so the wrap-back below never
            // happens.
            var lastArgIxBeforeRepeating = fn.Arguments.Count - (impl.ArgumentTypes.Count - lastRepeatingSignatureArgIx);

            int signatureArgIx = 0;
            for (int i = 0, count = fn.Arguments.Count; i < count; i++)
            {
                // Arguments beyond the signature are not checked here and keep only their
                // provisional type.
                if (signatureArgIx >= impl.ArgumentTypes.Count) break; // We're done with our checks

                var signatureArg = impl.ArgumentTypes[signatureArgIx];

                // A null argument stands for a defaulted optional argument; it is skipped, but it
                // still uses up a signature entry.
                if (fn.Arguments[i] != null) // Non-null expression.
                {
                    // The expected type comes from the entry's TypeFunc when it has one, so it can
                    // depend on the node, the other argument types and the required type;
                    // otherwise the entry's fixed Type is used.
                    TypedValue typedArg = signatureArg.TypeFunc != null ? signatureArg.TypeFunc(fn.Arguments[i],
                                                                                                 typedArguments,
                                                                                                 requiredType,
                                                                                                 status) : signatureArg.Type;

                    // The full check replaces the provisional type for this argument, so CheckFunc
                    // later sees the checked types.
                    TypedValue argTyped = CheckExpression2(fn.Arguments[i], fieldRefs, typedArg.Type, status);
                    typedArguments[i] = argTyped;
                    if (status.doTransformations)
                    {
                        // An optional argument that IsCTE marks as constant and whose value is
                        // null is turned into a null argument, meaning "use the default"; the
                        // index in the message is zero-based.
                        if (argTyped.IsCTE && argTyped.Value == null && signatureArg.Optional)
                        {
                            // Convert null optional values to defaults.
                            fn.Arguments[i] = null;
                            status.AddSimplificationMessage(S._S("Argument {0} of a call to <code>{1}</code> is always null which signifies that the default value is to be used.  It has been defaulted.", i, fn.FunctionName));
                            status.transformationsApplied = true;
                        }
                        else if (argTyped.ReplacementNode != null)
                        {
                            status.transformationsApplied = true;
                            // Only other replacements are applied here; an argument that was
                            // defaulted above is not also replaced.
                            fn.Arguments[i] = argTyped.ReplacementNode;
                            status.transformationsApplied = true;
                        }
                    }

                    // A non-constant value where a constant is required only adds a warning, yet
                    // it still sets errorInCall, so the call's type becomes Any.
                    if (signatureArg.RequireConstant && !argTyped.IsCTE)
                    {
                        status.AddWarning(node, S._S("Argument {0} of the call to <code>{1}</code> should have a constant argument.  While a non-constant argument may work, it will not be supported in the future.", i, fn.FunctionName));
                        errorInCall = true;
                    }
                }

                // Move to the next register signature argument. If we're on a repeating
                // signature argument, only move off that argument when we're don with the
                // function's arguments.
                if (i < lastArgIxBeforeRepeating && signatureArgIx == lastRepeatingSignatureArgIx)
                {
                    signatureArgIx = firstRepeatingSignatureArgIx;
                }
                else
                {
                    signatureArgIx++;
                }
            }

            // Check the function-specific validation rule if the basic arguments seem okay (or if we can correct them)
            if (!errorInCall && impl.CheckFunc != null && !impl.CheckFunc(fn, typedArguments, requiredType, status))
            {
                // CheckFunc runs only when no earlier error was found, and it may rewrite fn,
                // including its FunctionName.
                errorInCall = true;
            }

            // If CheckFunc renamed the call, the implementation is looked up again so the rest of
            // the method uses the new function's rules.
            if (functionName != fn.FunctionName)
            {   // The function was replaced by a different call
                impl = ExpressionFunctionImpl.FindFunctionImpl(fn.FunctionName);
                if (impl == null)
                {
                    status.AddError(S._S("INTERNAL ERROR: Incorrect replacement by a call to {0}.", fn.FunctionName));
                }
            }

            // ValidateFunction receives whichever implementation is current, including the one
            // found again after a rename.
            ExpressionFunction.ValidateFunction(node, status, impl);

            // On error the type is Any, and an info message shows the expected signature to help
            // correct the call.
            if (errorInCall)
            {
                result = TypeDescriptor.Any;
                status.AddInfo(node, S._S("The function signature is {0}.", impl.GetSignature()));
            }
            else
            {
                // The result type comes from the implementation's TypeFunc when present, using the
                // checked argument types; otherwise its fixed Type is used.
                result = impl.ResultExpressionType.TypeFunc != null ? impl.ResultExpressionType.TypeFunc((ExpressionNode)fn,
                                                                                                          typedArguments,
                                                                                                          requiredType,
                                                                                                          status)
                                                                    : impl.ResultExpressionType.Type;
            }
            return result;
        }

        private TypedValue CheckSubExpression(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType, ExpressionStatus.Status status)
        {
            SubExpressionNode sen = (SubExpressionNode)node;
            // The sub-expression's contents are not checked here; the result has type Any flagged
            // IsSubExpression and carries the node itself as its Value.
            return new TypedValue { Type = new TypeDescriptor { ExpressionType = HEATExpressionType.Any, IsSubExpression = true }, Value = node };
        }

        /// <summary>
        /// Always returns the RegularExpression type without looking at the pattern; the only check
        /// is ValidateConstruct, declaring the construct available in InternalService, Server and
        /// Browser scopes with no restrictions.
        /// </summary>
        private TypedValue CheckRegularExpression(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType, ExpressionStatus.Status status, bool not = false)
        {
            RegularExpressionNode sen = (RegularExpressionNode)node;
            TypedValue result = new TypedValue();
            result.Type = TypeDescriptor.RegularExpression;
            ExpressionFunction.ValidateConstruct(node, null, "regular expression", status,
                                                 ExpressionFunction.ImplementationScope.InternalService
                                                 | ExpressionFunction.ImplementationScope.Server
                                                 | ExpressionFunction.ImplementationScope.Browser,
                                                 ExpressionFunction.ImplementationRestrictions.None);
            return result;
        }

        private TypedValue CheckPlaceholder(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType, ExpressionStatus.Status status)
        {
            PlaceHolderNode ph = (PlaceHolderNode)node;
            // The placeholder's argument is checked only for the messages it adds to status; its
            // result and any replacement are dropped, and the placeholder itself is typed Any.
            CheckExpression2(ph.Argument, fieldRefs, TypeDescriptor.Any, status);
            return new TypedValue { Type = TypeDescriptor.Any };
        }

        /// <summary>
        /// Resolves a stored-expression reference and checks its declared data type against the
        /// required type. Only a found expression whose type converts returns a clean result; an
        /// unknown expression or a type mismatch adds an error and returns Any with HasErrors set.
        /// </summary>
        private TypedValue CheckStoredExpression(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType, ExpressionStatus.Status status)
        {
            StoredExpressionNode fn = node as StoredExpressionNode;

            // The lookup also fills fn.TableRef from status, which the not-found message below
            // then relies on.
            MetaDataDefinition.Revisions.R1.ReadOnly.IStoredExpressionMetaData storedExpression = GetStoredExpression(fn, status);

            //
            // If we have a relationship type we must check it for errors, etc
            //
            if (fn.Relationship != null)
            {
                // A relationship part must itself check as a Business Object; its messages go to
                // status, but its result is not used.
                CheckExpression2(fn.Relationship, fieldRefs, TypeDescriptor.BusinessObject, status);
            }

            if (storedExpression != null)
            {
                // The stored expression's DataType is text, turned into a TypeDescriptor before it
                // is compared.
                TypeDescriptor actualType = TypeDescriptor.FromString(storedExpression.DataType);
                if (CanConvertStoredExpressionDataType(requiredType, actualType))
                {
                    return new TypedValue { Type = actualType };
                }
                else
                {
                    status.AddError(node, S._S("The expression cannot be converted from {0} to {1}.", actualType.ToString(), requiredType.ToString()));
                }
            }
            else
            {
                // The message names the associated table when TableRef is set and calls the
                // expression unassociated otherwise.
                string failureMessage =
                    fn.TableRef.IsNotNullOrEmpty() ?
                        S._S("Unknown stored expression <code>{0}</code> associated with {1}.", fn.ExpressionName, ConvertTableRefToDisplayString(fn.TableRef)) :
                        S._S("Unknown unassociated stored expression <code>{0}</code>.", fn.ExpressionName);
                status.AddError(node, failureMessage);
            }

            return new TypedValue { Type = TypeDescriptor.Any, HasErrors = true };
        }

        /// <summary>
        /// Acceptance rules: Any accepts every type; equal types match; List accepts Text or
        /// Number; and Text accepts Boolean, Number or DateTime. For example, required Number with
        /// actual Text returns false.
        /// </summary>
        private bool CanConvertStoredExpressionDataType(TypeDescriptor requiredType, TypeDescriptor actualType)
        {
            // The required type must match the expression data types.
            // AutoDetect is commonly used as of this writing in Stored Expression usage
            // to force the exp service to figure out for itself what kind the Stored
            // Expression is.
            return requiredType == TypeDescriptor.Any || actualType == requiredType ||
                // other things that are okay ...
                   ((requiredType == TypeDescriptor.List) && (actualType == TypeDescriptor.Text || actualType == TypeDescriptor.Number)) ||
                   ((requiredType == TypeDescriptor.Text) && (actualType == TypeDescriptor.Boolean || actualType == TypeDescriptor.Number || actualType == TypeDescriptor.DateTime));
        }

        private static MetaDataDefinition.Revisions.R1.ReadOnly.IStoredExpressionMetaData GetStoredExpression(StoredExpressionNode node, ExpressionStatus.Status status)
        {
            // The table reference must be set before the lookup, because TableRef is part of the
            // key passed to Meta.Get.
            node.SetTableRefFromStatus(status);

            return Meta.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IStoredExpressionMetaData>(
                status.Registry,
                node.ExpressionName,
                node.TableRef,
                status.context,
                status.outerConnection);
        }

        /// <summary>
        /// Warns when a constant literal compared with a validated field cannot be matched against
        /// that field's validation list. The check runs only when the required type carries a
        /// validation list container and literalValue.IsCTE is set. When a ValidationListCulture is
        /// set, the literal is compared with a translated value and only a culture warning is
        /// given. Otherwise the value, or each comma-separated piece of a string value, is looked
        /// up in the container.
        /// </summary>
        internal static void CheckValidationValue(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionNode node, TypeDescriptor requiredType, TypedValue literalValue, ExpressionStatus.Status status)
        {
            if (requiredType.ValidationListClientDataContainer != null)
            {
                if (literalValue.IsCTE)
                {
                    if (requiredType.ValidationListCulture != null)
                    {
                        // "current" gets a warning about using more than one culture; any other
                        // culture gets a warning advising a test on the untranslated value.
                        if (requiredType.ValidationListCulture == "current")
                        {
                            status.AddWarning(node, S._S("The translated value of the validated field <code>{0}</code> in the current culture is being compared with the literal value <code>{1}</code>.  This will not work if more than one culture is in use.", requiredType.ValidatedFieldMetaData.ValidatedIdFieldRef, literalValue.Value));
                        }
                        else
                        {
                            status.AddWarning(node, S._S("The translated value of the validated field <code>{0}</code> in the culture {2} is being compared with the literal value <code>{1}</code>.  The untranslated value should be tested instead.", requiredType.ValidatedFieldMetaData.ValidatedIdFieldRef, literalValue.Value, requiredType.ValidationListCulture));
                        }
                    }
                    else
                    {
                        var rows = requiredType.ValidationListClientDataContainer.Data;
                        // A null literal is never looked up, and a value found whole in the
                        // container adds no warning.
                        if (literalValue.Value != null && !ValidationListDataController.ContainerHasValidationListItem(requiredType.ValidationListClientDataContainer, literalValue.Value.ToString()))
                        {
                            // The validation list definition is fetched only to show its TableRef
                            // in the warning.
                            var containedValidationList = status.Registry.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(requiredType.ValidatedFieldMetaData.ValidatorRef, status.context, status.outerConnection);
                            if (literalValue.Value is string)
                            {
                                // A string that is not found whole is split on commas and each
                                // piece is tested on its own, one warning per missing piece; for
                                // example "a,b" gives no warning if both "a" and "b" are choices.
                                foreach (string val in (literalValue.Value as string).Split(new char[] { ',' }))
                                {
                                    if (!ValidationListDataController.ContainerHasValidationListItem(requiredType.ValidationListClientDataContainer, val))
                                    {
                                        // Suggestions are built from the distinct values in column
                                        // index 3 of the container's rows.
                                        status.AddWarning(node, S._S("<code>{0}</code> is not a choice for the validation list <code>{1}</code> of field <code>{2}</code>{3}", ExpressionPrinter.DisplayValue(val, status), containedValidationList.TableRef, requiredType.ValidatedFieldMetaData.ValidatedIdFieldRef, ExpressionSuggestions.ChoicesOrDoYouMean(val, rows.Select(r => r[3]).Distinct(), status)));
                                    }
                                }
                            }
                            else
                            {
                                status.AddWarning(node, S._S("<code>{0}</code> is not a choice for the validation list <code>{1}</code> of field <code>{2}</code>{3}", ExpressionPrinter.DisplayValue(literalValue.Value, status), containedValidationList.TableRef, requiredType.ValidatedFieldMetaData.ValidatedIdFieldRef, ExpressionSuggestions.ChoicesOrDoYouMean(literalValue.Value, rows.Select(r => r[3]).Distinct(), status)));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a '#'-separated table reference into display text. When the first '#' is the last
        /// character, '#' is removed, so "A#" becomes "A"; otherwise every '#' becomes '.', so
        /// "A#B" becomes "A.B". A null reference gives "".
        /// </summary>
        private string ConvertTableRefToDisplayString(string tableRef)
        {
            if (tableRef != null)
                if (tableRef.IndexOf("#") == tableRef.Length - 1)
                    return tableRef.Replace("#", "");
                else
                    return tableRef.Replace("#", ".");
            return "";
        }

        /// <summary>
        /// Changes bn.Op in place to its logical opposite and returns true; for any other operator
        /// it returns false and leaves bn unchanged.
        /// </summary>
        private bool NegateBinaryOperator(BinaryNode bn)
        {
            bool acceptedOperator = true;

            // Comparisons map to their complements, not their mirrors: LT becomes GE and GT
            // becomes LE. The pairs In/NotIn, LK/NL, LL/NLL and RL/NRL each swap with each other.
            switch (bn.Op)
            {
                case BinaryOp.EQ:
                    bn.Op = BinaryOp.NE;
                    break;
                case BinaryOp.NE:
                    bn.Op = BinaryOp.EQ;
                    break;
                case BinaryOp.LT:
                    bn.Op = BinaryOp.GE;
                    break;
                case BinaryOp.GT:
                    bn.Op = BinaryOp.LE;
                    break;
                case BinaryOp.LE:
                    bn.Op = BinaryOp.GT;
                    break;
                case BinaryOp.GE:
                    bn.Op = BinaryOp.LT;
                    break;
                case BinaryOp.In:
                    bn.Op = BinaryOp.NotIn;
                    break;
                case BinaryOp.NotIn:
                    bn.Op = BinaryOp.In;
                    break;
                case BinaryOp.LK:
                    bn.Op = BinaryOp.NL;
                    break;
                case BinaryOp.NL:
                    bn.Op = BinaryOp.LK;
                    break;
                case BinaryOp.LL:
                    bn.Op = BinaryOp.NLL;
                    break;
                case BinaryOp.NLL:
                    bn.Op = BinaryOp.LL;
                    break;
                case BinaryOp.RL:
                    bn.Op = BinaryOp.NRL;
                    break;
                case BinaryOp.NRL:
                    bn.Op = BinaryOp.RL;
                    break;
                // Only the operator changes and the operands are not touched, so And to Or gives
                // the negation only if the caller also negates both operands.
                case BinaryOp.And:
                    bn.Op = BinaryOp.Or;
                    break;
                case BinaryOp.Or:
                    bn.Op = BinaryOp.And;
                    break;
                default:
                    acceptedOperator = false;
                    break;
            }

            return acceptedOperator;
        }

        /// <summary>
        /// Helper class for generating a rewritten tree that has a consolidated sub-tree
        /// in the event that two or more subtrees of the given form exist:
        /// 
        /// Scenarios:
        /// ==========
        /// 
        /// X = Y or X = Z
        /// Result: X in (Y, Z)
        /// 
        /// X in (Y, Z) or X in (W, V)
        /// X in (Y, Z, W, V)
        /// 
        /// X = Y or X in (Z, W)
        /// X = Y or X in (Z, W)
        /// X in (Y, Z, W)
        /// 
        /// X in (Y, Z) or X = W
        /// X in (W, Y, Z)
        /// 
        /// X = Y and X = Z.  No rewriting.
        /// 
        /// </summary>
        private class CommonArgHelper
        {
            /// <summary>
            /// _commonArg is the operand both comparisons share; _arg1 and _arg2 are the remaining
            /// operands of the first and second comparison.
            /// </summary>
            private ExpressionNode _commonArg;
            private ExpressionNode _arg1;
            private ExpressionNode _arg2;

            /// <summary>
            /// The constructor is private, so instances exist only when CreateConditionally finds a
            /// shared operand.
            /// </summary>
            private CommonArgHelper(ExpressionNode commonArg, ExpressionNode arg1, ExpressionNode arg2)
            {
                _commonArg = commonArg;
                _arg1 = arg1;
                _arg2 = arg2;
            }

            /// <summary>
            /// The checks run in a fixed order and the first match wins: left with left, then the
            /// first's right with the second's left, then the first's left with the second's right,
            /// then right with right. A false commutative flag stops that branch's right operand
            /// from being taken as the shared one, which keeps the set side of an in from being
            /// treated as the shared operand.
            /// </summary>
            public static CommonArgHelper CreateConditionally(BinaryNode bn1,
                                                                   BinaryNode bn2,
                                                                   bool firstIsCommutative = true,
                                                                   bool secondIsCommutative = true)
            {
                //
                // We only rewrite trees if they have a common argument.  Given an expression node tree for the string like this:
                //
                //      FieldRef1 = 2
                //
                ///   The tree looks like this:
                //
                //                BinaryNode
                //                   |
                //       -------------------------------
                //       |                             |
                //      FieldRef1                     2
                //
                // Look for a tree with two sub-nodes where bn1.Left and bn2.Left or bn1.Right and bn2.Right are equal
                // Return the args that aren't equal.  Our caller knows enough to reconstruct the tree from the components
                // we return.
                //
                if (bn1.Left.ExpressionEquals(bn2.Left))
                {
                    //
                    // C$ X = 2 or X = 4
                    //
                    // ie.
                    //
                    // C$ X = (or2 (eq1 X 2) (eq2 X 4))
                    //
                    return new CommonArgHelper(bn1.Left, bn1.Right, bn2.Right);    // no commutation of args needed
                }
                else if (bn1.Right.ExpressionEquals(bn2.Left) && firstIsCommutative)
                {
                    //
                    // C$ 2 = X or X = 4
                    // C$ 2 <> X or X = 4
                    // C$ 2 > X or X = 4
                    // C$ etc
                    //
                    // ie.
                    //
                    // C$ X = (or2 (eq1 2 X) (eq2 X 4))
                    // C$ X = (or2 (ne1 2 X) (eq2 X 4))
                    // C$ X = (or2 (gt1 2 X) (eq2 X 4))
                    //
                    return new CommonArgHelper(bn1.Right, bn1.Left, bn2.Right);    // commute the first arg
                }
                else if (bn1.Left.ExpressionEquals(bn2.Right) && secondIsCommutative)
                {
                    //
                    // C$ X = 2 or 4 = X
                    // C$ X = 2 or 4 = X
                    //
                    // ie.
                    //
                    // C$ X = (or2 (eq1 X = 2) (eq2 4 = X))
                    return new CommonArgHelper(bn1.Left, bn1.Right, bn2.Left);    // commute the second arg
                }
                else if (bn1.Right.ExpressionEquals(bn2.Right) && firstIsCommutative && secondIsCommutative)
                {
                    //
                    // C$ 2 = X or 4 <> X
                    // C$ 2 < X or 4 = X
                    // C$ etc
                    //
                    // ie.
                    //
                    // C$ X = (or2 (eq1 2 X) (eq2 4 X))
                    // C$ X = (or2 (lt1 2 X) (eq2 4 X))
                    // etc ...
                    return new CommonArgHelper(bn1.Right, bn1.Left, bn2.Left);     // commute both args
                }

                // No shared operand under the allowed positions, so the caller leaves the tree as
                // it is.
                return null;
            }

            public ExpressionNode CommonArg
            {
                get { return _commonArg; }
            }

            public ExpressionNode Arg1
            {
                get { return _arg1; }
            }

            public ExpressionNode Arg2
            {
                get { return _arg2; }
            }
        }
    }
}
