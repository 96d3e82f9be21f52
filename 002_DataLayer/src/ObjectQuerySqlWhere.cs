/*
 * Merges a raw SQL condition string into a query as SQLText, accepting it with or without a
 * leading WHERE keyword; blank input adds nothing.
 */
using System;

namespace DataLayer
{
    public sealed class ObjectQuerySqlWhere
    {
        private const string WhereKeyword = "WHERE";
        private readonly Query _query;

        internal ObjectQuerySqlWhere(Query query)
        {
            _query = query;
        }

        public void Merge(string sqlWhere)
        {
            if (string.IsNullOrWhiteSpace(sqlWhere))
            {
                return;
            }

            // E.g. "  where Status = 1 " becomes "Status = 1"; the keyword match ignores case.
            var condition = sqlWhere.Trim();
            if (condition.StartsWith(WhereKeyword, StringComparison.OrdinalIgnoreCase))
            {
                condition = condition.Substring(WhereKeyword.Length).Trim();
            }

            _query.AddWhere(new SQLText(condition));
        }
    }
}
