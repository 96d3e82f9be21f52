// Stands in for SQL Server Management Objects' FileGroupCollection: a database's file groups by name.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SqlServer.Management.Smo
{
	public class FileGroupCollection : List<FileGroup>
	{
		public FileGroup this[string name]
		{
			get { return this.FirstOrDefault(g => g.Name == name); }
		}
	}
}
