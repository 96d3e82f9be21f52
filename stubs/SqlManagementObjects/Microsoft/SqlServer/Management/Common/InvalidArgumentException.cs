// Stands in for SQL Server Management Objects' InvalidArgumentException (Microsoft.SqlServer.ConnectionInfo): an argument that is not valid.
using System;

namespace Microsoft.SqlServer.Management.Common
{
	public class InvalidArgumentException : Exception
	{
		public InvalidArgumentException(string message) : base(message)
		{
		}
	}
}
