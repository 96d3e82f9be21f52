// Stands in for SQL Server: a T-SQL statement translated to PostgreSQL, with the parameters that it uses as LIKE
// patterns (their T-SQL [x] escapes are rewritten when the command runs).
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
	public sealed class TranslatedSql
	{
		public TranslatedSql(string sql, ICollection<string> likeParameters)
		{
			Sql = sql;
			LikeParameters = new HashSet<string>(likeParameters, StringComparer.OrdinalIgnoreCase);
		}

		public string Sql { get; }

		public ISet<string> LikeParameters { get; }
	}
}
