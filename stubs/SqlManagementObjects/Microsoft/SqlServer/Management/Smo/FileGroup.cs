// Stands in for SQL Server Management Objects' FileGroup: a named group of a database's data files.
using System.Collections.Generic;

namespace Microsoft.SqlServer.Management.Smo
{
	public class FileGroup
	{
		public FileGroup(Database parent, string name)
		{
			Name = name;
			Files = new List<DataFile>();
		}

		public string Name { get; private set; }

		public List<DataFile> Files { get; private set; }
	}
}
