// Stands in for SQL Server Management Objects' SmoException: a failed operation on the server.
using System;

namespace Microsoft.SqlServer.Management.Smo
{
	public class SmoException : Exception
	{
		public SmoException(string message) : base(message)
		{
		}
	}
}
