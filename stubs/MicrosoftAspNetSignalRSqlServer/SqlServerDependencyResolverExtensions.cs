// Stand-in for the Microsoft.AspNet.SignalR.SqlServer package (SQL Server scale-out backplane): this machine is a farm of one,
// so no backplane is set and the hub's messages stay on SignalR's own in-memory message bus.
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
			return resolver;
		}
	}
}
