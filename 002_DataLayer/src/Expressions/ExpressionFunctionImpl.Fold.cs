/*
 * Evaluates a fold's value expression against one record, after an optional filter expression has
 * accepted that record. A missing record, a filter that does not match, or a missing value
 * expression each make the result null. A query row is wrapped in a new QueryFieldResolver that
 * reuses the previous resolver's table key, so that resolver must itself be a QueryFieldResolver.
 * The id-based IsFilterMatch overload fetches the record through the context's RecordResolver
 * before testing it.
 */
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Expressions
{
    public static partial class ExpressionFunctionImpl
    {
        private static object EvaluateFoldExpression(IExpressionMetaData expression, IExpressionMetaData filter,
            Record row, IFieldResolver previousResolver, ExpressionEvalContext ec)
        {
            var queryResolver = previousResolver as QueryFieldResolver;
            if (queryResolver == null)
            {
                throw new ArgumentException("A query field resolver is required to evaluate a fold expression on a query row.", nameof(previousResolver));
            }

            // The new resolver also goes on as previousResolver, although the evaluating overload
            // does not read that argument.
            return EvaluateFoldExpression(expression, filter, new QueryFieldResolver(row, queryResolver.TableKey), previousResolver, ec);
        }

        private static object EvaluateFoldExpression(IExpressionMetaData expression, IExpressionMetaData filter,
            IFieldResolver record, IFieldResolver previousResolver, ExpressionEvalContext ec)
        {
            if (record == null)
            {
                return null;
            }

            if (filter != null && !IsFilterMatch(record, filter, ec))
            {
                return null;
            }

            if (expression == null)
            {
                return null;
            }

            return ExpressionEvalContext.GetValue(expression, record, null, ec.SessionContext, ec.Connection);
        }

        private static bool IsFilterMatch(ExpressionEvalContext ec, string recId, IExpressionMetaData filter)
        {
            if (filter == null)
            {
                return true;
            }

            var record = ec.RecordResolver.GetRecord(recId);
            return record != null && IsFilterMatch(record, filter, ec);
        }

        private static bool IsFilterMatch(IFieldResolver record, IExpressionMetaData filter, ExpressionEvalContext ec)
        {
            var match = ExpressionEvalContext.GetValue(filter, record, null, ec.SessionContext, ec.Connection);
            // A null filter result means no match. Any other value goes through Convert.ToBoolean,
            // so a value it cannot convert throws instead of returning false.
            return match != null && Convert.ToBoolean(match);
        }
    }
}
