// Stand-in for the Microsoft.AspNet.SignalR.SqlServer package (SQL Server scale-out backplane).
using System;

namespace Microsoft.AspNet.SignalR
{
	public static class SqlServerDependencyResolverExtensions
	{
		public static IDependencyResolver UseSqlServer(this IDependencyResolver resolver, string connectionString)
		{
			if (resolver == null)
				throw new ArgumentNullException(nameof(resolver));
			if (string.IsNullOrEmpty(connectionString))
				throw new ArgumentNullException(nameof(connectionString));
			throw new NotImplementedException();
		}
	}
}
