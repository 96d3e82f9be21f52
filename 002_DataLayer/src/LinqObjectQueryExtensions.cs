/*
 * Adds field projection to dictionary-shaped queries without running anything locally: each Select
 * overload appends a call to itself, with its field argument as a constant, to the source
 * expression tree and returns a query from the same provider, which must interpret that call.
 * Selectors.Fields always throws, so it is usable only inside expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DataLayer
{
    public static class LinqObjectQueryExtensions
    {
        public static IQueryable<IDictionary<string, object>> Select(this IQueryable<IDictionary<string, object>> q, params string[] fields)
        {
            Expression src = q.Expression;
            // GetMethod with these exact parameter types selects this string-array overload, so
            // the recorded node names it rather than the dictionary form.
            var method = System.Linq.Expressions.Expression.Call(typeof(LinqObjectQueryExtensions).GetMethod("Select", new Type[] { typeof(IQueryable<IDictionary<string, object>>), typeof(string[]) }), src, Expression.Constant(fields));
            return q.Provider.CreateQuery<IDictionary<string, object>>(method);
        }
        public static IQueryable<IDictionary<string, object>> Select(this IQueryable<IDictionary<string, object>> q, IDictionary<string, object> fields)
        {
            Expression src = q.Expression;
            // The constant node holds the given dictionary object itself rather than a list of
            // names.
            var method = System.Linq.Expressions.Expression.Call(typeof(LinqObjectQueryExtensions).GetMethod("Select", new Type[] { typeof(IQueryable<IDictionary<string, object>>), typeof(IDictionary<string, object>) }), src, Expression.Constant(fields));
            return q.Provider.CreateQuery<IDictionary<string, object>>(method);
        }
    }


    public static class Selectors
    {
        public static IDictionary<string, object> Fields(params string[] fields)
        {
            throw new NotImplementedException("Do not call this method. Stub used for constructing query expressions.");
        }
    }

}
