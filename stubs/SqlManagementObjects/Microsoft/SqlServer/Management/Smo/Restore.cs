// Stands in for SQL Server Management Objects' Restore: restores a backup file (pg_dump's custom format) into a database of the PostgreSQL server, made when missing (pg_restore).
using System.Collections.Generic;
using System.Data;

namespace Microsoft.SqlServer.Management.Smo
{
	public class Restore
	{
		public Restore()
		{
			Devices = new List<BackupDeviceItem>();
			RelocateFiles = new List<RelocateFile>();
		}

		public bool NoRecovery { get; set; }
		public string Database { get; set; }
		public List<BackupDeviceItem> Devices { get; private set; }
		public List<RelocateFile> RelocateFiles { get; private set; }

		/// <summary>The database files held in the backup: none, as a PostgreSQL dump holds the database's objects and rows, not its files.</summary>
		public DataTable ReadFileList(Server server)
		{
			var files = new DataTable();
			files.Columns.Add("LogicalName");
			files.Columns.Add("PhysicalName");
			files.Columns.Add("Type");
			return files;
		}

		public void SqlRestore(Server server)
		{
			if (!server.Databases.Contains(Database))
			{
				new Database(server, Database).Create();
			}
			foreach (var device in Devices)
			{
				server.ConnectionContext.RunTool("pg_restore", string.Format("--no-owner -d \"{0}\" \"{1}\"", Database, device.FilePath));
			}
			// this process's PostgreSQL clients forget the types they knew of a database by that name: those made now have new OIDs
			Npgsql.NpgsqlConnection.ClearAllPools();
			((System.Collections.IDictionary)typeof(Npgsql.NpgsqlConnection).Assembly.GetType("Npgsql.NpgsqlDatabaseInfo")
				.GetField("Cache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
		}
	}
}
