/*
 * When a LINQ operator is called on a LinqQuery, the expression it hands over has a constant
 * LinqQuery as its root. Every entry point first rewrites that root and then either wraps the
 * rewritten tree in an EnumerableQuery, so that later operators evaluate in memory, or compiles it
 * into a lambda and invokes it at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DataLayer.QueryProvider
{
    /// <summary>
    /// Runs LINQ operators over the records an <see cref="ObjectQuery"/> returns: the query roots are replaced by the
    /// query's results and the rest of the expression is evaluated in memory.
    /// </summary>
    public class ObjectQueryProvider : IQueryProvider
    {
        public IQueryable CreateQuery(Expression expression)
        {
            var elementType = GetElementType(expression.Type);
            // The non-generic path must build EnumerableQuery<T> through reflection, using the
            // element type read from the expression's type.
            return (IQueryable)Activator.CreateInstance(typeof(EnumerableQuery<>).MakeGenericType(elementType), Rewrite(expression));
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new EnumerableQuery<TElement>(Rewrite(expression));
        }

        public object Execute(Expression expression)
        {
            // DynamicInvoke returns the result boxed, whatever its type.
            return Expression.Lambda(Rewrite(expression)).Compile().DynamicInvoke();
        }

        public TResult Execute<TResult>(Expression expression)
        {
            // The Convert is there so that a body of another static type, for example int from
            // Count when TResult is object, still fits Func<TResult>.
            return Expression.Lambda<Func<TResult>>(Expression.Convert(Rewrite(expression), typeof(TResult))).Compile()();
        }

        private static Expression Rewrite(Expression expression)
        {
            return new RootReplacer().Visit(expression);
        }

        private static Type GetElementType(Type sequenceType)
        {
            // Example: IEnumerable<Record> is used as is; IQueryable<Record> is found among its
            // interfaces; either gives Record. A type that is not a sequence, such as int, is
            // returned unchanged.
            var enumerable = sequenceType.IsGenericType && sequenceType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? sequenceType
                : sequenceType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable == null ? sequenceType : enumerable.GetGenericArguments()[0];
        }

        private class RootReplacer : ExpressionVisitor
        {
            protected override Expression VisitConstant(ConstantExpression node)
            {
                var root = node.Value as LinqQuery;
                if (root == null)
                    return base.VisitConstant(node);
                // The constant is declared as IQueryable<Record> so that the Queryable operator
                // calls that took the root still type-check after the swap.
                return Expression.Constant(root.Query.AsQueryable(), typeof(IQueryable<Record>));
            }
        }
    }
}
