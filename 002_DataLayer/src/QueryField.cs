/*
 * Base type for query columns: each one carries an Index and reports its query name.
 */
namespace DataLayer
{
    public abstract class QueryField
    {
        internal int Index;

        public abstract string GetQueryName();

        protected QueryField()
        {
        }
    }
}
