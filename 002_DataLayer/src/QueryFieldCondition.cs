/*
 * Second step of a fluent where clause: remembers a query and a field, and IsEqualTo adds the
 * equality filter and returns the query.
 */
namespace DataLayer
{
    public class QueryFieldCondition
    {
        private readonly Query _query;
        private readonly string _field;

        public QueryFieldCondition(Query query, string field)
        {
            _query = query;
            _field = field;
        }

        public Query IsEqualTo(string value)
        {
            var field = _field;
            _query.AddWhere(r => r.tf[field] == value);
            return _query;
        }
    }
}
