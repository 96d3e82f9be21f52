/*
 * Translates a C# lambda over a record parameter into an SQLExpression node tree, and separately
 * flattens validator filter lambdas into lists or dictionaries of field, operator and value
 * entries. ExpressionToSQLNode checks the top-level lambda and passes its body and parameter name
 * to NestedExpressionToSQLNode, which dispatches on node type and sends method calls through
 * MethodCallExpressionToSQLNode to per-function builders. Each builder returns a
 * NestedExpressionResult that carries, beside the value node, an optional currency-code node, so
 * that comparisons of currency amounts also require matching codes and arithmetic keeps the code.
 * Constants and captured values are evaluated during conversion by GetExpressionValue and
 * GetMemberExpressionValue and embedded as literals, and the row parameter's name is threaded
 * through every call so that each parameter reference is checked against it.
 */
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using SaaS.Shared.ObjectModel.Extensions;

namespace DataLayer
{
    /// <summary>
    /// Holds the converter as an extension method on Expression, plus private helpers and two
    /// static operator maps; the shown code only reads those maps, so conversions keep no state
    /// between calls.
    /// </summary>
    static class ExpressionConversion
    {
        /// <summary>
        /// Intermediate result of converting one subexpression: the SQL node for its value and, for
        /// a currency-valued operand, a second node that yields its currency code. A null
        /// CurrencyCodeExpr marks the operand as not currency-valued, and callers that need only
        /// the value read Expr and drop the code.
        /// </summary>
        class NestedExpressionResult
        {
            public SQLExpression.SQLNode Expr;
            /// <summary>
            /// The currency node is either a literal code taken from a Currency value or a
            /// companion field node named with a "_Currency" suffix, and it is combined by
            /// BinaryOperatorToSQLNode, BetweenExpressionToSQLNode and the Conditional branch.
            /// </summary>
            public SQLExpression.SQLNode CurrencyCodeExpr;

            /// <summary>
            /// Used for every result that has no currency meaning, such as booleans, counts,
            /// strings and plain numbers.
            /// </summary>
            public NestedExpressionResult(SQLExpression.SQLNode node)
            {
                Expr = node;
                CurrencyCodeExpr = null;
            }

            /// <summary>
            /// Used when a currency code is known; passing null is equivalent to the
            /// single-argument constructor.
            /// </summary>
            public NestedExpressionResult(SQLExpression.SQLNode node, SQLExpression.SQLNode currencyCodeExpr)
            {
                Expr = node;
                CurrencyCodeExpr = currencyCodeExpr;
            }
        }

        /// <summary>
        /// Entry point: for r =&gt; r.tf["Age"] &gt; 18 the parameter name "r" becomes rowName, so
        /// every later parameter reference must use that name. Only the value tree is kept, and any
        /// currency code of the whole expression is dropped. A null conversionContext means no
        /// field metadata is available, so fields addressed by name never get a currency companion.
        /// </summary>
        public static SQLExpression ExpressionToSQLNode(this Expression expression, IExpressionConversionContext conversionContext = null)
        {
            if (expression.NodeType != ExpressionType.Lambda)
                throw new Exception(S._S("Only lambda expressions may appear as top-level arguments to Query functions"));
            LambdaExpression lambda = (LambdaExpression)expression;
            // Only one parameter is accepted because all parameter references are matched by name
            // against this single row name.
            if (lambda.Parameters.Count != 1)
                throw new Exception(S._S("Top-level lambda expressions passed to Query functions must have 1 argument"));
            return new SQLExpression()
            {
                Tree = NestedExpressionToSQLNode(lambda.Parameters[0].Name, lambda.Body, conversionContext).Expr
            };
        }

        /// <summary>
        /// Recursive dispatcher. Order of checks: binary operators from binaryOpMap, unary
        /// operators from unaryOpMap, method calls, constants, member access, conversions, nested
        /// lambdas, conditionals, invocations and array initializers; any other node type reaches
        /// the exception at the end.
        /// </summary>
        private static NestedExpressionResult NestedExpressionToSQLNode(string rowName, Expression expression, IExpressionConversionContext conversionContext)
        {
            SQLExpression.Operator op;
            if (binaryOpMap.TryGetValue(expression.NodeType, out op))
            {
                BinaryExpression be = (BinaryExpression)expression;
                // Both operands are converted first, left then right, so that the null and
                // currency rules in BinaryOperatorToSQLNode see finished nodes for each side.
                NestedExpressionResult left = NestedExpressionToSQLNode(rowName, be.Left, conversionContext);
                NestedExpressionResult right = NestedExpressionToSQLNode(rowName, be.Right, conversionContext);

                return BinaryOperatorToSQLNode(op, left, right, conversionContext);
            }

            if (unaryOpMap.TryGetValue(expression.NodeType, out op))
            {
                UnaryExpression ue = (UnaryExpression)expression;
                var nodeRet = NestedExpressionToSQLNode(rowName, ue.Operand, conversionContext);
                // Only negation keeps the currency code, because a negated amount stays in its
                // currency; Not and Complement produce results that carry no code.
                SQLExpression.SQLNode currencyCodeExpr = (op == SQLExpression.Operator.UnaryMinus)
                    ? nodeRet.CurrencyCodeExpr
                    : null;

                return new NestedExpressionResult(new SQLExpression.UnarySQLNode(op, nodeRet.Expr), currencyCodeExpr);
            }

            if (expression.NodeType == ExpressionType.Call)
            {
                return MethodCallExpressionToSQLNode(rowName, (MethodCallExpression)expression, conversionContext);
            }

            if (expression.NodeType == ExpressionType.Constant)
            {
                ConstantExpression ce = (ConstantExpression)expression;

                // A Currency constant is split into a literal amount and a literal code, so that a
                // comparison with a currency field can add the code check.
                if (ce.Value is Currency)
                {
                    var currencyValue = (Currency)ce.Value;
                    return new NestedExpressionResult(
                        new SQLExpression.LiteralSQLNode(currencyValue.Value),
                        new SQLExpression.LiteralSQLNode(currencyValue.Code));

                }
                else
                {
                    // Any other constant, null included, becomes a literal of the raw value; a
                    // null literal is what BinaryOperatorToSQLNode detects to produce IS NULL or
                    // IS NOT NULL.
                    return new NestedExpressionResult(new SQLExpression.LiteralSQLNode(ce.Value));
                }
            }

            if (expression.NodeType == ExpressionType.MemberAccess)
            {
                MemberExpression me = (MemberExpression)expression;

                // A Currency-typed member access, such as a captured local, is compiled into a
                // delegate and run immediately, so the amount and code in effect at conversion
                // time are embedded as literals. The Convert wrapper gives the compiled lambda its
                // Currency return type.
                if (me.Type == typeof(Currency))
                {
                    Func<Currency> lambda = System.Linq.Expressions.Expression.Lambda<Func<Currency>>(
                           System.Linq.Expressions.Expression.Convert(me, typeof(Currency)))
                           .Compile();

                    var currencyValue = lambda();

                    return new NestedExpressionResult(
                        new SQLExpression.LiteralSQLNode(currencyValue.Value),
                        new SQLExpression.LiteralSQLNode(currencyValue.Code));
                }
                else
                {
                    // Other member accesses are not evaluated here: the MemberExpression object
                    // itself, not its value, is stored as the literal's value.
                    return new NestedExpressionResult(new SQLExpression.LiteralSQLNode(me));
                }
            }

            // Conversions, such as the ones the C# compiler inserts to lift a value to a nullable
            // type for comparison, are skipped: the operand's node and currency code pass through
            // unchanged.
            if (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.ConvertChecked)
            {
                UnaryExpression ue = (UnaryExpression)expression;
                return NestedExpressionToSQLNode(rowName, ue.Operand, conversionContext);
            }

            if (expression.NodeType == ExpressionType.Lambda)
            {
                // A nested lambda must take exactly one Record parameter, and its own parameter
                // name replaces rowName for its body, so references inside it are checked against
                // the inner name.
                LambdaExpression le = (LambdaExpression)expression;
                if (le.Parameters.Count != 1)
                    throw new Exception(S._S("Unexpected number of arguments to nested lambda expression"));
                if (le.Parameters[0].Type != typeof(Record))
                    throw new Exception(S._S("Unexpected type of argument to nested lambda expression"));
                return NestedExpressionToSQLNode(le.Parameters[0].Name, le.Body, conversionContext);
            }

            if (expression.NodeType == ExpressionType.Conditional)
            {
                ConditionalExpression ce = (ConditionalExpression)expression;
                NestedExpressionResult testNode = NestedExpressionToSQLNode(rowName, ce.Test, conversionContext);
                // Both branches are converted whether or not either carries a currency code.
                NestedExpressionResult trueNode = NestedExpressionToSQLNode(rowName, ce.IfTrue, conversionContext);
                NestedExpressionResult falseNode = NestedExpressionToSQLNode(rowName, ce.IfFalse, conversionContext);
                SQLExpression.SQLNode currencyCodeNode = null;

                // When either branch is currency-valued, a parallel condition selects the code,
                // with a NULL literal for a branch that has none. For example, c ? amount : 0
                // gives the value condition c ? amount : 0 and the code condition c ?
                // amount_Currency : NULL.
                if (trueNode.CurrencyCodeExpr != null || falseNode.CurrencyCodeExpr != null)
                {
                    var ifTrueCurrencyCodeExpr = (trueNode.CurrencyCodeExpr == null) ? new SQLExpression.LiteralSQLNode(null) : trueNode.CurrencyCodeExpr;
                    var ifFalseCurrencyCodeExpr = (falseNode.CurrencyCodeExpr == null) ? new SQLExpression.LiteralSQLNode(null) : falseNode.CurrencyCodeExpr;

                    currencyCodeNode = new SQLExpression.ConditionSQLNode(testNode.Expr, ifTrueCurrencyCodeExpr, ifFalseCurrencyCodeExpr);
                }

                return new NestedExpressionResult(
                    new SQLExpression.ConditionSQLNode(testNode.Expr, trueNode.Expr, falseNode.Expr),
                    currencyCodeNode);
            }

            // Only the invoked target is converted, and the invocation's own arguments are not
            // read; when the target is a lambda, the Lambda branch converts its body under that
            // lambda's parameter name.
            if (expression.NodeType == ExpressionType.Invoke)
            {
                InvocationExpression ie = (InvocationExpression)expression;
                return NestedExpressionToSQLNode(rowName, ie.Expression, conversionContext);
            }

            // Each element is converted and its currency code dropped. InExpressionToSQLNode's
            // three-argument form casts its list operand to the ArraySQLNode built here.
            if (expression.NodeType == ExpressionType.NewArrayInit)
            {
                NewArrayExpression ae = (NewArrayExpression)expression;
                return new NestedExpressionResult(new SQLExpression.ArraySQLNode(
                    ae.Expressions.Select(e => NestedExpressionToSQLNode(rowName, e, conversionContext).Expr).ToList()
                    ));
            }

            throw new Exception(S._S("unsupported expression type for Query: {0}", expression.NodeType.ToString()));
        }

        /// <summary>
        /// Combines two converted operands. Equality and inequality against a null literal are
        /// first rewritten to IS NULL and IS NOT NULL, because an SQL comparison with NULL is never
        /// true. The remaining paths build a BinarySQLNode and then apply per-operator currency
        /// rules.
        /// </summary>
        private static NestedExpressionResult BinaryOperatorToSQLNode(SQLExpression.Operator op, NestedExpressionResult left, NestedExpressionResult right, IExpressionConversionContext conversionContext)
        {
            bool l_is_null = left.Expr.Kind == SQLExpression.NodeKind.Literal && ((SQLExpression.LiteralSQLNode)left.Expr).Value == null;
            bool r_is_null = right.Expr.Kind == SQLExpression.NodeKind.Literal && ((SQLExpression.LiteralSQLNode)right.Expr).Value == null;
            // IsNull for Equal and IsNotNull for anything else; the value is only used under the
            // Equal and NotEqual checks below.
            SQLExpression.Operator is_null_op = (op == SQLExpression.Operator.Equal ? SQLExpression.Operator.IsNull : SQLExpression.Operator.IsNotNull);
            // For null == r.tf["X"] the left side is the null literal, so the result is IsNull
            // applied to X. When both sides are null literals, neither branch applies and an
            // ordinary comparison is built.
            if (l_is_null && !r_is_null)
            {
                if ((op == SQLExpression.Operator.Equal) || (op == SQLExpression.Operator.NotEqual))
                      return new NestedExpressionResult(new SQLExpression.UnarySQLNode(is_null_op, right.Expr));
            }
            else if (r_is_null && !l_is_null)
            {
                if ((op == SQLExpression.Operator.Equal) || (op == SQLExpression.Operator.NotEqual))
                    return new NestedExpressionResult(new SQLExpression.UnarySQLNode(is_null_op, left.Expr));
            }
            // Every path past the null rewrite uses this node, either as the result or as the
            // first half of a compound with the currency check.
            SQLExpression.BinarySQLNode binarySqlNode = new SQLExpression.BinarySQLNode(op, left.Expr, right.Expr);

            switch (op)
            {
                // When both sides carry codes, a comparison becomes (a op b) AND (code_a =
                // code_b), so amounts in different currencies never match or order against each
                // other. If only one side has a code, the plain comparison is returned with no
                // code.
                case SQLExpression.Operator.Equal:
                case SQLExpression.Operator.Less:
                case SQLExpression.Operator.LessOrEqual:
                case SQLExpression.Operator.Greater:
                case SQLExpression.Operator.GreaterOrEqual:
                    // currency-valued expressions are only comparable if the currency is same
                    if (left.CurrencyCodeExpr != null && right.CurrencyCodeExpr != null)
                        return new NestedExpressionResult(
                            new SQLExpression.BinarySQLNode(SQLExpression.Operator.And,
                                binarySqlNode,
                                new SQLExpression.BinarySQLNode(SQLExpression.Operator.Equal, left.CurrencyCodeExpr, right.CurrencyCodeExpr))
                            );
                    break;
                // Inequality is the mirror case: (a <> b) OR (code_a <> code_b). Amounts of 5 in
                // currency A and 5 in currency B give false OR true, so they count as unequal.
                case SQLExpression.Operator.NotEqual:
                    if (left.CurrencyCodeExpr != null && right.CurrencyCodeExpr != null)
                        return new NestedExpressionResult(
                            new SQLExpression.BinarySQLNode(SQLExpression.Operator.Or,
                                binarySqlNode,
                                new SQLExpression.BinarySQLNode(SQLExpression.Operator.NotEqual, left.CurrencyCodeExpr, right.CurrencyCodeExpr))
                            );
                    break;
                // The result of Mul, Add or Sub carries a code whenever either operand does; the
                // left operand's code is used when both have one.
                case SQLExpression.Operator.Mul:
                case SQLExpression.Operator.Add:
                case SQLExpression.Operator.Sub:
                    if (left.CurrencyCodeExpr != null)
                        return new NestedExpressionResult(binarySqlNode, left.CurrencyCodeExpr);
                    else if (right.CurrencyCodeExpr != null)
                        return new NestedExpressionResult(binarySqlNode, right.CurrencyCodeExpr);
                    break;
                // An amount divided by, or taken modulo, a plain number stays in its currency.
                // Amount by amount, or number by amount, yields a value with no code.
                case SQLExpression.Operator.Div:
                case SQLExpression.Operator.Mod:
                    if (left.CurrencyCodeExpr != null && right.CurrencyCodeExpr == null)
                        return new NestedExpressionResult(binarySqlNode, left.CurrencyCodeExpr);
                    break;
                // Bitwise and shift results never carry a currency code.
                case SQLExpression.Operator.BitwiseAnd:
                case SQLExpression.Operator.BitwiseOr:
                case SQLExpression.Operator.BitwiseXor:
                case SQLExpression.Operator.LeftShift:
                case SQLExpression.Operator.RightShift:
                    return new NestedExpressionResult(binarySqlNode, null);
            }
            // Operators without a case here, such as And, Or and Constrains, return the plain node
            // with no currency code.
            return new NestedExpressionResult(binarySqlNode);
        }

        /// <summary>
        /// Converts an indexer call (get_item). Rows addressed through the parameter become field
        /// nodes: r[table, field], r[field], or r.member[...] where the member's declared type
        /// decides between the TableRecord and ObjectRecord forms. Any other indexer is evaluated
        /// at conversion time and embedded as a literal.
        /// </summary>
        private static NestedExpressionResult GetItemExpressionToSQLNode(string rowName, MethodCallExpression expression, IExpressionConversionContext conversionContext)
        {
            Type argumentType = expression.GetType();

            // r[table, "Field"]: the record's own indexer, as r.of[table, "Field"]
            if (expression.Object.NodeType == ExpressionType.Parameter && expression.Arguments.Count == 2)
            {
                VerifyLambdaParameter(rowName, (ParameterExpression)expression.Object);
                object[] values = GetArgumentExpressionValues(expression.Arguments);
                // The table argument may be an ObjectTable, whose TableKey is used, or a key
                // string; any other type fails the string cast. These two direct forms attach no
                // currency code even when a conversionContext is present.
                string tableKey = values[0] is ObjectTable ? ((ObjectTable)values[0]).TableKey : (string)values[0];
                return new NestedExpressionResult(new SQLExpression.FieldSQLNode((string)values[1], tableKey));
            }

            // r["Field"]: the record's own indexer, as r.tf["Field"]
            if (expression.Object.NodeType == ExpressionType.Parameter && expression.Arguments.Count == 1)
            {
                VerifyLambdaParameter(rowName, (ParameterExpression)expression.Object);
                return new NestedExpressionResult(new SQLExpression.FieldSQLNode((string)GetArgumentExpressionValues(expression.Arguments)[0]));
            }

            // Indexing through a member of the row parameter, such as r.tf["Field"] or r.of[table,
            // "Field"]; the member's declared field type selects the branch below.
            if (expression.Object.NodeType == ExpressionType.MemberAccess && ((MemberExpression)expression.Object).Expression.NodeType == ExpressionType.Parameter)
            {
                MemberExpression meth_me = ((MemberExpression)expression.Object);
                Type toType = meth_me.Type;

                if (meth_me.Expression.NodeType != ExpressionType.Parameter)
                    throw new Exception(S._S("unexpected form of [] expression"));

                VerifyLambdaParameter(rowName, (ParameterExpression)meth_me.Expression);
                Type fromType = ((ParameterExpression)meth_me.Expression).Type;

                // Subscripts are evaluated as values during conversion, not translated, so they
                // must be constants or captured values.
                object[] argExpressionValues = GetArgumentExpressionValues(expression.Arguments);

                FieldInfo fi = meth_me.Member as FieldInfo;
                Type t = fi.GetFieldOrPropertyType();
                if (fi == null)
                    throw new Exception(S._S("unexpected form of [] expression"));
                else if (fi.FieldType.IsAssignableFrom(typeof(TableRecord)))
                {
                    // The TableRecord form takes exactly one string subscript. When metadata is
                    // found with a null table key and reports DBDataType.Currency, a companion
                    // column gives the code; for example, r.tf["Price"] yields the field Price
                    // with code field Price_Currency.
                    if (argExpressionValues.Length == 1)
                    {
                        if (argExpressionValues[0] is String)
                        {
                            // special reference to a column of a row-parameter of some sort
                            var isCurrency = false;
                            IFieldMetaData fm = null;
                            if (conversionContext != null)
                            {
                                fm = conversionContext.GetFieldMeta(null, (String)argExpressionValues[0]);
                                if (fm != null)
                                    isCurrency = fm.DataType == DBDataType.Currency;
                            }

                            var currencyCodeFieldExpr = isCurrency
                                ? new SQLExpression.FieldSQLNode((String)argExpressionValues[0] + "_Currency")
                                : null;

                            return new NestedExpressionResult(
                                new SQLExpression.FieldSQLNode((String)argExpressionValues[0]),
                                currencyCodeFieldExpr
                                );
                        }
                        else
                            throw new Exception(S._S("DataRow subscript inside [] should be of string type"));
                    }
                    else
                        throw new Exception(S._S("Unexpected number of subscripts ({0}) in [] expression", argExpressionValues.Length));
                }
                else if (fi.FieldType.IsAssignableFrom(typeof(ObjectRecord)))
                {
                    if (argExpressionValues.Length == 1)
                    {
                        // The types are compared exactly with GetType(), so a subclass of
                        // ObjectField or ExpressionField takes the error branch.
                        if (argExpressionValues[0].GetType() == typeof(ObjectField))
                        {
                            ObjectField fieldValue = (ObjectField)argExpressionValues[0];

                            var type = fieldValue.Field.DataType;
                            // An ObjectField becomes a table-qualified field node; no metadata
                            // lookup happens here, so no currency code is attached.
                            return new NestedExpressionResult(
                                new SQLExpression.FieldSQLNode(fieldValue.Field.FieldName, fieldValue.ObjectTable.TableKey)
                                );
                        }
                        else if (argExpressionValues[0].GetType() == typeof(ExpressionField))
                        {
                            // An ExpressionField is expanded in place: its stored expression is
                            // converted recursively with the same rowName and context.
                            ExpressionField expressionField = (ExpressionField)argExpressionValues[0];
                            return NestedExpressionToSQLNode(rowName, expressionField.Expression, conversionContext);
                        }
                        else
                            throw new Exception(S._S("unexpected type of subscript in [] expression"));
                    }
                    else if (argExpressionValues.Length == 2)
                    {
                        // The two-subscript form is (table, field), where the table may be an
                        // ObjectTable or a key string and the field must be a string.
                        object ot = argExpressionValues[0];
                        object of = argExpressionValues[1];

                        if (ot is ObjectTable)
                            ot = ((ObjectTable)argExpressionValues[0]).TableKey;

                        if (ot is String && of is String)
                        {
                            var isCurrency = false;
                            IFieldMetaData fm = null;
                            if (conversionContext != null)
                            {
                                // The metadata lookup uses the table key here, and the currency
                                // companion column is qualified with the same table, for example
                                // T.Amount with T.Amount_Currency.
                                fm = conversionContext.GetFieldMeta((String)ot, (String)of);
                                if (fm != null)
                                    isCurrency = fm.DataType == DBDataType.Currency;
                            }

                            var currencyCodeFieldExpr = isCurrency
                                ? new SQLExpression.FieldSQLNode((String)of + "_Currency", (String)ot)
                                : null;

                            return new NestedExpressionResult(
                                new SQLExpression.FieldSQLNode((String)of, (String)ot),
                                currencyCodeFieldExpr
                                );
                        }
                        else
                            throw new Exception(S._S("Unexpected type of subscript in [] expression"));
                    }
                    else
                        throw new Exception(S._S("Unexpected number of subscripts ({0}) in [] expression", argExpressionValues.Length));
                }
                else
                    throw new Exception(S._S("Unexpected form of [] expression"));
            }

            // An indexer whose target is not the row parameter, such as a captured list or
            // dictionary, is evaluated now. A Currency result is reduced to its amount, so its
            // code is lost.
            object resultVal = GetExpressionValue(expression);
            if (resultVal is Currency)
                resultVal = ((Currency)resultVal).Value;

            return new NestedExpressionResult(new SQLExpression.LiteralSQLNode(resultVal));
        }

        /// <summary>
        /// Count takes one or two arguments. If the first is the row parameter, it is checked and
        /// skipped: Count(r) gives a CountSQLNode with a null operand, and Count(r, e) counts e.
        /// Otherwise the first argument is the counted expression and only it is converted. The
        /// distinct flag selects COUNT DISTINCT.
        /// </summary>
        private static SQLExpression.SQLNode CountExpressionToSQLNode(string rowName, MethodCallExpression expression, bool distinct, IExpressionConversionContext conversionContext)
        {
            if (expression.Arguments.Count == 0 || expression.Arguments.Count > 2)
                throw new Exception(S._S("unexpected number of arguments to count expression"));
            Expression arg = expression.Arguments[0];
            if (arg.NodeType == ExpressionType.Parameter)
            {
                VerifyLambdaParameter(rowName, (ParameterExpression)arg);
                arg = expression.Arguments.Count == 1 ? null : expression.Arguments[1];
            }
            return new SQLExpression.CountSQLNode(distinct, arg == null ? null : NestedExpressionToSQLNode(rowName, arg, conversionContext).Expr);
        }

        /// <summary>
        /// Like takes exactly two arguments, the value and then the pattern; negate selects
        /// NotLike, and neither side's currency code is kept.
        /// </summary>
        private static SQLExpression.SQLNode LikeExpressionToSQLNode(string rowName, MethodCallExpression expression, bool negate, IExpressionConversionContext conversionContext)
        {
            VerifyArgumentCount("Like", expression, 2);
            NestedExpressionResult e0 = NestedExpressionToSQLNode(rowName, expression.Arguments[0], conversionContext);
            NestedExpressionResult e1 = NestedExpressionToSQLNode(rowName, expression.Arguments[1], conversionContext);
            return new SQLExpression.BinarySQLNode(negate ? SQLExpression.Operator.NotLike : SQLExpression.Operator.Like, e0.Expr, e1.Expr);
        }

        /// <summary>
        /// Contains needs three arguments and maps to the registered "contains" SQL function; the
        /// shared argument handling in FunctionExpressionToSQLNode decides how the three fill the
        /// function's positions.
        /// </summary>
        private static NestedExpressionResult ContainsExpressionToSQLNode(string rowName, MethodCallExpression expression, bool negate, IExpressionConversionContext conversionContext)
        {
            VerifyArgumentCount("Contains", expression, 3);
            SQLFunction sqlFunction = SQLFunction.GetSQLFunction("contains");

            return FunctionExpressionToSQLNode(rowName, sqlFunction, expression, conversionContext, negate);
        }

        /// <summary>
        /// Between converts the value and both bounds, then appends currency-code equalities so a
        /// range check only holds within one currency.
        /// </summary>
        private static NestedExpressionResult BetweenExpressionToSQLNode(string rowName, MethodCallExpression expression, IExpressionConversionContext conversionContext)
        {
            if (expression.Arguments.Count != 3)
                throw new Exception(S._S("Between requires 3 arguments"));
            NestedExpressionResult e0 = NestedExpressionToSQLNode(rowName, expression.Arguments[0], conversionContext);
            NestedExpressionResult e1 = NestedExpressionToSQLNode(rowName, expression.Arguments[1], conversionContext);
            NestedExpressionResult e2 = NestedExpressionToSQLNode(rowName, expression.Arguments[2], conversionContext);

            SQLExpression.SQLNode betweenNode = new SQLExpression.BetweenSQLNode(e0.Expr, e1.Expr, e2.Expr);

            // require matching currency codes among the currency-valued operands
            if (e0.CurrencyCodeExpr != null)
            {
                // With a currency-valued subject, each bound that has a code adds an equality with
                // the subject's code, and bounds without a code add none. For price between 10 in
                // currency A and 20, only code(price) = A is added.
                if (e1.CurrencyCodeExpr != null)
                {
                    betweenNode = new SQLExpression.BinarySQLNode(
                                  SQLExpression.Operator.And,
                                  betweenNode,
                                  new SQLExpression.BinarySQLNode(
                                      SQLExpression.Operator.Equal,
                                      e0.CurrencyCodeExpr,
                                      e1.CurrencyCodeExpr));
                }

                if (e2.CurrencyCodeExpr != null)
                {
                    betweenNode = new SQLExpression.BinarySQLNode(
                                  SQLExpression.Operator.And,
                                  betweenNode,
                                  new SQLExpression.BinarySQLNode(
                                      SQLExpression.Operator.Equal,
                                      e0.CurrencyCodeExpr,
                                      e2.CurrencyCodeExpr));
                }
            }
            else if (e1.CurrencyCodeExpr != null && e2.CurrencyCodeExpr != null)
            {
                // A subject without a code but with two coded bounds only requires the two bounds
                // to share a currency.
                betweenNode = new SQLExpression.BinarySQLNode(
                              SQLExpression.Operator.And,
                              betweenNode,
                              new SQLExpression.BinarySQLNode(
                                  SQLExpression.Operator.Equal,
                                  e1.CurrencyCodeExpr,
                                  e2.CurrencyCodeExpr));
            }

            // The result is a boolean condition, so no currency code is attached.
            return new NestedExpressionResult(betweenNode);
        }

        /// <summary>
        /// In and NotIn. With two arguments, the value expression is converted and the list is
        /// evaluated now: a string, Int32 or DateTime sequence becomes a literal list, checked in
        /// that order, and a Query becomes a subselect. With three arguments, the first must be the
        /// row parameter and the third must convert to an ArraySQLNode, as a new[] {...}
        /// initializer does.
        /// </summary>
        private static SQLExpression.SQLNode InExpressionToSQLNode(string rowName, MethodCallExpression expression, bool not, IExpressionConversionContext conversionContext)
        {
            if (expression.Arguments.Count < 2)
                throw new Exception(S._S("wrong number of arguments to In or NotIn call"));
            if (expression.Arguments.Count == 2)
            {
                NestedExpressionResult left = NestedExpressionToSQLNode(rowName, expression.Arguments[0], conversionContext);
                // The list argument is evaluated during conversion, so a null list fails at
                // GetType, and a sequence of another element type, such as long, reaches the
                // "incorrect parameters" exception.
                object list = GetExpressionValue(expression.Arguments[1]);

                if (typeof(IEnumerable<string>).IsAssignableFrom(list.GetType()))
                {
                    List<object> ls = ((IEnumerable<String>)list).Cast<object>().ToList();
                    return new SQLExpression.InSQLNode(not, left.Expr, ls);
                }
                else if (typeof(IEnumerable<Int32>).IsAssignableFrom(list.GetType()))
                {
                    List<object> li = ((IEnumerable<Int32>)list).Cast<object>().ToList();
                    return new SQLExpression.InSQLNode(not, left.Expr, li);
                }
                else if (typeof(IEnumerable<DateTime>).IsAssignableFrom(list.GetType()))
                {
                    List<object> ld = ((IEnumerable<DateTime>)list).Cast<object>().ToList();
                    return new SQLExpression.InSQLNode(not, left.Expr, ld);
                }
                else if (list is Query)
                {
                    Query subselectQuery = (Query)list;
                    return new SQLExpression.InSQLNode(not, left.Expr, subselectQuery);
                }
                else
                    throw new Exception(S._S("In/NotIn: incorrect parameters"));
            }
            else if (expression.Arguments.Count == 3)
            {
                VerifyLambdaParameter(rowName, (ParameterExpression)expression.Arguments[0]);
                NestedExpressionResult left = NestedExpressionToSQLNode(rowName, expression.Arguments[1], conversionContext);
                NestedExpressionResult right = NestedExpressionToSQLNode(rowName, expression.Arguments[2], conversionContext);
                return new SQLExpression.InSQLNode(not, left.Expr, (SQLExpression.ArraySQLNode)right.Expr);
            }

            // Four or more arguments reach this exception.
            throw new Exception(S._S("In/NotIn: not implemented yet"));
        }

        /// <summary>
        /// Concat takes exactly two operands and builds a Concat binary node; neither operand's
        /// currency code is kept.
        /// </summary>
        private static NestedExpressionResult ConcatExpressionToSQLNode(string rowName, MethodCallExpression expression, IExpressionConversionContext conversionContext)
        {
            if (expression.Arguments.Count != 2)
                throw new Exception(S._S("wrong number of arguments to Concat function - ought to be 2"));
            NestedExpressionResult left = NestedExpressionToSQLNode(rowName, expression.Arguments[0], conversionContext);
            NestedExpressionResult right = NestedExpressionToSQLNode(rowName, expression.Arguments[1], conversionContext);

            return new NestedExpressionResult(new SQLExpression.BinarySQLNode(SQLExpression.Operator.Concat, left.Expr, right.Expr));
        }

        /// <summary>
        /// Maps a call to a registered SQLFunction. A call with no arguments uses its target object
        /// as the single argument, and a leading row parameter is checked and not counted. The
        /// count left must equal ArgumentCount. Positions are then filled: at ThisArgumentPos the
        /// first argument is used when there is no row parameter, and the others come in order from
        /// Arguments[1]. With ArgumentCount 2 and ThisArgumentPos 1, F(x, y) fills position 0 with
        /// y and position 1 with x.
        /// </summary>
        private static NestedExpressionResult FunctionExpressionToSQLNode(string rowName, SQLFunction sqlFunction, MethodCallExpression expression, IExpressionConversionContext conversionContext, bool negate)
        {
            int args = expression.Arguments.Count;
            bool thisRowParameter = false;
            Expression firstArg;
            // An instance call with no arguments, such as x.Trim(), makes its target the sole
            // argument.
            if (args == 0)
            {
                firstArg = expression.Object;
                args = 1;
            }
            else
            {
                firstArg = expression.Arguments[0];
            }
            if (firstArg.NodeType == ExpressionType.Parameter)
            {
                VerifyLambdaParameter(rowName, (ParameterExpression)firstArg);
                args--;
                thisRowParameter = true;
            }
            // The message reports the raw argument count of the call, not the count adjusted for a
            // row parameter or instance target.
            if (args != sqlFunction.ArgumentCount)
                throw new Exception(S._S("Wrong number of arguments to {0} sql function. expected {1} got {2}.", expression.Method.Name, sqlFunction.ArgumentCount, expression.Arguments.Count));
            List<SQLExpression.SQLNode> arguments = new List<SQLExpression.SQLNode>();
            // Index 0 is consumed either as the skipped row parameter or as the argument placed at
            // ThisArgumentPos, so sequential filling starts at 1. With F(r, a, b) and
            // ArgumentCount 2, positions take Arguments[1] and Arguments[2].
            int nextArg = 1;
            for (int argPos = 0, argCount = sqlFunction.ArgumentCount; argPos < argCount; ++argPos)
            {
                Expression arg;
                if (!thisRowParameter && argPos == sqlFunction.ThisArgumentPos)
                    arg = expression.Arguments.Count > 0 ? expression.Arguments[0] : firstArg;
                else
                {
                    arg = expression.Arguments[nextArg];
                    ++nextArg;
                }
                arguments.Add(NestedExpressionToSQLNode(rowName, arg, conversionContext).Expr);
            }

            SQLExpression.SQLNode retVal = new SQLExpression.FunctionSQLNode(sqlFunction, arguments);
            // Negation wraps the whole function call in Not; function results never carry a
            // currency code.
            if (negate)
                retVal = new SQLExpression.UnarySQLNode(SQLExpression.Operator.Not, retVal);
            return new NestedExpressionResult(retVal);
        }

        /// <summary>
        /// Dispatches on the lower-cased method name. Apart from max, min, sum and avg, the
        /// declaring type is not checked, so a method of any type with one of these names takes the
        /// same path.
        /// </summary>
        private static NestedExpressionResult MethodCallExpressionToSQLNode(string rowName, MethodCallExpression expression, IExpressionConversionContext conversionContext)
        {
            string methodName = expression.Method.Name.ToLowerInvariant();
            switch (methodName)
            {
                // get_item is the name the C# compiler gives an indexer's getter.
                case "get_item":
                    return GetItemExpressionToSQLNode(rowName, expression, conversionContext);
                case "count":
                    return new NestedExpressionResult(CountExpressionToSQLNode(rowName, expression, false, conversionContext));
                case "countdistinct":
                    return new NestedExpressionResult(CountExpressionToSQLNode(rowName, expression, true, conversionContext));
                case "notlike":
                case "like":
                    return new NestedExpressionResult(LikeExpressionToSQLNode(rowName, expression, methodName != "like", conversionContext));
                case "contains":
                case "notcontains":
                    return ContainsExpressionToSQLNode(rowName, expression, methodName != "contains", conversionContext);
                case "in":
                    return new NestedExpressionResult(InExpressionToSQLNode(rowName, expression, false, conversionContext));
                case "notin":
                    return new NestedExpressionResult(InExpressionToSQLNode(rowName, expression, true, conversionContext));
                case "between":
                    return BetweenExpressionToSQLNode(rowName, expression, conversionContext);
                // The user-dependent cases embed a Func<ISessionContext, ...> as the literal's
                // value instead of a resolved value, so nothing about the current user is read
                // during conversion. Both names here map to LoginID.
                case "currentusername":
                case "currentloginid":
                    {
                        Func<ISessionContext, string> func = (context) =>
                        {
                            return context.LoginID();
                        };

                        return new NestedExpressionResult(new SQLExpression.LiteralSQLNode(func));
                    }
                case "currentuserrecid":
                    {
                        // The method group is converted to the same delegate shape as the lambda
                        // above.
                        Func<ISessionContext, string> func = DataLayer.Security.Authorization.GetCurrentUserBusinessObjectID;

                        return new NestedExpressionResult(new SQLExpression.LiteralSQLNode(func));
                    }
                case "currentuserorganizationalunit":
                    {
                        Func<ISessionContext, string> func = DataLayer.Security.Authorization.GetCurrentOrganizationalUnitID;

                        return new NestedExpressionResult(new SQLExpression.LiteralSQLNode(func));
                    }
                case "currentuserteam":
                    {
                        // The team value is converted with ToString when the delegate runs, so a
                        // null value would throw at that point rather than during conversion.
                        Func<ISessionContext, string> func = (context) =>
                        {
                            var val = DataLayer.Security.Authorization.GetCurrentUserObjectAnnotatedField(context, FieldAnnotationKind.Team, FieldAnnotationKind.Team);

                            var valAsString = val.ToString();

                            return valAsString;
                        };

                        return new NestedExpressionResult(new SQLExpression.LiteralSQLNode(func));
                    }
                case "currentuserfield":
                    {
                        // The field name comes from the second argument, is evaluated now and is
                        // captured by the delegate; the first argument is not read.
                        var fieldName = ExpressionConversion.GetExpressionValue(expression.Arguments[1]).ToString();

                        Func<ISessionContext, object> func = (context) =>
                        {
                            var val = DataLayer.Security.Authorization.GetCurrentUserObjectField(context, fieldName);

                            return val;
                        };

                        return new NestedExpressionResult(new SQLExpression.LiteralSQLNode(func));
                    }
                case "concat":
                    return new NestedExpressionResult(ConcatExpressionToSQLNode(rowName, expression, conversionContext).Expr);

                // An empty-string literal, unlike numericempty's null literal, stays an ordinary
                // value in comparisons, while a null literal compared with = or <> becomes IS NULL
                // or IS NOT NULL in BinaryOperatorToSQLNode.
                case "emptystring":
                    return new NestedExpressionResult(new SQLExpression.LiteralSQLNode(""));

                case "numericempty":
                    return new NestedExpressionResult(new SQLExpression.LiteralSQLNode(null));

                case "constrains":
                    // The first argument is not read; the comparison is between the second and
                    // third arguments.
                    Expression p1Expr = expression.Arguments[1];
                    Expression p2Expr = expression.Arguments[2];
                    if (p1Expr.NodeType == ExpressionType.Convert && ((UnaryExpression)p1Expr as UnaryExpression).Operand.NodeType == ExpressionType.Constant
                        && ((((UnaryExpression)p1Expr as UnaryExpression).Operand as ConstantExpression).Value == null))
                        // p1Expr is cast from a constant null; because of the way the C# compiler desugars nullable-typed expressions,
                        // ignore the expression if this happens here
                        return null;
                    // Otherwise, change it to '=' operation.
                    return BinaryOperatorToSQLNode(SQLExpression.Operator.Equal, NestedExpressionToSQLNode(rowName, p1Expr, conversionContext), NestedExpressionToSQLNode(rowName, p2Expr, conversionContext), conversionContext);

                case "isnull":
                    // r.tf["field"].IsNull(): the column IS NULL
                    return new NestedExpressionResult(new SQLExpression.UnarySQLNode(SQLExpression.Operator.IsNull, NestedExpressionToSQLNode(rowName, expression.Object, conversionContext).Expr));
                case "fetchstring":
                    {
                        // the value as text (no expression function of that name carries its SQL): T-SQL's CONVERT to nvarchar
                        SQLFunction sqlFunction = SQLFunction.GetSQLFunction("tostring") ?? new SQLFunction(SQLFunction.CallWithPattern("CONVERT(nvarchar(max),@0)"), 1, 0);
                        return FunctionExpressionToSQLNode(rowName, sqlFunction, expression, conversionContext, false);
                    }
                case "max":
                case "min":
                case "sum":
                case "avg":
                    // Only calls declared on SQLFunctions become aggregates here; same-named
                    // methods of other types, such as LINQ's Max, go to the registered-function
                    // lookup in the default case.
                    if (expression.Method.DeclaringType == typeof(SQLFunctions))
                    {
                        // SQLFunctions.Max(value) (or r.Max(value)) and the like: T-SQL's aggregate of the value
                        var value = NestedExpressionToSQLNode(rowName, expression.Arguments.Last(), conversionContext).Expr;
                        var aggregate = new SQLFunction(SQLFunction.CallToName(methodName.ToUpperInvariant()), 1, -1, true);
                        return new NestedExpressionResult(new SQLExpression.FunctionSQLNode(aggregate, new List<SQLExpression.SQLNode> { value }));
                    }
                    goto default;
                case "substring":
                    {
                        // SQLFunctions.Substring(value, start, length) (or its record form): T-SQL's SUBSTRING(value, start, length)
                        var arguments = expression.Arguments.Where(a => a.NodeType != ExpressionType.Parameter).Select(a => NestedExpressionToSQLNode(rowName, a, conversionContext).Expr).ToList();
                        return new NestedExpressionResult(new SQLExpression.FunctionSQLNode(new SQLFunction(SQLFunction.CallToName("SUBSTRING"), arguments.Count, -1), arguments));
                    }
                case "dateadd":
                case "datepart":
                    {
                        // SQLFunctions.DateAdd(date, part, number) / DatePart(date, part) (or their record forms): the part is a
                        // constant that names T-SQL's date part; DATEADD(part, number, date), DATEPART(part, date)
                        var part = expression.Arguments.First(a => a.Type == typeof(DatePart));
                        var partName = Expression.Lambda(part).Compile().DynamicInvoke().ToString().ToLowerInvariant();
                        var values = expression.Arguments.Where(a => a != part && a.NodeType != ExpressionType.Parameter).ToList();
                        // When the first argument is not the row parameter, the first remaining
                        // value is moved to the end: DateAdd(date, part, number) gives [number,
                        // date] and then DATEADD(month,@0,@1). When it is the row parameter, the
                        // remaining values keep their declared order.
                        if (expression.Arguments[0].NodeType != ExpressionType.Parameter)
                        {
                            values.Add(values[0]);
                            values.RemoveAt(0);
                        }
                        var arguments = values.Select(a => NestedExpressionToSQLNode(rowName, a, conversionContext).Expr).ToList();
                        // The pattern numbers the converted arguments in their final order, for
                        // example DATEPART(day,@0) for a single date argument.
                        var pattern = methodName.ToUpperInvariant() + "(" + partName + string.Concat(arguments.Select((a, i) => ",@" + i)) + ")";
                        return new NestedExpressionResult(new SQLExpression.FunctionSQLNode(new SQLFunction(SQLFunction.CallWithPattern(pattern), arguments.Count, -1), arguments));
                    }
                default:
                    {
                        SQLFunction sqlFunction;
                        // Any other name must be a registered SQL function, or conversion fails
                        // with the method name in the message.
                        if (SQLFunction.TryGet(methodName, out sqlFunction))
                            return FunctionExpressionToSQLNode(rowName, sqlFunction, expression, conversionContext, false);
                        else
                            throw new Exception(S._S("Unknown or unimplemented function in expression: {0}.", methodName));
                    }
            }
        }

        /// <summary>
        /// One flat filter entry: LeftPart is a field name, qualified as "table.field" for
        /// two-subscript indexers; ComparisonOperator is a lower-cased method name or an
        /// ExpressionType name such as "Equal"; RightPart is the evaluated value;
        /// ConjunctionOperator is an ExpressionType name taken from the enclosing binary node.
        /// </summary>
        public class ValidatorWhereExpression
        {
            public string LeftPart;
            public string ComparisonOperator;
            public object RightPart;
            public string ConjunctionOperator;
        }


        /// <summary>
        /// A second, independent reading of filter lambdas that produces no SQL: the leaves are
        /// resolved by ResolveExpression into field names and values, and the tree is flattened
        /// either into ValidatorWhereExpression entries or into a field-to-value dictionary.
        /// </summary>
        public static class ValidatorExpression
        {
            public static IList<ValidatorWhereExpression> ExpressionFilterListValues(
                Expression whereExpression)
            {
                // A non-lambda argument fails this cast. Lambda is passed as the parent type, so
                // the top level's conjunction for dictionary entries falls back to the node's own
                // type.
                var lambda = (LambdaExpression)whereExpression;
                return ExpressiontoDictionary(lambda.Body, lambda.NodeType);
            }

            /// <summary>
            /// Walks a tree of binary nodes. A binary left side is recursed with this node's type
            /// as the parent, and a binary right side with the outer parent type. Leaf sides go
            /// through ResolveExpression: dictionary results from In, NotIn and Like expand into
            /// one entry per pair, and otherwise the left leaf gives LeftPart and the right leaf
            /// RightPart of one entry. For r =&gt; r.tf["A"] == 1 the entry is LeftPart "A",
            /// ComparisonOperator "Equal", RightPart 1.
            /// </summary>
            public static List<ValidatorWhereExpression> ExpressiontoDictionary(
                Expression expression, ExpressionType parentNodeType)
            {
                List<ValidatorWhereExpression> expressionWrap = new List<ValidatorWhereExpression>();
                ValidatorWhereExpression itemExpressionWrap = new ValidatorWhereExpression();
                BinaryExpression leftToRight = expression as BinaryExpression;

                if (leftToRight != null)
                {
                    BinaryExpression left = leftToRight.Left as BinaryExpression;
                    BinaryExpression right = leftToRight.Right as BinaryExpression;
                    if (left != null)
                    {
                        expressionWrap = ExpressiontoDictionary(left,
                            leftToRight.NodeType);
                    }
                    else
                    {
                        // The conjunction of a leaf entry comes from the parent node, for example
                        // "AndAlso" for each side of an && chain reached by recursion.
                        itemExpressionWrap.ConjunctionOperator =
                            parentNodeType.ToString();
                        string functionName;
                        var expressionValue =
                            ResolveExpression(leftToRight.Left, out functionName);
                        var dictionary =
                            expressionValue as Dictionary<string, object>;
                        if (dictionary != null)
                        {
                            // For expanded entries the conjunction is this node's type when the
                            // parent is the lambda itself, and otherwise the parent's type.
                            expressionWrap.AddRange(dictionary.Select(
                                item => new ValidatorWhereExpression
                                {
                                    LeftPart = item.Key,
                                    RightPart = item.Value,
                                    ComparisonOperator = functionName,
                                    ConjunctionOperator =
                                        parentNodeType == ExpressionType.Lambda
                                            ? leftToRight.NodeType.ToString()
                                            : parentNodeType.ToString(),
                                }));
                        }
                        else
                        {
                            // A non-dictionary left value must be a string or null, or the cast
                            // throws. The operator is the resolved method name when one survives,
                            // which get_item clears, and otherwise this node's type, such as
                            // "GreaterThan".
                            itemExpressionWrap.LeftPart = (string)expressionValue;
                            itemExpressionWrap.ComparisonOperator =
                                !string.IsNullOrEmpty(functionName)
                                    ? functionName
                                    : expression.NodeType.ToString();
                        }
                    }

                    if (right != null)
                    {
                        // Right-side results are appended after the left-side ones, so entries
                        // follow the source order from left to right.
                        var baseList = ExpressiontoDictionary(right,
                            parentNodeType);
                        expressionWrap = expressionWrap.Concat(baseList).ToList();
                    }
                    else
                    {
                        string functionName;
                        var expressionValue =
                            ResolveExpression(leftToRight.Right, out functionName);
                        var dictionary =
                            expressionValue as Dictionary<string, object>;
                        if (dictionary != null)
                        {
                            expressionWrap.AddRange(dictionary.Select(
                                item => new ValidatorWhereExpression
                                {
                                    LeftPart = item.Key,
                                    RightPart = item.Value,
                                    ComparisonOperator = functionName,
                                }));
                        }
                        else
                        {
                            // The right leaf's evaluated value completes the entry whose LeftPart
                            // was set from the left leaf.
                            itemExpressionWrap.RightPart = expressionValue;
                        }
                    }

                    // An entry without a LeftPart is dropped, for example when the left side was
                    // expanded from a dictionary or resolved to null.
                    if (!string.IsNullOrEmpty(itemExpressionWrap.LeftPart))
                        expressionWrap.Add(itemExpressionWrap);
                }
                else
                {
                    // A body that is not a binary node, such as a single In(...) call, only yields
                    // entries when it resolves to a dictionary; any other leaf gives an empty
                    // list.
                    string functionName;
                    var expressionValue = ResolveExpression(expression,
                        out functionName)
                        as Dictionary<string, object>;
                    if (expressionValue != null)
                    {
                        expressionWrap.AddRange(expressionValue.Select(
                            item => new ValidatorWhereExpression
                            {
                                LeftPart = item.Key,
                                RightPart = item.Value,
                                ComparisonOperator = functionName,
                            }));
                    }
                }
                return expressionWrap;
            }

            /// <summary>
            /// Strips everything up to and including the first '.' from each key: "Table.Field"
            /// becomes "Field" and "A.B.C" becomes "B.C". Two keys that strip to the same name,
            /// such as "T1.X" and "T2.X", make Add throw. A null dictionary gives an empty one.
            /// </summary>
            public static Dictionary<string, object> RenameKey(
                Dictionary<string, object> dictionary)
            {
                Dictionary<string, object> keyValuePairs =
                    new Dictionary<string, object>();
                if (dictionary == null)
                    return keyValuePairs;

                foreach (string key in dictionary.Keys.ToArray())
                {
                    var prefCount = key.IndexOf('.') + 1;
                    string newkeyName = key;
                    if (prefCount > 0)
                    {
                        newkeyName = key.Substring(prefCount, key.Length -
                                                   prefCount);
                    }
                    keyValuePairs.Add(newkeyName, dictionary[key]);
                }
                return keyValuePairs;
            }

            /// <summary>
            /// Applies the same first-dot stripping to each entry's LeftPart and copies the other
            /// fields into new entries, leaving the input list unchanged. Duplicate names are
            /// allowed here, and an entry with a null LeftPart fails at IndexOf.
            /// </summary>
            public static List<ValidatorWhereExpression> RenameKey(
                IList<ValidatorWhereExpression> vwList)
            {
                var result = new List<ValidatorWhereExpression>();
                if (vwList == null)
                    return result;

                foreach (var vw in vwList)
                {
                    var prefCount = vw.LeftPart.IndexOf('.') + 1;
                    string newkeyName = vw.LeftPart;
                    if (prefCount > 0)
                    {
                        newkeyName = vw.LeftPart.Substring(prefCount,
                            vw.LeftPart.Length - prefCount);
                    }
                    result.Add(new ValidatorWhereExpression
                    {
                        ComparisonOperator = vw.ComparisonOperator,
                        ConjunctionOperator = vw.ConjunctionOperator,
                        LeftPart = newkeyName,
                        RightPart = vw.RightPart
                    });
                }
                return result;
            }

            /// <summary>
            /// Looks up one key in the dictionary form of the expression and returns null when the
            /// key is absent. Keys are matched exactly as produced, for example "T.Name" for a
            /// two-subscript indexer.
            /// </summary>
            public static object GetExpressionKeyValue(string key,
                Expression expression)
            {
                if (expression == null)
                    return null;
                object outobj;
                var parentDic = ExpressiontoDictionary(expression);
                parentDic.TryGetValue(key, out outobj);
                return outobj;
            }

            /// <summary>
            /// Overload for callers that do not need the function name.
            /// </summary>
            static object ResolveExpression(Expression expression)
            {
                string operatorString;
                return ResolveExpression(expression, out operatorString);
            }

            /// <summary>
            /// Resolves a leaf into a field-name string, a value, or a single-entry dictionary from
            /// field name to value. functionName is the lower-cased method name for calls, cleared
            /// for indexers, and empty for every other node type.
            /// </summary>
            static object ResolveExpression(Expression expression, out string functionName)
            {
                object retObj = null;
                functionName = "";
                if (expression.NodeType == ExpressionType.Call)
                {
                    MethodCallExpression methodCall = (MethodCallExpression)expression;
                    functionName = methodCall.Method.Name.ToLower();
                    switch (functionName)
                    {
                        case "in":
                        case "notin":
                            {
                                // The first argument must itself be a call, an indexer whose first
                                // argument evaluates to the field name; the second argument, with
                                // any conversion stripped, evaluates to the list, giving for
                                // example {"Status": list}.
                                string objectName = (string)
                                    GetExpressionValue(((MethodCallExpression)methodCall.Arguments[0]).Arguments[0]);

                                Expression expr = methodCall.Arguments[1];
                                object fieldName;
                                if (expr.NodeType == ExpressionType.Convert || expr.NodeType == ExpressionType.ConvertChecked)
                                    fieldName = GetExpressionValue(((UnaryExpression)expr).Operand);
                                else
                                    fieldName = GetExpressionValue(expr);

                                retObj = new Dictionary<string, object>() { { objectName, fieldName } };

                                return retObj;
                            }
                        // For an indexer with two arguments, a table and a string field give
                        // "table.field", with an ObjectTable turned into its TableKey, so
                        // r.of[tbl, "Name"] with key "T" gives "T.Name". A one-argument indexer
                        // returns its string, or a QueryField's GetQueryName.
                        case "get_item":
                            {
                                // Clearing the name makes the caller use the binary node's type,
                                // such as "Equal", as the operator.
                                functionName = "";

                                retObj = GetExpressionValue(methodCall.Arguments[0]);
                                if (methodCall.Arguments.Count == 2)
                                {
                                    string objectName = retObj is ObjectTable
                                        ? ((ObjectTable)retObj).TableKey
                                        : (string)retObj;
                                    object fieldName = GetExpressionValue(methodCall.Arguments[1]);
                                    if (fieldName is string)
                                        return objectName + "." + (string)fieldName;
                                }
                                // A second subscript that does not evaluate to a string ends here
                                // with an ArgumentException.
                                if (methodCall.Arguments.Count > 1)
                                    throw new ArgumentException();

                                return retObj is QueryField
                                    ? ((QueryField)retObj).GetQueryName()
                                    : (string)retObj;
                            }
                        case "like":
                            {
                                // The pattern argument must be a UnaryExpression, such as the
                                // conversion the compiler wraps around it, or the cast fails; the
                                // result maps the field name to the pattern.
                                string objectName =
                                    (string)GetExpressionValue(((MethodCallExpression)methodCall.Arguments[0]).Arguments[0]);
                                object status = GetExpressionValue(((UnaryExpression)methodCall.Arguments[1]).Operand);

                                retObj = new Dictionary<string, object>() { { objectName, status } };
                                return retObj;
                            }
                        default:
                            // Any other call resolves to its first argument's value when that is a
                            // string, and to null otherwise, while functionName keeps the method
                            // name; a call with no arguments fails on the index.
                            retObj = GetArgumentExpressionValues(methodCall.Arguments)[0]
                                as string;
                            break;
                    }
                }
                else if (expression.NodeType == ExpressionType.MemberAccess)
                {
                    // Member values, such as captured variables, are read during this call by
                    // walking the member chain.
                    retObj = ExpressionConversion.GetMemberExpressionValue((MemberExpression)expression);
                }
                else if (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.ConvertChecked)
                {
                    string operatorString;
                    // Conversions are unwrapped, and the inner call's name is discarded, so
                    // functionName stays empty for a converted call.
                    retObj = ResolveExpression(((UnaryExpression)expression).Operand, out operatorString);
                }
                else if (expression.NodeType == ExpressionType.Constant)
                {
                    retObj = ((ConstantExpression)expression).Value;
                }
                return retObj;
            }

            /// <summary>
            /// Dictionary form of the same walk: keys are field names, no operators are recorded,
            /// and on duplicate keys the first value wins. For A == 1 &amp;&amp; A == 2 the left
            /// recursion gives {A: 1}, and merging the right {A: 2} keeps {A: 1}.
            /// </summary>
            public static Dictionary<string, object> ExpressiontoDictionary(
                Expression expression)
            {
                Dictionary<string, object> expressionWrap =
                    new Dictionary<string, object>();
                BinaryExpression leftToRight = expression as BinaryExpression;

                if (leftToRight != null)
                {
                    BinaryExpression left = leftToRight.Left as BinaryExpression;
                    BinaryExpression right = leftToRight.Right as BinaryExpression;
                    string leftPart = "";
                    object rightPart = null;
                    if (left != null)
                    {
                        expressionWrap = ExpressiontoDictionary(leftToRight.Left);
                    }
                    else
                    {
                        var expressionValue = ResolveExpression(leftToRight.Left);
                        var dictionary =
                            expressionValue as Dictionary<string, object>;
                        if (dictionary != null)
                        {
                            // Concat, then GroupBy with First, merges without throwing on
                            // duplicates and keeps the value met first.
                            expressionWrap = expressionWrap.Concat(dictionary)
                                .GroupBy(d => d.Key)
                                .ToDictionary(d => d.Key, d => d.First().Value);
                        }
                        else
                        {
                            leftPart = (string)expressionValue;
                        }
                    }

                    if (right != null)
                    {
                        Dictionary<string, object> baseList =
                            ExpressiontoDictionary(leftToRight.Right);
                        expressionWrap = expressionWrap.Concat(baseList)
                            .GroupBy(d => d.Key)
                            .ToDictionary(d => d.Key, d => d.First().Value);
                    }
                    else
                    {
                        var expressionValue = ResolveExpression(leftToRight.Right);
                        var dictionary =
                            expressionValue as Dictionary<string, object>;
                        if (dictionary != null)
                        {
                            expressionWrap = expressionWrap.Concat(dictionary)
                                .GroupBy(d => d.Key)
                                .ToDictionary(d => d.Key, d => d.First().Value);
                        }
                        else
                        {
                            rightPart = expressionValue;
                        }
                    }
                    // A leaf pair is added only when it has a key that is not already present, so
                    // an earlier entry is never overwritten.
                    if (!string.IsNullOrEmpty(leftPart)
                        && !expressionWrap.ContainsKey(leftPart))
                        expressionWrap.Add(leftPart, rightPart);
                }
                else
                {
                    // As in the list form, a non-binary body contributes only when it resolves to
                    // a dictionary.
                    var expressionValue = ResolveExpression(expression)
                        as Dictionary<string, object>;
                    if (expressionValue != null)
                    {
                        expressionWrap = expressionWrap.Concat(expressionValue)
                            .GroupBy(d => d.Key)
                            .ToDictionary(d => d.Key, d => d.First().Value);
                    }
                }
                return expressionWrap;
            }
        }

        /// <summary>
        /// Checked and unchecked arithmetic map to the same operator. The non-short-circuit And and
        /// Or become bitwise operators, while AndAlso and OrElse become the logical ones, and ??
        /// (Coalesce) maps to Constrains. Binary node types not listed, such as Power or
        /// ArrayIndex, fall through the dispatcher to its unsupported-type exception.
        /// </summary>
        static Dictionary<ExpressionType, SQLExpression.Operator> binaryOpMap = new Dictionary<ExpressionType, SQLExpression.Operator>()
        {
            { ExpressionType.Add, SQLExpression.Operator.Add },
            { ExpressionType.AddChecked, SQLExpression.Operator.Add },
            { ExpressionType.Subtract, SQLExpression.Operator.Sub },
            { ExpressionType.SubtractChecked, SQLExpression.Operator.Sub },
            { ExpressionType.Multiply, SQLExpression.Operator.Mul },
            { ExpressionType.MultiplyChecked, SQLExpression.Operator.Mul },
            { ExpressionType.Divide, SQLExpression.Operator.Div },
            { ExpressionType.Modulo, SQLExpression.Operator.Mod },
            { ExpressionType.And, SQLExpression.Operator.BitwiseAnd },
            { ExpressionType.AndAlso, SQLExpression.Operator.And },
            { ExpressionType.Or, SQLExpression.Operator.BitwiseOr },
            { ExpressionType.OrElse, SQLExpression.Operator.Or },
            { ExpressionType.ExclusiveOr, SQLExpression.Operator.BitwiseXor },
            { ExpressionType.LessThan, SQLExpression.Operator.Less },
            { ExpressionType.LessThanOrEqual, SQLExpression.Operator.LessOrEqual },
            { ExpressionType.GreaterThan, SQLExpression.Operator.Greater },
            { ExpressionType.GreaterThanOrEqual, SQLExpression.Operator.GreaterOrEqual },
            { ExpressionType.Equal, SQLExpression.Operator.Equal },
            { ExpressionType.NotEqual, SQLExpression.Operator.NotEqual },
            { ExpressionType.Coalesce, SQLExpression.Operator.Constrains },
            { ExpressionType.LeftShift, SQLExpression.Operator.LeftShift },
            { ExpressionType.RightShift, SQLExpression.Operator.RightShift },
        };

        /// <summary>
        /// Negate and NegateChecked both become UnaryMinus, the only unary operator that keeps a
        /// currency code; unary node types not listed, such as TypeAs or Quote, end at the
        /// dispatcher's exception.
        /// </summary>
        static Dictionary<ExpressionType, SQLExpression.Operator> unaryOpMap = new Dictionary<ExpressionType, SQLExpression.Operator>()
        {
            { ExpressionType.Negate, SQLExpression.Operator.UnaryMinus },
            { ExpressionType.NegateChecked, SQLExpression.Operator.UnaryMinus },
            { ExpressionType.Not, SQLExpression.Operator.Not },
            { ExpressionType.OnesComplement, SQLExpression.Operator.Complement },
        };

        private static void VerifyLambdaParameter(string rowName, ParameterExpression parameter)
        {
            // Only the name is compared, not the parameter's identity or type, so any parameter
            // with the current row name passes.
            if (parameter.Name != rowName)
                throw new Exception(S._S("Unknown object name before [] in an expression: {0}.", parameter.Name));
        }

        /// <summary>
        /// Accepts any of the listed counts; for example, Like passes the single count 2 and
        /// Contains passes 3.
        /// </summary>
        private static void VerifyArgumentCount(string methodName, MethodCallExpression expression, params int[] counts)
        {
            int c = expression.Arguments.Count;
            if (!counts.Contains(c))
                throw new Exception(S._S("Unsupported number of parateters for {0} method call expression: {1}.", methodName, c));
        }

        /// <summary>
        /// Evaluates every argument during conversion; none is translated to SQL.
        /// </summary>
        internal static object[] GetArgumentExpressionValues(ICollection<Expression> arguments)
        {
            return arguments.Select(GetExpressionValue).ToArray();
        }

        /// <summary>
        /// Constants are read directly and member accesses through reflection. Anything else is
        /// wrapped in a parameterless lambda, compiled and invoked on each call, so an expression
        /// that uses a lambda parameter not bound inside it cannot be evaluated this way.
        /// </summary>
        internal static object GetExpressionValue(Expression e)
        {
            object v = null;
            if (e.NodeType == ExpressionType.Constant)
            {
                v = ((ConstantExpression)e).Value;
            }
            else if (e.NodeType == ExpressionType.MemberAccess)
            {
                Type t = ((MemberExpression)e).Type;
                v = GetMemberExpressionValue((MemberExpression)e);
            }
            else
            {
                v = Expression.Lambda(e).Compile().DynamicInvoke();
            }
            return v;
        }

        /// <summary>
        /// Walks a member chain by reflection. A constant target, such as a closure object, is read
        /// directly; a member target is resolved recursively; a null target means a static member,
        /// read with a null instance. Any other target is compiled and invoked as a whole. For
        /// obj.A.B captured in a lambda, A is read from the closure's obj, then B from A.
        /// </summary>
        internal static object GetMemberExpressionValue(MemberExpression expression)
        {
            object retVal = null;
            if (expression.Expression != null)
            {
                if (expression.Expression.NodeType == ExpressionType.Constant)
                {
                    retVal = ((ConstantExpression)expression.Expression).Value;
                }
                else if (expression.Expression.NodeType == ExpressionType.MemberAccess)
                {
                    retVal = GetMemberExpressionValue((MemberExpression)expression.Expression);
                }
                else
                {
                    return Expression.Lambda(expression).Compile().DynamicInvoke();
                }
            }
            object val;
            if (expression.Member.MemberType == MemberTypes.Field)
            {
                Type t = ((FieldInfo)expression.Member).FieldType;
                // If an intermediate value in the chain is null and the member is an instance
                // field, GetValue with a null target throws here.
                val = ((FieldInfo)expression.Member).GetValue(retVal);
            }
            else if (expression.Member.MemberType == MemberTypes.Property)
            {
                try
                {
                    Type t = ((PropertyInfo)expression.Member).PropertyType;
                    val = ((PropertyInfo)expression.Member).GetValue(retVal, null);
                }
                catch (TargetParameterCountException)
                {
                    throw new Exception(S._S("Query expression: members with index parameters are not supported. member name:{0}", expression.Member.Name));
                }
            }
            else
            {
                // Members other than fields and properties, such as methods or events, are
                // rejected.
                throw new Exception(S._S("Query expression: unsupported member type in expression: {0} member name: {1}", expression.Member.MemberType, expression.Member.Name));
            }
            return val;
        }
    }
}
