/*
 * Convenience overloads over QuerySyntax. They build QuerySyntax.Table objects from plain strings,
 * make inner the default join kind, turn a field name or a lambda typed on a Record subtype into
 * the Func<Record, DataValue> order-by the core method takes, and pass through the int that the
 * core AddTable and AddJoin calls return.
 */
using System;
using System.Linq.Expressions;
using MetaDataDefinition;

namespace DataLayer
{
    public static class QuerySyntaxExtensions
    {
        public static int AddTable(this QuerySyntax query, string tableName, string alias)
        {
            return query.AddTable(new QuerySyntax.Table(tableName, alias));
        }

        public static int AddTable(this QuerySyntax query, string tableName, string alias, string schema, string database)
        {
            // This overload also sets schema and database on the table.
            return query.AddTable(new QuerySyntax.Table(tableName, alias, schema, database));
        }

        public static void AddOrderBy<T>(this QuerySyntax query, Expression<Func<T, DataValue>> e) where T : Record
        {
            // The lambda is rebuilt as a Func<Record, DataValue> that reuses e's body and
            // parameters before being forwarded.
            query.AddOrderBy(Expression.Lambda<Func<Record, DataValue>>(e.Body, e.Parameters));
        }

        public static QuerySyntax OrderBy(this QuerySyntax query, string fieldName)
        {
            // Sorts by tf[fieldName] and returns the same query, so calls can be chained.
            query.AddOrderBy(r => r.tf[fieldName]);
            return query;
        }

        public static int AddJoin(this QuerySyntax query, string sourceAlias, QuerySyntax.Table targetTable, Expression<Func<Record, bool>> condition)
        {
            // Both AddJoin overloads pass QueryJoinKind.Inner; the second also builds the target
            // table from name, alias and schema.
            return query.AddJoin(sourceAlias, targetTable, QueryJoinKind.Inner, condition);
        }

        public static int AddJoin(this QuerySyntax query, string sourceAlias, string tableName, string alias, string schema, Expression<Func<Record, bool>> condition)
        {
            return query.AddJoin(sourceAlias, new QuerySyntax.Table(tableName, alias, schema), QueryJoinKind.Inner, condition);
        }
    }
}
