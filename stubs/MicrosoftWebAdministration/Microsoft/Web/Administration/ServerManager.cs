// Stands in for the IIS management API (Microsoft.Web.Administration) (no NuGet package here): Microsoft.Web.Administration.ServerManager.
using System;

namespace Microsoft.Web.Administration
{
	/// <summary>
	/// Without IIS there are no application pools to manage: the collection starts empty and committing does nothing.
	/// </summary>
	public sealed class ServerManager : IDisposable
	{
		public ServerManager()
		{
			ApplicationPools = new ApplicationPoolCollection();
		}

		public ApplicationPoolCollection ApplicationPools { get; private set; }

		public void CommitChanges()
		{
		}

		public void Dispose()
		{
		}
	}
}
