/*
 * Lets fields, tables and order-by expressions be added to a Query with collection-initializer
 * syntax, such as Flds = { "a", "b" } inside an object initializer. Each property returns a small
 * wrapper whose Add overloads forward to the query's own AddFields, AddTable and AddOrderBy. The
 * wrappers implement IEnumerable only because C# requires it before it allows a collection
 * initializer on a type.
 */
using System;
using System.Collections;
using System.Linq.Expressions;

namespace DataLayer
{
    public partial class Query
    {
        /// <summary>
        /// Each read creates a new wrapper, so nothing is stored here; all additions land on the
        /// query itself.
        /// </summary>
        public FieldInitializer Flds => new FieldInitializer(this);

        public TableInitializer Tbls => new TableInitializer(this);

        public OrderByInitializer OrderBy => new OrderByInitializer(this);

        public sealed class FieldInitializer : IEnumerable
        {
            private readonly Query _query;

            internal FieldInitializer(Query query)
            {
                _query = query;
            }

            public void Add(string fieldName)
            {
                _query.AddFields(fieldName);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                // Enumerates the query's current Fields, so the fields added through Add are
                // visible here.
                return _query.Fields.GetEnumerator();
            }
        }

        public sealed class TableInitializer : IEnumerable
        {
            private readonly Query _query;

            internal TableInitializer(Query query)
            {
                _query = query;
            }

            public void Add(string tableName)
            {
                // The one-argument overload builds a Table without an alias.
                _query.AddTable(new Table(tableName));
            }

            public void Add(string tableName, string alias)
            {
                _query.AddTable(new Table(tableName, alias));
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return _query.Tables.GetEnumerator();
            }
        }

        public sealed class OrderByInitializer : IEnumerable
        {
            private readonly Query _query;

            internal OrderByInitializer(Query query)
            {
                _query = query;
            }

            public void Add(Expression<Func<Record, DataValue>> orderBy)
            {
                _query.AddOrderBy(orderBy);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                // Returns an empty enumerator: order-by entries are never exposed through this
                // wrapper.
                return new object[0].GetEnumerator();
            }
        }
    }
}
