/*
 * Renders a command as one T-SQL script: a DECLARE for every parameter, a SET for every value,
 * then the command text. A command with no parameters comes back as its bare text. With @id set to
 * 5 and @name of size 50 set to O'Neil, it starts "DECLARE @id Int,@name NVARCHAR(50);SET
 * @id=5;SET @name='O''Neil';".
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using Microsoft.Data.SqlClient;

namespace DataLayer
{
	
	internal static class DbCommandFormatter
	{
		public static string CommandAndParameters(DbCommand command)
		{
			if (command.Parameters.Count == 0)
				return command.CommandText;

			StringBuilder result = new StringBuilder();

			List<string> declarations = new List<string>();

			// SqlParameter implement IDataParameter. It does not provide convinneint access to propery DbType. Cast type to base clase.
			foreach (SqlParameter parameter in command.Parameters)
			{
				switch (parameter.DbType)
				{
					case System.Data.DbType.AnsiString:
					case System.Data.DbType.AnsiStringFixedLength:
						declarations.Add( string.Format("{0} VARCHAR({1})", parameter.ParameterName, parameter.Size > 0 ? parameter.Size.ToString() : "MAX" ) );
						break;
					case System.Data.DbType.String:
					case System.Data.DbType.StringFixedLength:
						declarations.Add(string.Format("{0} NVARCHAR({1})", parameter.ParameterName, parameter.Size > 0 ? parameter.Size.ToString() : "MAX"));
						break;
					case System.Data.DbType.Decimal:
						// cast value to decimal to get correct SQL type
						if (parameter.Value is decimal)
						{
							parameter.DbType = System.Data.DbType.Decimal;
						}
						// For example "@p Decimal(18,2)".
						declarations.Add(string.Format("{0} {1}({2},{3})", parameter.ParameterName, parameter.SqlDbType , parameter.Precision, parameter.Scale));
						break;

					default:
						declarations.Add(string.Format("{0} {1}", parameter.ParameterName, parameter.SqlDbType));
						break;
				}
			}

			result.AppendFormat("DECLARE {0};",string.Join( "," ,  declarations.ToArray()));

			foreach (SqlParameter parameter in command.Parameters)
			{
				// Null and DBNull both become NULL before the type switch is reached.
				if (parameter.Value == null || parameter.Value == DBNull.Value)
				{
					result.AppendFormat("SET {0}=NULL;", parameter.ParameterName);
					continue;
				}
				switch (parameter.DbType)
				{
					case System.Data.DbType.Boolean:
						result.AppendFormat("SET {0}={1};", parameter.ParameterName, Convert.ToBoolean(parameter.Value) ? 1 : 0);
						break;
					case System.Data.DbType.Guid:
					case System.Data.DbType.DateTime2:
					case System.Data.DbType.DateTimeOffset:
					case System.Data.DbType.Time:
					case System.Data.DbType.AnsiString:
					case System.Data.DbType.Date:
					case System.Data.DbType.DateTime:
					case System.Data.DbType.String:
					case System.Data.DbType.AnsiStringFixedLength:
					case System.Data.DbType.StringFixedLength:
						// Dates, GUIDs and strings are quoted, with single quotes doubled.
						string quotedValue = parameter.Value?.ToString()?.Replace("'", "''");
						result.AppendFormat("SET {0}='{1}';", parameter.ParameterName, quotedValue);
						break;
					default:
						// Other values go through AppendFormat, so numbers follow the current
						// culture's format.
						result.AppendFormat("SET {0}={1};", parameter.ParameterName, parameter.Value);
						break;
				}
			}

			result.Append(command.CommandText);

			return result.ToString();
		}
	}
}
