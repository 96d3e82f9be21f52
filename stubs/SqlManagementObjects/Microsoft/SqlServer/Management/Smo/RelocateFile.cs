// Stands in for SQL Server Management Objects' RelocateFile: where a restore puts a database file of the backup.
namespace Microsoft.SqlServer.Management.Smo
{
	public class RelocateFile
	{
		public RelocateFile(string logicalFileName, string physicalFileName)
		{
			LogicalFileName = logicalFileName;
			PhysicalFileName = physicalFileName;
		}

		public string LogicalFileName { get; private set; }

		public string PhysicalFileName { get; private set; }
	}
}
