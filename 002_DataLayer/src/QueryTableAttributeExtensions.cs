/*
 * Entry points for attribute-style queries; F ignores the query and only wraps the field name.
 */
namespace DataLayer
{
    public static class QueryTableAttributeExtensions
    {
        public static QueryTableAttributes SelectTableAttributes(this Query query, params string[] fieldNames)
        {
            return new QueryTableAttributes(query, fieldNames);
        }

        public static QueryFieldReference F(this Query query, string fieldName)
        {
            return new QueryFieldReference(fieldName);
        }
    }
}
