// Stands in for SQL Server Management Objects' ServerConnection (package Microsoft.SqlServer.SqlManagementObjects): a connection to the PostgreSQL server of the tenant database, "host,port" as SQL Server names a port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Npgsql;

namespace Microsoft.SqlServer.Management.Common
{
	public class ServerConnection
	{
		private readonly NpgsqlConnectionStringBuilder _builder;

		public ServerConnection(string serverInstance, string userName, string password)
		{
			var hostAndPort = serverInstance.Split(',');
			_builder = new NpgsqlConnectionStringBuilder { Host = hostAndPort[0], Username = userName, Password = password, Database = "postgres", Pooling = false };
			if (hostAndPort.Length > 1)
			{
				_builder.Port = int.Parse(hostAndPort[1]);
			}
		}

		public ServerConnection(Microsoft.Data.SqlClient.SqlConnection sqlConnection)
			: this(new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(sqlConnection.ConnectionString).DataSource,
				new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(sqlConnection.ConnectionString).UserID,
				new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(sqlConnection.ConnectionString).Password)
		{
		}

		/// <summary>The server's connection string, as SQL Server's client takes it.</summary>
		public string ConnectionString
		{
			get { return new Microsoft.Data.SqlClient.SqlConnectionStringBuilder { DataSource = _builder.Host + "," + _builder.Port, UserID = _builder.Username ?? "", Password = _builder.Password ?? "" }.ConnectionString; }
		}

		/// <summary>Runs a statement on the server's maintenance database; the first column of each row answered.</summary>
		internal List<object> Execute(string sql, params object[] values)
		{
			var rows = new List<object>();
			using (var connection = new NpgsqlConnection(_builder.ConnectionString))
			using (var command = new NpgsqlCommand(sql, connection))
			{
				for (int i = 0; i < values.Length; i++)
				{
					command.Parameters.AddWithValue("p" + i, values[i]);
				}
				connection.Open();
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						rows.Add(reader.GetValue(0));
					}
				}
			}
			return rows;
		}

		/// <summary>Runs a PostgreSQL client tool (pg_dump, pg_restore) against this server.</summary>
		internal void RunTool(string tool, string arguments)
		{
			var start = new ProcessStartInfo(tool, string.Format("-h {0} -p {1} -U {2} {3}", _builder.Host, _builder.Port, _builder.Username, arguments))
			{
				UseShellExecute = false,
				RedirectStandardError = true,
				RedirectStandardOutput = true
			};
			if (_builder.Password != null)
			{
				start.EnvironmentVariables["PGPASSWORD"] = _builder.Password;
			}
			using (var process = Process.Start(start))
			{
				process.StandardOutput.ReadToEnd();
				string errors = process.StandardError.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new Microsoft.SqlServer.Management.Smo.SmoException(tool + " failed: " + errors.Trim());
				}
			}
		}
	}
}

// the namespace CreateStagingInstance imports; none of its types is called
namespace Microsoft.SqlServer.Management.Sdk.Sfc
{
}
