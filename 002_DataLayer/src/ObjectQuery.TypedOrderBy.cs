/*
 * Adds a generic AddOrderBy overload that forwards a typed order-by lambda once it is confirmed to
 * be exactly Expression<Func<Record, DataValue>>.
 */
using System;
using System.Linq.Expressions;
using MetaDataDefinition;

namespace DataLayer
{
    public partial class ObjectQuery
    {
        public void AddOrderBy<TRecord, TValue>(Expression<Func<TRecord, TValue>> expression, OrderByDirection dir, bool localizeFieldNames)
            where TRecord : Record
            where TValue : DataValue
        {
            // Expression<T> is not variant, so any other TRecord or TValue fails this cast and
            // throws.
            var orderBy = expression as Expression<Func<Record, DataValue>>;
            if (orderBy == null)
            {
                throw new ArgumentException("Order by expression must take a Record and return a DataValue.", "expression");
            }
            AddOrderBy(orderBy, dir, localizeFieldNames);
        }
    }
}
