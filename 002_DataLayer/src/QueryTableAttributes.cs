/*
 * Fluent builder that adds a table, the chosen fields and comparison filters to one query.
 */
namespace DataLayer
{
    public class QueryTableAttributes
    {
        private readonly Query _query;
        private readonly string[] _fieldNames;

        public QueryTableAttributes(Query query, string[] fieldNames)
        {
            _query = query;
            // A null field list is treated as empty, so From then adds only the table.
            _fieldNames = fieldNames ?? new string[0];
        }

        public QueryTableAttributes From(string tableName)
        {
            _query.AddTable(tableName);
            // Fields are added only after the table, and only when some were given.
            if (_fieldNames.Length > 0)
            {
                _query.AddFields(_fieldNames);
            }
            return this;
        }

        public QueryTableAttributes Where(QueryFieldComparison condition)
        {
            _query.AddWhere(condition.ToExpression());
            return this;
        }
    }
}
