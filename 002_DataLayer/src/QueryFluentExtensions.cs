/*
 * Fluent extensions on Query: add a table or a field and return the same query, or begin a where
 * clause on a field.
 */
namespace DataLayer
{
    public static class QueryFluentExtensions
    {
        public static Query SelectFrom(this Query query, string table)
        {
            query.AddTable(table);
            return query;
        }

        public static Query Select(this Query query, string field)
        {
            query.AddFields(field);
            return query;
        }

        public static QueryFieldCondition Where(this Query query, string field)
        {
            return new QueryFieldCondition(query, field);
        }
    }
}
