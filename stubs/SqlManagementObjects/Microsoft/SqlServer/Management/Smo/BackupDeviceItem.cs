// Stands in for SQL Server Management Objects' BackupDeviceItem: a backup file (its Windows path read on this machine).
using System.IO;

namespace Microsoft.SqlServer.Management.Smo
{
	public class BackupDeviceItem
	{
		public BackupDeviceItem(string name, DeviceType deviceType)
		{
			Name = name;
			DeviceType = deviceType;
		}

		public string Name { get; private set; }

		public DeviceType DeviceType { get; private set; }

		internal string FilePath
		{
			get { return Name.Replace('\\', Path.DirectorySeparatorChar); }
		}
	}
}
