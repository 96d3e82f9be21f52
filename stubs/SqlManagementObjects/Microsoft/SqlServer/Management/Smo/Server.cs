// Stands in for SQL Server Management Objects' Server: the PostgreSQL server of a ServerConnection, its databases and their sessions.
using System.Linq;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
	public class Server
	{
		public Server(ServerConnection serverConnection)
		{
			ConnectionContext = serverConnection;
		}

		public ServerConnection ConnectionContext { get; private set; }

		/// <summary>The server's databases as they are now.</summary>
		public DatabaseCollection Databases
		{
			get
			{
				var databases = new DatabaseCollection();
				databases.AddRange(ConnectionContext.Execute("SELECT datname FROM pg_database WHERE NOT datistemplate ORDER BY datname")
					.Select(name => new Database(this, (string)name)));
				return databases;
			}
		}

		/// <summary>Ends the server's sessions on the database, and this process's idle connections with them.</summary>
		public void KillAllProcesses(string databaseName)
		{
			ConnectionContext.Execute("SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = @p0 AND pid <> pg_backend_pid()", databaseName);
			Npgsql.NpgsqlConnection.ClearAllPools();
		}
	}
}
