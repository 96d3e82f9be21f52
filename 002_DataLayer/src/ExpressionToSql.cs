/*
 * Translates an expression-metadata tree into a LINQ lambda over Record that a query provider can
 * run as SQL. GetSQLExpression first prepares the metadata. It then hands the prepared field
 * references and tree to a new ExpressionToSQLEvaluator, which walks the tree recursively from the
 * root and dispatches each node by kind to a builder for literals, fields, sets, conditions, case
 * chains, unary and binary operators, or function calls. Every recursive step carries a depth
 * counter capped at MaximumCallDepth. Pre-evaluated functions run through MakeTrackedCall, which
 * keeps a per-thread count of nested calls for each function name. CoerceTypes aligns operand
 * types before operands are combined.
 */
#region using

using DataLayer.Exceptions;
using DataLayer.Expressions;
using DataLayer.SimpleParser;

using SaaS;
using SaaS.Shared;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using MetaDataDefinition;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;

#endregion

namespace DataLayer
{
    /// <summary>
    /// Convert MetaData expression tree to SQL query expression
    /// </summary>
    public static class ExpressionToSQL
    {
        /// <summary>
        /// Cap on recursion in GetNodeSQLExpression. The root is entered at depth 1 and each child
        /// level adds one, so a tree 151 levels deep throws the depth-exceeded exception.
        /// </summary>
        private const int MaximumCallDepth = 150;

        /// <summary>
        /// Thread-local slot holding the Dictionary&lt;string, int&gt; of active nesting levels per
        /// function name used by MakeTrackedCall. Because it is per thread, translations running on
        /// different threads keep separate counts.
        /// </summary>
        private static readonly LocalDataStoreSlot _FunctionIterationSlot = Thread.AllocateDataSlot();

        /// <summary>
        /// One preparer instance is shared by every call to GetSQLExpression.
        /// </summary>
        private static readonly ExpressionPreparer s_expressionPreparer = new ExpressionPreparer();

        /// <summary>
        /// Converts expressionMetaData into a sql expression for a fieldResolver, in order to create a lambda expression for an SQL query
        /// </summary>
        public static Expression<Func<Record, T>> GetSQLExpression<T>(this IExpressionMetaData expressionMetaData, IFieldResolver table, IFieldResolver otherTable, ISessionContext sessionContext)
        {
            // The single lambda parameter. Every field accessor and function-call body the
            // evaluator builds refers to it, so the finished lambda has exactly one input.
            ParameterExpression param1 = Expression.Parameter(typeof(Record), "r");
            // The evaluator reads FieldRefs and Tree from the prepared metadata returned here, not
            // from the argument as passed in.
            expressionMetaData = s_expressionPreparer.PrepareExpressionForSQL(expressionMetaData, sessionContext);

            // Starts recursion at depth 0; GetNodeSQLExpression increments it, so the root node is
            // at depth 1.
            Expression expression2 = new ExpressionToSQLEvaluator(expressionMetaData.FieldRefs, param1, table, otherTable, sessionContext).GetNodeSQLExpression(expressionMetaData.Tree, 0);
            // When the root's type differs from T it is converted to T. A Coalesce root is passed
            // through unconverted, so its type must already suit T for Expression.Lambda to accept
            // it.
            if (typeof(T) != expression2.Type && expression2.NodeType != ExpressionType.Coalesce)
            {
                expression2 = Expression.Convert(expression2, typeof(T));
            }

            return Expression.Lambda<Func<Record, T>>(expression2, param1);
        }

        /// <summary>
        /// Runs a function's pre-evaluation delegate while counting how many calls of the same name
        /// are active on the current thread. A function whose evaluation re-enters itself is
        /// stopped after ten nested levels. The count is raised before the call and restored in the
        /// finally block, so it unwinds even when the function throws.
        /// </summary>
        private static object MakeTrackedCall(string functionName, Func<IReadOnlyList<IExpressionNode>, ISessionContext, object> function, IReadOnlyList<IExpressionNode> arguments, ISessionContext ctx)
        {
            // This thread's counter map. It is null on a thread's first tracked call and again
            // after the outermost tracked call has returned and cleared the slot.
            Dictionary<string, int> iterationsPerFunction = Thread.GetData(_FunctionIterationSlot) as Dictionary<string, int>;

            if (iterationsPerFunction == null)
            {
                // Creates the map and stores it in the slot in one step, so nested calls on this
                // thread find the same instance.
                Thread.SetData(_FunctionIterationSlot, iterationsPerFunction = new Dictionary<string, int>());
            }

            int currentIteration;

            // A name with no entry has no active call, so its level is 0.
            if (!iterationsPerFunction.TryGetValue(functionName, out currentIteration))
            {
                currentIteration = 0;
            }

            // Levels 0 to 9 may proceed and level 10 throws before the counter is touched. For
            // example, the first call reads 0 and stores 1; the tenth nested call reads 9 and
            // stores 10; an eleventh nested call of the same name reads 10 and throws
            // ExpressionException.
            if (currentIteration >= 10)
            {
                ExceptionMessage exMsg = new ExceptionMessage();
                exMsg.InternalMessage = String.Format("Maximum iterations reached while trying to evaluate function {0}.", functionName);
                exMsg.LocalizedMessage = S._S("Maximum iterations reached while trying to evaluate function {0}.", functionName);
                exMsg.IsLocalized = true;
                throw new ExpressionException(exMsg);
            }

            // Marks this call as active before invoking it, so a nested call with the same name
            // sees the raised level.
            iterationsPerFunction[functionName] = currentIteration + 1;

            try
            {
                return function(arguments, ctx);
            }
            finally
            {
                // Restores the level seen on entry. The outermost call, which entered at 0,
                // removes the entry instead of storing 0.
                if (currentIteration > 0)
                {
                    iterationsPerFunction[functionName] = currentIteration;
                }
                else
                {
                    iterationsPerFunction.Remove(functionName);

                    if (iterationsPerFunction.Count == 0)
                    {
                        // Once no tracked function is active, the slot is cleared, and the next
                        // tracked call on this thread builds a fresh map.
                        Thread.SetData(_FunctionIterationSlot, null);
                    }
                }
            }
        }

        /// <summary>
        /// Gives two operand expressions a common type by wrapping one of them in
        /// Expression.Convert. Rules are tried in a fixed order and the method returns after the
        /// first one that applies. Operands whose types are already equal are left alone. If no
        /// rule fits, it throws, unless either side is an array literal, in which case both sides
        /// are kept as they are.
        /// </summary>
        private static void CoerceTypes(ref Expression left, ref Expression right, bool convertNulls)
        {
            Type leftType;
            Type rightType;
            leftType = left.Type;
            rightType = right.Type;
            if (leftType != rightType)
            {
                // A DataValue or ObjectDataValue left side takes the right side's type when
                // DataValue.ConversionExists allows it. For example, left DataValue and right int
                // become Convert(left, int) and int, provided a conversion to int exists.
                if ((leftType == typeof(ObjectDataValue)) || (leftType == typeof(DataValue)))
                {
                    if (DataValue.ConversionExists(rightType))
                    {
                        left = Expression.Convert(left, rightType);
                        return;
                    }
                }

                // Mirror of the rule above. It is reached only when the left side was not a
                // DataValue kind or had no conversion to the right side's type.
                if ((rightType == typeof(ObjectDataValue)) || (rightType == typeof(DataValue)))
                {
                    if (DataValue.ConversionExists(leftType))
                    {
                        right = Expression.Convert(right, leftType);
                        return;
                    }
                }

                // When neither of the rules above applied, a mix of the two DataValue kinds
                // converts the ObjectDataValue side to DataValue.
                if ((leftType == typeof(ObjectDataValue)) && (rightType == typeof(DataValue)))
                {
                    left = Expression.Convert(left, rightType);
                    return;
                }

                if ((leftType == typeof(DataValue)) && (rightType == typeof(ObjectDataValue)))
                {
                    right = Expression.Convert(right, leftType);
                    return;
                }

                // A bool operand is converted to the other operand's type, not the other way
                // round. The left side is checked first.
                if (leftType == typeof(bool))
                {
                    left = Expression.Convert(left, rightType);
                    return;
                }
                if (rightType == typeof(bool))
                {
                    right = Expression.Convert(right, leftType);
                    return;
                }

                // A null constant is retyped only when convertNulls is true. GetCondition and the
                // result chain in GetCase pass true; GetBinary2 and the case-value test pass
                // false, and with false both sides are returned unchanged.
                if ((right.NodeType == ExpressionType.Constant) && (((ConstantExpression)right).Value == null))
                {
                    if (!convertNulls)
                    {
                        // nothing
                        return;
                    }
                    else
                    {
                        // The null becomes a null converted to the left side's type. For example,
                        // with left of type string the right side becomes Convert(null, string),
                        // so both sides share one type.
                        right = Expression.Convert(Expression.Constant(null), leftType);
                        return;
                    }
                }
                else
                {
                    if ((left.NodeType == ExpressionType.Constant) && (((ConstantExpression)left).Value == null))
                    {
                        if (!convertNulls)
                        {
                            // nothing
                            return;
                        }
                        else
                        {
                            left = Expression.Convert(Expression.Constant(null), rightType);
                            return;
                        }
                    }
                    else
                    {
                        // Array literals from GetSet or from pre-evaluated functions keep their
                        // own types, so a scalar can be paired with an array for In and NotIn. Any
                        // other type mismatch throws here.
                        if (right.NodeType != ExpressionType.NewArrayInit && left.NodeType != ExpressionType.NewArrayInit)
                        {
                            throw new Exception(S._S("BinaryExpressionMetaData.Compose: incompatible left and right types: {0} and {1}", leftType.FullName, rightType.FullName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the inputs for one translation: the field reference names, the lambda parameter,
        /// the two field resolvers and the session. The recursive node builders share these through
        /// the instance instead of passing them along. GetSQLExpression creates one instance per
        /// call.
        /// </summary>
        private sealed class ExpressionToSQLEvaluator
        {
            /// <summary>
            /// Reflected string.Concat(string, string). Add uses it when both operands are strings,
            /// because Expression.Add throws for string operands, which have no addition operator.
            /// </summary>
            private static readonly MethodInfo StringConcatMethod = typeof(string).GetMethod("Concat",
                BindingFlags.Public |
                BindingFlags.Static, null, new Type[] { typeof(string), typeof(string) }, null);
            /// <summary>
            /// Field names looked up by IFieldNode.FieldIndex. An index at or past Count makes
            /// GetField fall back to the node's selection details.
            /// </summary>
            private IReadOnlyList<string> FieldRefs;
            private ParameterExpression LambdaParam;
            /// <summary>
            /// Default resolver for fields. OtherTable is used for To relationships and is passed,
            /// together with Table, to FieldRefOrigin.ChooseRecord for indexed fields.
            /// </summary>
            private IFieldResolver Table;
            private IFieldResolver OtherTable;
            private ISessionContext SessionContext;

            public ExpressionToSQLEvaluator(IReadOnlyList<string> fieldRefs, ParameterExpression lambdaParam, IFieldResolver table, IFieldResolver otherTable, ISessionContext sessionContext)
            {
                this.FieldRefs = fieldRefs;
                this.LambdaParam = lambdaParam;
                this.Table = table;
                this.OtherTable = otherTable;
                this.SessionContext = sessionContext;
            }

            /// <summary>
            /// Increments and checks the depth, then dispatches the node to its builder by kind.
            /// Children are visited with the already incremented depth, so the depth equals the
            /// node's level in the tree. Query nodes and unrecognised kinds throw.
            /// </summary>
            public Expression GetNodeSQLExpression(IExpressionNode node, int callDepth)
            {
                if (++callDepth > MaximumCallDepth)
                {
                    throw ExpressionUtility.CreateDepthExceededException();
                }

                switch (node.Kind)
                {
                    case NodeKind.Literal:
                        return GetLiteral((ILiteralNode)node);
                    case NodeKind.Field:
                        return GetField((IFieldNode)node);
                    case NodeKind.Set:
                        return GetSet((ISetNode)node, callDepth);
                    case NodeKind.Condition:
                        return GetCondition((IConditionNode)node, callDepth);
                    case NodeKind.Case:
                        return GetCase((ICaseNode)node, callDepth);
                    case NodeKind.Unary:
                        return GetUnary((IUnaryNode)node, callDepth);
                    case NodeKind.Binary:
                        return GetBinary((BinaryNode)node, callDepth);
                    case NodeKind.Function:
                        return GetFunction((IFunctionNode)node, callDepth);

                    // Query nodes have no translation here and share the unknown-kind error.
                    case NodeKind.Query:
                    default:
                        throw new Exception(S._S("Unknown NodeKind: {0}.", node.Kind));
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private Expression GetLiteral(ILiteralNode node)
            {
                // Double and float literals become decimal, the same conversion GetFunction
                // applies to pre-evaluated results; for example, a double 2.5 becomes the constant
                // 2.5m. Other values, including null, are used as they are. A null literal yields
                // an untyped null constant that CoerceTypes may later retype.
                object constValue = node.Value;

                if (constValue is double || constValue is float)
                    constValue = Convert.ToDecimal(constValue);

                return Expression.Constant(constValue);
            }

            private Expression GetField(IFieldNode node)
            {
                string fieldName;

                // An indexed field takes its name from FieldRefs and is resolved by
                // FieldRefOrigin.ChooseRecord. That call receives both resolvers and
                // ResolveFieldName as the builder callback.
                if (node.FieldIndex < FieldRefs.Count)
                {
                    fieldName = FieldRefs[node.FieldIndex];
                    return FieldRefOrigin.ChooseRecord(
                        fieldName,
                        this.Table,
                        this.OtherTable,
                        ResolveFieldName);
                }

                // Without a valid index, the node's Details must be a selection; missing details
                // or details of another kind throw ArgumentNullException.
                ISelectionNode selectionNode = node.Details as ISelectionNode;

                if (selectionNode == null)
                {
                    throw new ArgumentNullException(nameof(selectionNode));
                }

                fieldName = selectionNode.Selector;
                IFieldResolver fieldResolver = this.Table;

                // The explicit cast throws if Container is a non-relationship object. A null
                // container keeps Table and the plain selector.
                IRelationshipNode relationNode = (IRelationshipNode)selectionNode.Container;

                if (relationNode != null)
                {
                    // A To relationship reads the same selector from OtherTable instead of Table.
                    if (relationNode.RelationshipKind == MetaDataDefinition.Revisions.R1.ExpressionMetaData.RelationshipKind.To)
                    {
                        fieldResolver = this.OtherTable;
                    }
                    else if (relationNode.RelationshipKind == MetaDataDefinition.Revisions.R1.ExpressionMetaData.RelationshipKind.Via)
                    {
                        // Via translates to expanded formula
                        string typeName = relationNode.TypeName.Contains('#') ? relationNode.TypeName : relationNode.TypeName + "#";
                        // Via rewrites the name to "[Type#.Tag]Field" and keeps Table as the
                        // resolver; a '#' is appended to the type name when it has none. For
                        // example, type name Order, tag Lines and selector Total give
                        // "[Order#.Lines]Total".
                        fieldName = string.Format("[{0}.{1}]{2}", typeName, relationNode.Tag, fieldName);
                    }
                }

                return fieldResolver.ToSQLExpression(fieldName, this.LambdaParam);
            }

            /// <summary>
            /// Callback handed to FieldRefOrigin.ChooseRecord. Whichever resolver it is given
            /// builds the accessor on the shared lambda parameter.
            /// </summary>
            private Expression ResolveFieldName(string fname, IFieldResolver fieldResolver)
            {
                return fieldResolver.ToSQLExpression(fname, this.LambdaParam);
            }

            /// <summary>
            /// Builds both branches and the test, then coerces the branches with null conversion
            /// enabled. Expression.Condition needs both arms to share one type, and this lets a
            /// null branch take the other branch's type.
            /// </summary>
            private Expression GetCondition(IConditionNode node, int callDepth)
            {
                Expression whenTrue = this.GetNodeSQLExpression(node.WhenTrue, callDepth);
                Expression whenFalse = this.GetNodeSQLExpression(node.WhenFalse, callDepth);
                Expression cond = this.GetNodeSQLExpression(node.Condition, callDepth);
                CoerceTypes(ref whenTrue, ref whenFalse, true);

                // The test of the conditional expression must be a boolean expression.
                return Expression.Condition(Expression.Convert(cond, typeof(bool)), whenTrue, whenFalse);
            }

            /// <summary>
            /// Builds a nested conditional from the else value outward. Each pattern of each when
            /// item wraps the current result, so later items and later patterns sit outermost and
            /// are tested first; when two tests hold, the later one wins. With no else action, the
            /// innermost value is a null constant that CoerceTypes retypes to match the first
            /// action.
            /// </summary>
            private Expression GetCase(ICaseNode node, int callDepth)
            {
                Expression caseValue = (node.CaseValue == null ? null : this.GetNodeSQLExpression(node.CaseValue, callDepth));
                Expression result = (node.ElseAction == null ? Expression.Constant(null) : this.GetNodeSQLExpression(node.ElseAction, callDepth));

                foreach (ICaseItemNode caseItem in node.WhenItems)
                {
                    Expression whenAction = this.GetNodeSQLExpression(caseItem.WhenAction, callDepth);

                    foreach (var patternOrVal in caseItem.PatternsOrValues)
                    {
                        Expression patternOrVal2 = this.GetNodeSQLExpression(patternOrVal, callDepth);
                        Expression test;

                        // Without a case value, each pattern expression is itself used as the
                        // boolean test.
                        if (caseValue == null)
                        {
                            test = this.GetNodeSQLExpression(patternOrVal, callDepth);
                        }
                        else
                        {
                            // caseValue is passed by reference, so a conversion applied for one
                            // pattern stays on it for every following pattern.
                            CoerceTypes(ref caseValue, ref patternOrVal2, false);
                            test = Expression.Equal(caseValue, patternOrVal2);
                        }

                        // Coerces with null conversion so the Condition arms share a type; after
                        // the first wrap, result already has the action's type.
                        CoerceTypes(ref whenAction, ref result, true);
                        result = Expression.Condition(test, whenAction, result);
                    }
                }

                return result;
            }


            /// <summary>
            /// Converts every element to DataValue so the array has a single element type; an empty
            /// set gives an empty array. The resulting array literal is one CoerceTypes leaves
            /// alone, and In and NotIn can take it as their right side.
            /// </summary>
            private Expression GetSet(ISetNode node, int callDepth)
            {
                Expression[] expressionList = new Expression[node.SetValues.Count];

                for (int i = 0; i < expressionList.Length; i++)
                {
                    expressionList[i] = Expression.Convert(this.GetNodeSQLExpression(node.SetValues[i], callDepth), typeof(DataValue));
                }

                return Expression.NewArrayInit(typeof(DataValue), expressionList);
            }

            /// <summary>
            /// Builds the operand first. Negate and OnesComplement are applied to the operand's own
            /// type without conversion.
            /// </summary>
            private Expression GetUnary(IUnaryNode node, int callDepth)
            {
                Expression baseExpr = this.GetNodeSQLExpression(node.Arg, callDepth);
                var nodeOp = node.Op;
                switch (nodeOp)
                {
                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.UnaryOp.Negate: return Expression.Negate(baseExpr);

                    // SQL server has a problem executing NOT on non-boolean expressions, and
                    // the expression ExpressionType.Not(DataValue) makes the QueryProvider
                    // forget that the result type is a boolean. So we must protect the ExpressionType.Not
                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.UnaryOp.Not:
                        // Only the ObjectDataValue type is cast to bool here; operands of any
                        // other type, DataValue included, reach Expression.Not unchanged.
                        if (baseExpr.Type == typeof(ObjectDataValue))
                        {
                            baseExpr = Expression.Convert(baseExpr, typeof(bool));
                        }
                        return Expression.Not(baseExpr);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.UnaryOp.OnesComplement: return Expression.OnesComplement(baseExpr);

                    default: throw new Exception(S._S("UnaryExpression: bad op {0}", node.Op.ToString()));
                }
            }

            /// <summary>
            /// Builds the left operand and then the right, and passes both built operands to
            /// GetBinary2 along with the node. GetBinary2 needs the node because interval operators
            /// read the right node's function arguments and build them again.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private Expression GetBinary(BinaryNode node, int callDepth)
            {
                Expression left = this.GetNodeSQLExpression(node.Left, callDepth);
                Expression right = this.GetNodeSQLExpression(node.Right, callDepth);
                return GetBinary2(node, left, right, callDepth);
            }

            /// <summary>
            /// Applies, in order: handling of missing operands, the indexer shortcut in
            /// GetMethodCallExpression, CoerceTypes without null conversion, and finally the
            /// operator switch.
            /// </summary>
            private Expression GetBinary2(BinaryNode node, Expression left, Expression right, int callDepth)
            {
                // The right node viewed as a function. Only the interval operators use it, to read
                // Interval arguments or to compute an interval end.
                IFunctionNode fr = node.Right as IFunctionNode;

                var nodeOp = node.Op;
                // A missing operand drops the operator: if both are missing the result is the
                // constant true, and if one is missing the other is returned as it is.
                if (left == null && right == null)
                {
                    return Expression.Constant(true);
                }
                else if (left == null)
                {
                    return right;
                }
                else if (right == null)
                {
                    return left;
                }

                MethodCallExpression mceLeft = left as MethodCallExpression;
                // When the left side is an item-access call compared with a constant, this may
                // return a finished predicate, which skips coercion and the operator switch.
                Expression jsonExpression = this.GetMethodCallExpression(nodeOp, mceLeft, right);

                if (jsonExpression != null)
                {
                    return jsonExpression;
                }

                CoerceTypes(ref left, ref right, false);

                switch (nodeOp)

                {
                    // arithmetic operations
                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Add:
                        // String plus string becomes a string.Concat call. Any other pair goes to
                        // Expression.Add, which needs an addition operator for the coerced type.
                        if(left.Type == typeof(string) && right.Type == typeof(string))
                        {
                            return Expression.Call(null, StringConcatMethod, left, right);
                        }

                        return Expression.Add(left, right);

                    // logical operators
                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.And:
                        // AndAlso needs bool operands or user-defined operators, so
                        // ObjectDataValue operands are cast to bool first; Or does the same below.
                        if (left.Type == typeof(ObjectDataValue))
                        {
                            left = Expression.Convert(left, typeof(bool));
                        }
                        if (right.Type == typeof(ObjectDataValue))
                        {
                            right = Expression.Convert(right, typeof(bool));
                        }
                        return Expression.AndAlso(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Div:
                        return Expression.Divide(left, right);

                    // comparison operations
                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Eq:
                        return Expression.Equal(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Constrains:
                        // Constrains, In and NotIn are emitted as named calls built by
                        // ExpressionUtils.BuildFunctionCallBody rather than as expression
                        // operators.
                        return ExpressionUtils.BuildFunctionCallBody(LambdaParam, "Constrains", new Expression[] { left, right });

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.GreaterThan:
                        return Expression.GreaterThan(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.GreaterThanOrEqual:
                        return Expression.GreaterThanOrEqual(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.LessThan:
                        return Expression.LessThan(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.LessThanOrEqual:
                        return Expression.LessThanOrEqual(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Mul:
                        return Expression.Multiply(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Mod:
                        return Expression.Modulo(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Neq:
                        return Expression.NotEqual(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Or:
                        if (left.Type == typeof(ObjectDataValue))
                        {
                            left = Expression.Convert(left, typeof(bool));
                        }
                        if (right.Type == typeof(ObjectDataValue))
                        {
                            right = Expression.Convert(right, typeof(bool));
                        }
                        return Expression.OrElse(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Sub:
                        return Expression.Subtract(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.BitAnd:
                        return Expression.And(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.BitOr:
                        return Expression.Or(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.BitXor:
                        return Expression.ExclusiveOr(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.LeftShift:
                        return Expression.LeftShift(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.RightShift:
                        return Expression.RightShift(left, right);

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.In:
                        return ExpressionUtils.BuildFunctionCallBody(LambdaParam, "In", new Expression[] { left, right });

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.NotIn:
                        return ExpressionUtils.BuildFunctionCallBody(LambdaParam, "NotIn", new Expression[] { left, right });

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Like:
                        {
                            // Like appends '%' to the right operand, giving a prefix pattern; for
                            // example, "abc" becomes "abc%". Both parts are converted to
                            // DataValue, so the Add relies on an addition defined for DataValue.
                            Expression percentLen = Expression.Convert(Expression.Constant("%"), typeof(DataValue));
                            return ExpressionUtils.BuildFunctionCallBody(LambdaParam, "LikeExpression",
                                new Expression[] { left, Expression.Add(Expression.Convert(right, typeof(DataValue)), percentLen) });
                        }
                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Contains:
                        {
                            // Contains wraps the right operand in '%' on both sides; for example,
                            // "abc" becomes "%abc%".
                            Expression percentLen = Expression.Convert(Expression.Constant("%"), typeof(DataValue));
                            return ExpressionUtils.BuildFunctionCallBody(LambdaParam, "LikeExpression",
                                new Expression[] { left, Expression.Add(percentLen, Expression.Add(Expression.Convert(right, typeof(DataValue)), percentLen)) });
                        }

                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.NotContains:
                        {
                            // NotContains negates the same LikeExpression call that Contains
                            // builds.
                            Expression percentLen = Expression.Convert(Expression.Constant("%"), typeof(DataValue));
                            return Expression.Not(ExpressionUtils.BuildFunctionCallBody(LambdaParam, "LikeExpression",
                                new Expression[] { left, Expression.Add(percentLen, Expression.Add(Expression.Convert(right, typeof(DataValue)), percentLen)) }));
                        }


                    // These operators need both bounds. For an Interval function, the start and
                    // end are its first and second arguments, rebuilt here after coercion and
                    // therefore not coerced against left. For any other function, right keeps its
                    // built value and the end comes from GetEndOfIntervalExpression. A
                    // non-function right side throws.
                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.InOrAfter:
                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.FullyBetween:
                        {
                            // interval operator
                            Expression end;
                            if (fr != null && fr.FunctionName == "Interval")
                            {
                                right = this.GetNodeSQLExpression(fr.Arguments[0], callDepth);
                                end = this.GetNodeSQLExpression(fr.Arguments[1], callDepth);
                            }
                            else if (fr != null)
                            {
                                end = this.GetEndOfIntervalExpression(fr, callDepth);
                            }
                            else
                            {
                                throw new Exception(S._S("Right side of interval operator must be a function"));
                            }

                            if (nodeOp == MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.InOrAfter)
                            {
                                // InOrAfter holds when left lies outside the half-open range
                                // [start, end). With start 5 and end 10, the values 4 and 10 match
                                // but 5 does not.
                                return Expression.OrElse(Expression.LessThan(left, right), Expression.GreaterThanOrEqual(left, end));
                            }
                            else
                            {
                                // FullyBetween is start <= left < end. With start 5 and end 10,
                                // the value 5 matches but 10 does not.
                                return Expression.AndAlso(Expression.GreaterThanOrEqual(left, right), Expression.LessThan(left, end));
                            }
                        }

                    // These operators compare against the start only: the first argument of an
                    // Interval, otherwise the right operand as already built. Unlike the other
                    // interval cases, a non-function right side is accepted here.
                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.StartsInOrBefore:
                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.OverlapsEnd:
                        {
                            // interval operator
                            if (fr != null && fr.FunctionName == "Interval")
                            {
                                // interval start
                                right = this.GetNodeSQLExpression(fr.Arguments[0], callDepth);
                            }

                            if (nodeOp == MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.StartsInOrBefore)
                            {
                                // StartsInOrBefore is left >= start; OverlapsEnd is left < start.
                                return Expression.GreaterThanOrEqual(left, right);
                            }
                            else
                            {
                                return Expression.LessThan(left, right);
                            }
                        }
                    // These operators compare against the end only, taken from an Interval's
                    // second argument or from GetEndOfIntervalExpression for any other function. A
                    // non-function right side throws.
                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.OverlapsBefore:
                    case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.EndsInOrAfter:
                        {
                            // interval operator
                            if (fr != null && fr.FunctionName == "Interval")
                            {
                                right = this.GetNodeSQLExpression(fr.Arguments[1], callDepth);
                            }
                            else if (fr != null)
                            {
                                right = this.GetEndOfIntervalExpression(fr, callDepth);
                            }
                            else
                            {
                                throw new Exception(S._S("Right side of interval operator must be a function"));
                            }

                            if (nodeOp == MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.OverlapsBefore)
                            {
                                // OverlapsBefore is left < end; EndsInOrAfter is left >= end.
                                return Expression.LessThan(left, right);
                            }
                            else
                            {
                                return Expression.GreaterThanOrEqual(left, right);
                            }
                        }

                    default: throw new Exception(S._S("BinaryExpressionMetaData: bad Op: {0}.", nodeOp));
                }
            }

            /// <summary>
            /// Handles a left operand that is a get_Item call compared with a constant. It builds a
            /// predicate on r.of indexed by the string values of the call's first two arguments,
            /// which must be constants. It returns null when the operator or the operand shapes do
            /// not fit, and GetBinary2 then continues with its normal path.
            /// </summary>
            private Expression GetMethodCallExpression(MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp op,
                MethodCallExpression left, Expression right)
            {
                if (left != null && left.Method.Name == "get_Item" && right.NodeType == ExpressionType.Constant)
                {
                    // In, NotIn, IsEmpty and IsNotEmpty are handled for any constant. Eq and Neq
                    // are handled only when the constant's type is an array. Every other operator
                    // falls through to null.
                    bool isHandled = op == MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.In
                        || op == MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.NotIn
                        || (right.Type.IsArray
                            && (op == MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Eq
                                || op == MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Neq))
                        || op == MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.IsEmpty
                        || op == MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.IsNotEmpty;

                    if (!isHandled)
                    {
                        return null;
                    }

                    Expression<Func<Record, bool>> predicate;
                    ConstantExpression rightConst = right as ConstantExpression;

                    if (rightConst != null
                        && rightConst.Value != null)
                    {
                        // if the value is a vector to compare against, then we convert it to an array
                        string[] values = (rightConst.Value as string[])
                                          ?? SearchConditionParser.ParseFieldValueArray(rightConst.Value.ToString());

                        switch (op)
                        {
                            case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Eq:
                            case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.In: // "=" "in" cases
                                predicate = r => SQLFunctions.In(
                                    r.of[(left.Arguments[0] as ConstantExpression).Value.ToString(),
                                         (left.Arguments[1] as ConstantExpression).Value.ToString()],
                                    values);
                                return predicate.Body;

                            case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Neq:
                            case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.NotIn: // "!=" "not in" cases
                                predicate = r => SQLFunctions.NotIn(
                                    r.of[(left.Arguments[0] as ConstantExpression).Value.ToString(),
                                         (left.Arguments[1] as ConstantExpression).Value.ToString()],
                                    values);
                                return predicate.Body;

                            // IsEmpty tests the indexed value against both null and the empty
                            // string; IsNotEmpty below negates the same test.
                            case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.IsEmpty:
                                predicate = r =>
                                    r.of[(left.Arguments[0] as ConstantExpression).Value.ToString(),
                                         (left.Arguments[1] as ConstantExpression).Value.ToString()] == null
                                    || r.of[(left.Arguments[0] as ConstantExpression).Value.ToString(),
                                            (left.Arguments[1] as ConstantExpression).Value.ToString()] == "";
                                return predicate.Body;

                            case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.IsNotEmpty:
                                predicate = r => !(
                                    r.of[(left.Arguments[0] as ConstantExpression).Value.ToString(),
                                         (left.Arguments[1] as ConstantExpression).Value.ToString()] == null
                                    || r.of[(left.Arguments[0] as ConstantExpression).Value.ToString(),
                                            (left.Arguments[1] as ConstantExpression).Value.ToString()] == "");
                                return predicate.Body;

                            default:
                                return null;
                        }
                    }

                    // With a null constant on the right, the comparison becomes an emptiness test:
                    // Eq, In and IsEmpty match null or an empty string, while Neq, NotIn and
                    // IsNotEmpty negate that.
                    switch (op)
                    {
                        case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Eq:
                        case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.In:
                        case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.IsEmpty:
                            predicate = r =>
                                r.of[(left.Arguments[0] as ConstantExpression).Value.ToString(),
                                     (left.Arguments[1] as ConstantExpression).Value.ToString()] == null
                                || r.of[(left.Arguments[0] as ConstantExpression).Value.ToString(),
                                        (left.Arguments[1] as ConstantExpression).Value.ToString()] == "";
                            return predicate.Body;

                        case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Neq:
                        case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.IsNotEmpty:
                        case MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.NotIn:
                            predicate = r => !(
                                r.of[(left.Arguments[0] as ConstantExpression).Value.ToString(),
                                     (left.Arguments[1] as ConstantExpression).Value.ToString()] == null
                                || r.of[(left.Arguments[0] as ConstantExpression).Value.ToString(),
                                        (left.Arguments[1] as ConstantExpression).Value.ToString()] == "");
                            return predicate.Body;
                    }
                }

                return null;
            }

            /// <summary>
            /// Looks up the implementation by name; names with none throw. A function with PreEval
            /// is evaluated now, through MakeTrackedCall, and embedded as a constant. Any other
            /// function has its arguments, optionally rewritten by SqlArgs, translated and passed
            /// to a named call built by ExpressionUtils.BuildFunctionCallBody.
            /// </summary>
            private Expression GetFunction(IFunctionNode node, int callDepth)
            {
                ExpressionFunctionImpl.FunctionImpl func = ExpressionFunctionImpl.FindFunctionImpl(node.FunctionName, true);
                if (func == null)
                {
                    throw new ApplicationException(S._S("Expression Function {0} is not supported in an SQL query", node.FunctionName));
                }

                if (func.PreEval != null)
                {
                    object evalResult = MakeTrackedCall(node.FunctionName, func.PreEval, node.Arguments, SessionContext);

                    // Linq to SQL does not support float constants, replace them with decimal
                    if (evalResult is double || evalResult is float)
                    {
                        evalResult = Convert.ToDecimal(evalResult);
                    }

                    // Reference-type arrays such as string[] also match object[], so they become
                    // array literals with null elements dropped; for example, {"a", null, "b"}
                    // becomes new string[] {"a", "b"}. Value-type arrays such as int[] do not
                    // match and are embedded as a single constant.
                    object[] arrayConstant = evalResult as object[];

                    if (arrayConstant != null)
                    {
                        Type elementType = evalResult.GetType().GetElementType();

                        arrayConstant = arrayConstant.Where(x => x != null).ToArray();

                        return Expression.NewArrayInit(elementType, arrayConstant.Select(v => Expression.Constant(v)));
                    }
                    else
                    {
                        return Expression.Constant(evalResult);
                    }
                }
                else
                {
                    IReadOnlyList<IExpressionNode> args = node.Arguments;

                    if (func.SqlArgs != null)
                    {
                        // SqlArgs may replace the argument list before translation; a null list
                        // yields a call with no arguments.
                        args = func.SqlArgs(args, SessionContext);
                    }
                    var sqlArgs = new Expression[args == null ? 0 : args.Count];

                    for (int i = 0; i < sqlArgs.Length; i++)
                    {
                        sqlArgs[i] = this.GetNodeSQLExpression(args[i], callDepth);
                    }

                    return ExpressionUtils.BuildFunctionCallBody(LambdaParam, node.FunctionName, sqlArgs);
                }
            }

            /// <summary>
            /// Rebuilds a function that returns DateTimeInterval2 with its first SQL argument
            /// increased by one, and the result serves as the exclusive end of the interval. The
            /// function must define SqlArgs and produce at least one argument.
            /// </summary>
            private Expression GetEndOfIntervalExpression(IFunctionNode node, int callDepth)
            {
                // interval end is the end of the day
                ExpressionFunctionImpl.FunctionImpl func = ExpressionFunctionImpl.FindFunctionImpl(node.FunctionName, true);

                if (func == null)
                {
                    throw new ApplicationException(S._S("Expression Function {0} is not supported in an SQL query", node.FunctionName));
                }

                if (func.ResultType != typeof(DateTimeInterval2))
                {
                    throw new Exception(S._S("Right side of interval operator must be a function that returns an interval"));
                }

                IReadOnlyList<IExpressionNode> args = func.SqlArgs(node.Arguments, SessionContext);
                Expression[] expressionList = new Expression[args.Count];

                for (int i = 0; i < expressionList.Length; i++)
                {
                    expressionList[i] = this.GetNodeSQLExpression(args[i], callDepth);
                }

                // A constant first argument must hold a boxed int, which is replaced by that value
                // plus one; for example, 0 becomes 1. A non-constant first argument gets 1 added
                // as a DataValue instead.
                if (expressionList[0].NodeType == ExpressionType.Constant)
                {
                    ConstantExpression tt = expressionList[0] as ConstantExpression;
                    expressionList[0] = Expression.Constant(((int)tt.Value) + 1);
                }
                else
                {
                    expressionList[0] = Expression.Add(expressionList[0],
                        Expression.Convert(Expression.Constant(1), typeof(DataValue)));
                }

                return ExpressionUtils.BuildFunctionCallBody(LambdaParam, node.FunctionName, expressionList);
            }
        }
    }
}
