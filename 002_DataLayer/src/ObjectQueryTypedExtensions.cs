/*
 * Lets callers pass group-by and order-by lambdas that return any DataValue subtype by rewriting
 * them into Expression<Func<Record, DataValue>> before handing them to the query.
 */
using System;
using System.Linq.Expressions;

namespace DataLayer
{
    public static class ObjectQueryTypedExtensions
    {
        public static void AddGroupBy<TValue>(this ObjectQuery query, Expression<Func<Record, TValue>> expression) where TValue : DataValue
        {
            query.AddGroupBy(ToDataValueExpression(expression));
        }

        public static void AddOrderBy<TValue>(this ObjectQuery query, Expression<Func<Record, TValue>> expression, MetaDataDefinition.OrderByDirection dir, bool localizeFieldNames) where TValue : DataValue
        {
            query.AddOrderBy(ToDataValueExpression(expression), dir, localizeFieldNames);
        }

        private static Expression<Func<Record, DataValue>> ToDataValueExpression<TValue>(Expression<Func<Record, TValue>> expression) where TValue : DataValue
        {
            var typed = expression as Expression<Func<Record, DataValue>>;
            // A lambda already of that exact type is reused; any other gets its body wrapped in a
            // Convert to DataValue over the same parameter, so the selected value is unchanged.
            return typed ?? Expression.Lambda<Func<Record, DataValue>>(Expression.Convert(expression.Body, typeof(DataValue)), expression.Parameters);
        }
    }
}
