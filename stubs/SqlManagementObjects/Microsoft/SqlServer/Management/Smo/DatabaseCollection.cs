// Stands in for SQL Server Management Objects' DatabaseCollection: a server's databases by name.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SqlServer.Management.Smo
{
	public class DatabaseCollection : List<Database>
	{
		public bool Contains(string name)
		{
			return this.Any(d => d.Name == name);
		}

		public Database this[string name]
		{
			get { return this.FirstOrDefault(d => d.Name == name); }
		}
	}
}
