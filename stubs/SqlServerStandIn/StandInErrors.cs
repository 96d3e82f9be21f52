// Stands in for SQL Server's errors: a PostgreSQL error becomes the Microsoft.Data.SqlClient.SqlException that
// SQL Server would raise (its error number and message form), so the data layer's Command takes the same branches
// (2601/2627 duplicate key, 515 NULL, 1205 deadlock, -2 timeout). The PostgreSQL error is the inner exception.
using System;
using System.Data.Common;
using System.Reflection;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace SqlServerStandIn
{
	public static class StandInErrors
	{
		public const int Timeout = -2;

		public static Exception Translate(Exception ex)
		{
			if (ex is SqlException)
				return ex;
			var pex = ex as PostgresException;
			if (pex != null)
				return Translate(pex);
			if (ex is NpgsqlException && ex.InnerException is TimeoutException)
				return CreateSqlException(Timeout, 11, "Execution Timeout Expired. The timeout period elapsed prior to completion of the operation or the server is not responding.", ex);
			return ex;
		}

		public static SqlException Translate(PostgresException pex)
		{
			string table = pex.TableName ?? "";
			string detail = string.IsNullOrEmpty(pex.Detail) ? "" : " " + pex.Detail;
			switch (pex.SqlState)
			{
				case "23505":
				{
					string key = KeyValues(pex.Detail);
					string constraint = pex.ConstraintName ?? "";
					if (constraint.EndsWith("_pkey", StringComparison.OrdinalIgnoreCase) || constraint.StartsWith("PK_", StringComparison.OrdinalIgnoreCase))
						return CreateSqlException(2627, 14, $"Violation of PRIMARY KEY constraint '{constraint}'. Cannot insert duplicate key in object 'dbo.{table}'. The duplicate key value is ({key}).", pex);
					return CreateSqlException(2601, 14, $"Cannot insert duplicate key row in object 'dbo.{table}' with unique index '{constraint}'. The duplicate key value is ({key}).", pex);
				}
				case "23502":
					return CreateSqlException(515, 16, $"Cannot insert the value NULL into column '{pex.ColumnName}', table '{pex.SchemaName}.dbo.{table}'; column does not allow nulls. INSERT fails.", pex);
				case "23503":
					return CreateSqlException(547, 16, $"The statement conflicted with the FOREIGN KEY constraint \"{pex.ConstraintName}\". The conflict occurred in table \"dbo.{table}\".{detail}", pex);
				case "40P01":
				case "40001":
					// The message always names process ID 0, unlike SQL Server, which names the
					// session chosen as the deadlock victim.
					return CreateSqlException(1205, 13, "Transaction (Process ID 0) was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction." + detail, pex);
				case "57014":
					return CreateSqlException(Timeout, 11, "Execution Timeout Expired. The timeout period elapsed prior to completion of the operation or the server is not responding. " + pex.MessageText, pex);
				case "42P01":
					return CreateSqlException(208, 16, "Invalid object name. " + pex.MessageText, pex);
				case "42703":
					return CreateSqlException(207, 16, "Invalid column name. " + pex.MessageText, pex);
				case "42601":
					return CreateSqlException(102, 15, "Incorrect syntax. " + pex.MessageText, pex);
				case "22001":
					return CreateSqlException(8152, 16, "String or binary data would be truncated. " + pex.MessageText, pex);
				case "22003":
					return CreateSqlException(8115, 16, "Arithmetic overflow error. " + pex.MessageText, pex);
				case "22012":
					return CreateSqlException(8134, 16, "Divide by zero error encountered.", pex);
				case "22P02":
				case "22007":
				case "22008":
					// Date and time failures (22007, 22008) also become 245 here, while SQL Server
					// reports a failed date or time conversion as error 241.
					return CreateSqlException(245, 16, "Conversion failed. " + pex.MessageText, pex);
				default:
					// Any other SQLSTATE becomes 50000, a number SQL Server itself gives only to
					// messages raised by user code.
					return CreateSqlException(50000, 16, pex.SqlState + ": " + pex.MessageText + detail, pex);
			}
		}

		/// <summary>"Key (a, b)=(1, 2) already exists." → "1, 2"</summary>
		private static string KeyValues(string detail)
		{
			if (string.IsNullOrEmpty(detail))
				return "";
			int eq = detail.IndexOf(")=(", StringComparison.Ordinal);
			int end = detail.LastIndexOf(')');
			return eq > 0 && end > eq + 3 ? detail.Substring(eq + 3, end - eq - 3) : detail;
		}

		/// <summary>A SqlException with one SqlError, made through the client's internal constructors.</summary>
		public static SqlException CreateSqlException(int number, byte errorClass, string message, Exception inner)
		{
			const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
			var errorCtor = typeof(SqlError).GetConstructor(flags, null,
				new[] { typeof(int), typeof(byte), typeof(byte), typeof(string), typeof(string), typeof(string), typeof(int), typeof(Exception) }, null);
			var error = (SqlError)errorCtor.Invoke(new object[] { number, (byte)1, errorClass, "SqlServerStandIn", message, "", 0, inner });
			var errors = (SqlErrorCollection)typeof(SqlErrorCollection).GetConstructor(flags, null, Type.EmptyTypes, null).Invoke(null);
			typeof(SqlErrorCollection).GetMethod("Add", flags).Invoke(errors, new object[] { error });
			var exceptionCtor = typeof(SqlException).GetConstructor(flags, null,
				new[] { typeof(string), typeof(SqlErrorCollection), typeof(Exception), typeof(Guid) }, null);
			return (SqlException)exceptionCtor.Invoke(new object[] { message, errors, inner, Guid.Empty });
		}
	}
}
