// Stands in for SQL Server Management Objects' DataFile: a data file of a file group.
namespace Microsoft.SqlServer.Management.Smo
{
	public class DataFile
	{
		public DataFile(FileGroup fileGroup, string name, string fileName)
		{
			Name = name;
			FileName = fileName;
		}

		public string Name { get; private set; }

		public string FileName { get; private set; }
	}
}
