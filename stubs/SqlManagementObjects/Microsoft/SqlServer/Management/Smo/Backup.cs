// Stands in for SQL Server Management Objects' Backup: a full backup of a database of the PostgreSQL server into its backup files (pg_dump, custom format).
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SqlServer.Management.Smo
{
	public class Backup
	{
		public Backup()
		{
			Devices = new List<BackupDeviceItem>();
		}

		public BackupActionType Action { get; set; }
		public string BackupSetDescription { get; set; }
		public string BackupSetName { get; set; }
		public string Database { get; set; }
		public List<BackupDeviceItem> Devices { get; private set; }
		public bool Initialize { get; set; }
		public bool Incremental { get; set; }
		public DateTime ExpirationDate { get; set; }
		public BackupTruncateLogType LogTruncation { get; set; }

		public void SqlBackup(Server server)
		{
			foreach (var device in Devices)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(device.FilePath)));
				server.ConnectionContext.RunTool("pg_dump", string.Format("-Fc -f \"{0}\" \"{1}\"", device.FilePath, Database));
			}
		}
	}
}
