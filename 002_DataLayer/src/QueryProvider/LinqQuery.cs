/*
 * Wraps an ObjectQuery as an IOrderedQueryable of Record, so LINQ operators applied to it are
 * routed to an ObjectQueryProvider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DataLayer.QueryProvider
{
    public class LinqQuery : IOrderedQueryable<Record>
    {
        private readonly ObjectQueryProvider _provider;

        public LinqQuery(ObjectQueryProvider provider, ObjectQuery query)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            Query = query ?? throw new ArgumentNullException(nameof(query));
        }

        public ObjectQuery Query { get; }

        public Type ElementType => typeof(Record);

        /// <summary>
        /// The expression is just a constant holding this instance; the provider's RootReplacer
        /// finds that constant and puts the query's records in its place.
        /// </summary>
        public Expression Expression => Expression.Constant(this);

        public IQueryProvider Provider => _provider;

        public IEnumerator<Record> GetEnumerator()
        {
            // Plain enumeration bypasses the provider and reads the wrapped ObjectQuery directly.
            return Query.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
