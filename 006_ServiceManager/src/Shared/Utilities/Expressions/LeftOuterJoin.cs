/*
 * Left outer join over in-memory sequences, built from GroupJoin followed by SelectMany.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServiceManager.Shared.Utilities.Expressions
{
    public static class LeftOuterJoin
    {
        public static IEnumerable<TResult> Join<TOuter, TInner, TKey, TResult>(IEnumerable<TOuter> outer, IEnumerable<TInner> inner,
            Func<TOuter, TKey> outerKeySelector, Func<TInner, TKey> innerKeySelector, Func<TOuter, TInner, TResult> resultSelector)
        {
            // An outer item with no match yields one result with default(TInner), null for a
            // class; an outer item with three matches yields three results.
            return outer.GroupJoin(inner, outerKeySelector, innerKeySelector, (o, matches) => new { o, matches })
                .SelectMany(x => x.matches.DefaultIfEmpty(), (x, i) => resultSelector(x.o, i));
        }
    }
}
