/*
 * Assembles the report server address and per-tenant report paths from application settings, with
 * defaults for the protocol and server directory. The machine name comes from settings, otherwise
 * from the configuration service for the session's tenant.
 */
using System;
using System.Web.Configuration;
using DataLayer;

namespace HEAT.ServiceHelpers.Report
{
	public class ReportHelper
	{
		private const string DefaultProtocol = "http";
		private const string DefaultReportServerDir = "ReportServer";
		private const string ReportsFolder = "Reports";

		public static bool ISWINDOWSAUTHENABLED = false;

		public static string GetProtocol()
		{
			var protocol = WebConfigurationManager.AppSettings["ReportServerProtocol"];
			return string.IsNullOrEmpty(protocol) ? DefaultProtocol : protocol;
		}

		public static string GetReportServerPort()
		{
			return WebConfigurationManager.AppSettings["ReportServerPort"] ?? string.Empty;
		}

		public static string GetReportServerDir()
		{
			var dir = WebConfigurationManager.AppSettings["ReportServerDir"];
			// Slashes are trimmed from both ends, so "/rs/" gives "rs".
			return string.IsNullOrEmpty(dir) ? DefaultReportServerDir : dir.Trim('/');
		}

		public static string GetReportServerMachine(ISessionContext context)
		{
			var machine = WebConfigurationManager.AppSettings["ReportServerMachine"];
			if (string.IsNullOrEmpty(machine))
			{
				// no machine configured here: the farm's configuration service names the tenant's report server
				machine = ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>()
					.GetReportProvisionInfo(context.ApplicationID(), context.LoginID(), context.CurrentRole(), context.SessionID(), (context as ISessionContextEx)?.BuildVersion())?.ReportServer;
			}
			return machine;
		}

		public static string GetReportServer(ISessionContext context)
		{
			var port = GetReportServerPort();
			var machine = GetReportServerMachine(context);
			// Joins protocol, "://", the machine, a colon and the port when one is set, then "/"
			// and the directory; an empty port leaves out the colon part entirely.
			return GetProtocol() + "://" + (string.IsNullOrEmpty(port) ? machine : machine + ":" + port) + "/" + GetReportServerDir();
		}

		public static string GetTenantId(string appId)
		{
			return appId;
		}

		public static string GetClientReportprefix(ISessionContext context)
		{
			// The tenant id equals the application id, so "abc" gives the prefix "/abc".
			return "/" + GetTenantId(context.ApplicationID());
		}

		public static string GetReportFolder(ISessionContext context)
		{
			// With application id "abc" this gives "/abc/Reports".
			return GetClientReportprefix(context) + "/" + ReportsFolder;
		}
	}
}
