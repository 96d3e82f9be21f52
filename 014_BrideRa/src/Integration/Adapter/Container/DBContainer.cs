/*
 * Reads table names, column names and rows from the tenant's database through DataLayer
 * connections. Every query goes through Read, a lazy iterator that opens its own connection only
 * when enumerated and closes it when enumeration ends. The name lists are therefore copied with
 * ToList, while GetRows hands the lazy sequence to its caller, which keeps the connection open
 * until it stops reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrideRa.Integration.Adapter.Configuration;
using BrideRa.Integration.Adapter.Connection;
using CentralConfig.Contract;

namespace BrideRa.Integration.Adapter.Container
{
	/// <summary>
	/// The tables of the tenant's database (its default schema) and their columns.
	/// </summary>
	public class DBContainer : IAdapterContainer
	{
		private readonly string _tenantId;

		public DBContainer(string tenantId)
		{
			_tenantId = tenantId;
		}

		public MetadataDef GetMetadataDef()
		{
			return new MetadataDef { Name = _tenantId, Tables = GetMetadataTableNames().Select(GetMetadataTable).ToList() };
		}

		public IEnumerable<string> GetMetadataTableNames()
		{
			return Read("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = SCHEMA_NAME() ORDER BY TABLE_NAME", null).Select(r => r.Values.First()).ToList();
		}

		public MDTableDef GetMetadataTable(string tableName)
		{
			// The table name is bound as the @TableName parameter; an empty column list means the
			// default schema has no such table and is reported as an ArgumentException.
			var fields = Read("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = SCHEMA_NAME() AND TABLE_NAME = @TableName ORDER BY ORDINAL_POSITION", tableName)
				.Select(r => r.Values.First()).ToList();
			if (fields.Count == 0)
			{
				throw new ArgumentException("The database has no table " + tableName + ".");
			}

			return new MDTableDef { Name = tableName, Fields = fields };
		}

		public IEnumerable<IDictionary<string, string>> GetRows(string tableName)
		{
			// the name goes into the statement only as one of the database's own tables
			var name = GetMetadataTableNames().First(n => string.Equals(n, tableName, StringComparison.OrdinalIgnoreCase));
			// First throws InvalidOperationException for a name that is not in the list, and the
			// database's own spelling of the name is what goes between the brackets.
			return Read("SELECT * FROM [" + name + "]", null);
		}

		private IEnumerable<IDictionary<string, string>> Read(string sql, string tableName)
		{
			using (var connection = new DataLayer.Connection(_tenantId))
			using (var command = connection.CreateCommand())
			{
				command.CommandText = sql;
				if (tableName != null)
				{
					var parameter = command.CreateParameter();
					parameter.ParameterName = "@TableName";
					parameter.Value = tableName;
					command.Parameters.Add(parameter);
				}

				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
						for (var i = 0; i < reader.FieldCount; i++)
						{
							// Each row is a case-insensitive map from column name to text:
							// database nulls become empty strings, and other values are converted
							// with the invariant culture.
							row[reader.GetName(i)] = reader.IsDBNull(i) ? string.Empty : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
						}

						yield return row;
					}
				}
			}
		}
	}
}
