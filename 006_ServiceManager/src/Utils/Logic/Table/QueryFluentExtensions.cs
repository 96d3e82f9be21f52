/*
 * Fluent helpers on Query; Delete registers the table under a one-letter alias and selects its
 * RecId, and Where adds a filter and returns the same query.
 */
using System;
using System.Linq.Expressions;
using DataLayer;

namespace ServiceManager.Utils.Logic.Table
{
    public static class QueryFluentExtensions
    {
        public static Query Delete(this Query query, string tableName)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException(nameof(tableName));
            }

            // The alias is the table's first letter in lower case, for example "Incident" gives
            // "i".
            var alias = tableName.Substring(0, 1).ToLowerInvariant();
            query.AddTable(new QuerySyntax.Table(tableName, alias));
            query.AddField(alias + ".RecId");
            return query;
        }

        public static Query Where(this Query query, Expression<Func<global::DataLayer.Record, bool>> where)
        {
            query.AddWhere(where);
            return query;
        }
    }
}
