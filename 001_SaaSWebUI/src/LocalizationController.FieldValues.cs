/*
 * Translates a field value by finding a row in the table whose fromColumn equals the value and
 * returning its toColumn. It returns null for empty arguments, no match or a null cell, and only
 * the first match counts.
 */
using System.Linq;
using DataLayer;

namespace SaaS.WebUI
{
	public static partial class LocalizationController
	{
		public static string GetFieldValueTranslation(string tableName, string toColumn, string fromColumn, string value, ISessionContext context)
		{
			if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(toColumn) || string.IsNullOrEmpty(fromColumn))
			{
				return null;
			}

			using (var connection = new Connection(context))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(tableName);
				query.AddField(toColumn);
				query.AddWhere(r => r.tf[fromColumn] == (DataValue)value);
				return query.Select(r => r.tf[toColumn].IsNull() ? null : r.tf[toColumn].GetString()).FirstOrDefault();
			}
		}
	}
}
