using System;
using DataLayer;
using MetaDataDefinition;
using SaaS.WebUI;

namespace SaaS.Tests.Workspace
{
	/// <summary>
	/// A signed-in Admin session on the seeded tenant database (TENANT_DB_PORT, default 55433, as tools/test.sh starts it).
	/// </summary>
	internal static class WorkspaceSession
	{
		public const string TenantId = "localhost";

		public static SessionContext Admin()
		{
			string port = Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433";
			string sessionId = Guid.NewGuid().ToString("N");
			ODB.AttachDatabase(TenantId, sessionId, new ConnectionParams(SqlServerStandIn.StandInProviderFactory.ProviderName,
				$"Host=127.0.0.1;Port={port};Database=tenant;Username=postgres;Pooling=true", false, TenantId), false);
			var info = new SessionInfo(TenantId, sessionId, "Admin", new SecondaryKeyInfo { Role = "Admin" });
			return new SessionContext(info);
		}
	}
}
