// Stands in for SQL Server's bulk copy (SqlBulkCopy.WriteToServer(DataTable)): writes the rows with parameterised
// INSERTs on the same connection and transaction. As with SqlBulkCopy's default options, a NULL (DBNull) value takes
// the column's default.
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
	public static class StandInBulkCopy
	{
		public static void WriteToServer(DbConnection connection, DbTransaction transaction, DataTable table)
		{
			var columns = table.Columns.Cast<DataColumn>().Where(c => !c.AutoIncrement).ToList();
			string target = string.Join(".", table.TableName.Split('.')
				.Select(part => part.Trim().TrimStart('[').TrimEnd(']'))
				.Where(part => part.Length > 0 && !part.Equals("dbo", StringComparison.OrdinalIgnoreCase))
				.Select(Quote));
			// Columns go by name in the INSERT, where SqlBulkCopy without column mappings matches
			// them by ordinal.
			string columnList = string.Join(", ", columns.Select(c => Quote(c.ColumnName)));
			foreach (DataRow row in table.Rows)
			{
				if (row.RowState == DataRowState.Deleted)
					continue;
				using (DbCommand cmd = connection.CreateCommand())
				{
					cmd.Transaction = transaction;
					// No time limit here, unlike SqlBulkCopy, whose BulkCopyTimeout defaults to 30
					// seconds.
					cmd.CommandTimeout = 0;
					var values = new StringBuilder();
					for (int i = 0; i < columns.Count; i++)
					{
						if (i > 0)
							values.Append(", ");
						object value = row[columns[i]];
						if (value == null || value is DBNull)
						{
							values.Append("DEFAULT");
							continue;
						}
						var p = cmd.CreateParameter();
						p.ParameterName = "@p" + i;
						p.Value = value;
						cmd.Parameters.Add(p);
						values.Append(p.ParameterName);
					}
					cmd.CommandText = "INSERT INTO " + target + " (" + columnList + ") VALUES (" + values + ")";
					cmd.ExecuteNonQuery();
				}
			}
		}

		private static string Quote(string name)
		{
			return "[" + name.Replace("]", "]]") + "]";
		}
	}
}
