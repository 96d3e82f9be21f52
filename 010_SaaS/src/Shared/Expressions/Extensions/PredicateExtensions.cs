/*
 * Combines two predicate expression trees with AndAlso or OrElse into one lambda, so the result
 * stays an expression tree instead of an invoked delegate. Each lambda has its own
 * ParameterExpression, so the right lambda's parameter is rewritten to the left one's before the
 * bodies are merged; a body that still referred to the other lambda's parameter could not be
 * bound.
 */
using System;
using System.Linq.Expressions;

namespace SaaS.Shared.Expressions.Extensions
{
    public static class PredicateExtensions
    {
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            return Combine(left, right, Expression.AndAlso);
        }

        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            return Combine(left, right, Expression.OrElse);
        }

        private static Expression<Func<T, bool>> Combine<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right, Func<Expression, Expression, BinaryExpression> merge)
        {
            // A null side acts as no condition, so a predicate can be built up starting from null.
            if (left == null)
                return right;
            if (right == null)
                return left;

            var parameter = left.Parameters[0];
            var rightBody = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(merge(left.Body, rightBody), parameter);
        }

        private sealed class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly ParameterExpression _to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                _from = from;
                _to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                // Only the exact parameter instance is swapped; any other parameter is visited as
                // usual and left unchanged.
                return node == _from ? _to : base.VisitParameter(node);
            }
        }
    }
}
