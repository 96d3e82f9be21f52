/*
 * Serializable reports setup: tenant database and server, report server, and credential pairs for
 * a reports user and a super user.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantReportsDatabase
	{
		public string TenantId { get; set; }

		public string TenantDb { get; set; }

		public string TenantDatabaseServer { get; set; }

		public string ReportServer { get; set; }

		public string ReportsUser { get; set; }

		public string ReportsPassword { get; set; }

		public string ReportsSuperUser { get; set; }

		public string ReportsSuperUserPassword { get; set; }
	}
}
