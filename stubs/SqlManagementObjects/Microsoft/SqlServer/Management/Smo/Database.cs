// Stands in for SQL Server Management Objects' Database: a database of the PostgreSQL server (which has no file groups; a snapshot is made as a copy).
using System;

namespace Microsoft.SqlServer.Management.Smo
{
	public class Database
	{
		private readonly Server _server;

		public Database(Server server, string name)
		{
			_server = server;
			Name = name;
			FileGroups = new FileGroupCollection();
		}

		public string Name { get; private set; }

		public string DatabaseSnapshotBaseName { get; set; }

		public bool IsDatabaseSnapshot
		{
			get { return DatabaseSnapshotBaseName != null; }
		}

		public DateTime CreateDate { get; private set; }

		public FileGroupCollection FileGroups { get; private set; }

		/// <summary>Full when the server's write-ahead log keeps enough to recover (wal_level above minimal), else Simple.</summary>
		public RecoveryModel RecoveryModel
		{
			get { return (string)_server.ConnectionContext.Execute("SHOW wal_level")[0] == "minimal" ? RecoveryModel.Simple : RecoveryModel.Full; }
		}

		/// <summary>Nothing to read again: the properties are read from the server when asked.</summary>
		public void Refresh()
		{
		}

		public void Create()
		{
			_server.ConnectionContext.Execute(string.Format("CREATE DATABASE \"{0}\"{1}", Name.Replace("\"", "\"\""),
				IsDatabaseSnapshot ? string.Format(" TEMPLATE \"{0}\"", DatabaseSnapshotBaseName.Replace("\"", "\"\"")) : ""));
			CreateDate = DateTime.Now;
		}

		public void Drop()
		{
			_server.ConnectionContext.Execute(string.Format("DROP DATABASE \"{0}\"", Name.Replace("\"", "\"\"")));
		}
	}
}
