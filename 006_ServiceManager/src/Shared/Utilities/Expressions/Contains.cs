/*
 * Turns a selector expression and a set of values into the predicate item =>
 * values.Contains(selector(item)), an IN-style filter usable as an expression tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ServiceManager.Shared.Utilities.Expressions
{
    public static class Contains
    {
        public static Expression<Func<TItem, bool>> In<TItem, TValue>(Expression<Func<TItem, TValue>> selector, IEnumerable<TValue> values)
        {
            if (selector == null)
            {
                throw new ArgumentNullException("selector");
            }

            // The values are copied into a list once, when the expression is built, and a null
            // sequence becomes an empty list, so that predicate is false for every item.
            var list = Expression.Constant((values ?? Enumerable.Empty<TValue>()).ToList());
            var contains = Expression.Call(typeof(Enumerable), "Contains", new[] { typeof(TValue) }, list, selector.Body);
            // Reuses the selector's own parameter so the body stays bound to it.
            return Expression.Lambda<Func<TItem, bool>>(contains, selector.Parameters);
        }
    }
}
