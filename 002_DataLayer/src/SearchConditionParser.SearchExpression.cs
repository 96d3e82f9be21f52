/*
 * Turns one advanced search condition into a LINQ expression tree over a single record field,
 * choosing the expression's shape from the condition's operator string. Interval and full-text
 * operators go to builders in the other part of this class. List, null, contains and comparison
 * operators are built here against the left field expression converted to DataValue. Callers
 * identify the left field either by a field reference string or by a QueryField. A value
 * expression is accepted only with interval operators, and full-text conditions never check for
 * one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace DataLayer
{
    public partial class SearchConditionParser
    {
        private static Expression GetSearchExpression(AdvancedSearchCondition c, string tableKey, ISessionContext context,
            string leftFieldRef, Expression leftExpr, QueryField leftField)
        {
            // An empty or null operator is treated as plain equality.
            string op = string.IsNullOrEmpty(c.Condition) ? "=" : c.Condition;
            switch (op)
            {
                case "[]":
                case "][":
                case "]":
                case "!]":
                case "[":
                case "![":
                    // An interval operator without a value expression falls out of this switch and
                    // ends at the unsupported-operator exception below.
                    if (c.FieldValueExp != null)
                        return BuildIntervalExpression(leftFieldRef ?? c.FieldName, op, c.FieldValueExp, tableKey, c.OtherTableKey, context);
                    break;
                case "{}":
                case "{{}}":
                    return BuildFullTextSearchExpression(c, tableKey, leftFieldRef, leftField, context);
            }

            // From here on the right side must be a literal FieldValue, because expression values
            // are only understood by the interval builder.
            if (c.FieldValueExp != null)
                throw new SearchConditionException(S._E("The expression '{0}' is not supported in the specified search condition.", c.FieldValueExp.Source));

            // Every later operator compares the field as a DataValue, so the conversion is done
            // once and shared.
            var dataValue = Expression.Convert(leftExpr, typeof(DataValue));
            switch (op)
            {
                case "()":
                case "!()":
                    {
                        // A null FieldValue yields a single empty string, so "()" then matches
                        // only that value.
                        IEnumerable<string> values = ParseListValues(c.FieldValue, c.FieldName);
                        var inMethod = typeof(SQLFunctions).GetMethod(nameof(SQLFunctions.In), new[] { typeof(DataValue), typeof(IEnumerable<string>) });
                        Expression inExp = Expression.Call(inMethod, dataValue, Expression.Constant(values, typeof(IEnumerable<string>)));
                        // "!()" is the negated IN over the same list.
                        return op == "!()" ? Expression.Not(inExp) : inExp;
                    }
                case "0":
                    return Expression.Equal(dataValue, Expression.Constant(null, typeof(DataValue)));
                case "!0":
                    return Expression.NotEqual(dataValue, Expression.Constant(null, typeof(DataValue)));
                case "->":
                    // The value is wrapped as "%value%" for a substring match. "[" and "_" are
                    // escaped, but "%" is left as is and still acts as a wildcard, so "a_b"
                    // becomes "%a[_]b%".
                    return BuildLikeExpression(tableKey, leftFieldRef, leftField, "%" + EscapeLikeWildcards(ValueToString(c.FieldValue)) + "%");
            }

            ExpressionType type;
            switch (op)
            {
                case "=": type = ExpressionType.Equal; break;
                case "!=":
                case "<>": type = ExpressionType.NotEqual; break;
                case "<": type = ExpressionType.LessThan; break;
                case "<=": type = ExpressionType.LessThanOrEqual; break;
                case ">": type = ExpressionType.GreaterThan; break;
                case ">=": type = ExpressionType.GreaterThanOrEqual; break;
                default:
                    throw new SearchConditionException(S._E("The search condition operator '{0}' is not supported.", op));
            }

            // A DataValue is used unchanged. Any other value becomes an invariant-culture string
            // that is converted to DataValue, so 3.5 is always "3.5" whatever the session culture.
            Expression right = c.FieldValue is DataValue value
                ? (Expression)Expression.Constant(value, typeof(DataValue))
                : Expression.Convert(Expression.Constant(ValueToString(c.FieldValue), typeof(string)), typeof(DataValue));
            Expression comparison = Expression.MakeBinary(type, dataValue, right);
            // "!=" also takes the records whose field is empty, as a condition's NotEqual does (ValidationListConditionToExpressionMetaData)
            return type == ExpressionType.NotEqual
                ? Expression.OrElse(comparison, Expression.Equal(dataValue, Expression.Constant(null, typeof(DataValue))))
                : comparison;
        }

        /// <summary>
        /// Returns null for a null value and uses the invariant culture, so numbers and dates
        /// format the same on every server.
        /// </summary>
        private static string ValueToString(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
