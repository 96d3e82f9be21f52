using System;
using System.IO;
using System.Linq;
using CentralConfig.StandIn;
using SaaS.WebUI.PerfMon;
using Xunit;

namespace SaaS.Tests.Ops
{
	// PerfCounter.asmx answers a session of the farm's configuration tenant (ConfigDB on App.config's StandIn.ConfigDatabase), where the farm administrator signs in; a tenant's session gets null
	public class ConfigTenantTests
	{
		[Fact]
		public void FarmAdministratorInTheConfigurationTenantReadsTheTenantsCountersAndATenantSessionIsRefused()
		{
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			var farmKey = ConfigServiceStandIn.Instance.AuthenticateFRSAdmin("farm.admin@example.test", "Farm#1234", "configdb", "0").SessionKey;
			Func<string, Logging.Counters.RollupTenantCounter.TenantCounter[]> counters = key =>
			{
				SaaS.WebUI.Management.ManagementInstance.ValidateSession(key, true); // the tenant's database is attached before the request (App.config is hidden in one)
				System.Web.HttpContext.Current = SystemWebContext.Create("http://configdb/PerfMon/PerfCounter.asmx/GetTenantRollupCounters", "", TextWriter.Null);
				try { return new PerfCounter().GetTenantRollupCounters(key, "localhost"); }
				finally { System.Web.HttpContext.Current = null; }
			};
			Func<long> opened = () => counters(farmKey).Where(c => c.CounterObject == "DB_CONNECTIONS" && c.CounterDetail == "Open").Sum(c => c.Count);
			long before = opened();
			var tenantKey = ConfigServiceStandIn.Instance.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost", "0", null).SessionKey;

			Assert.True(opened() > before);
			Assert.Null(counters(tenantKey));
		}
	}
}
