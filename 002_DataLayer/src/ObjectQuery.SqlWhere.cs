/*
 * Each access builds a new ObjectQuerySqlWhere over _query, so conditions merged through it land
 * in that query.
 */
namespace DataLayer
{
    public partial class ObjectQuery
    {
        public ObjectQuerySqlWhere Where => new ObjectQuerySqlWhere(_query);
    }
}
