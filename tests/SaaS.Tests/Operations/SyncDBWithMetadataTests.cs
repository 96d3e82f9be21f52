using System.Diagnostics;
using System.Linq;
using System.Threading;
using DataLayer;
using SaaS.Tests.Session;
using SaaS.WebUI.Maintenance;
using Xunit;

namespace SaaS.Tests.Operations
{
	// O3: the database synchronised with the metadata (MaintenceService SyncDBWithMetadata, CheckProgress)
	public class SyncDBWithMetadataTests
	{
		[Fact]
		public void TheTenantIsSynchronisedAndItsViewsStillRead()
		{
			// the start's farm management (Global.Application_Start)
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)System.Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			var service = new MaintenanceService();
			string taskId = SystemMaintenance.SyncDBWithMetadata("localhost");
			var watch = Stopwatch.StartNew();
			TaskStatus status = service.CheckProgress(taskId);
			while (status.Status == "Running" && watch.Elapsed.TotalSeconds < 110)
			{
				Thread.Sleep(500);
				status = service.CheckProgress(taskId);
			}

			Assert.Equal("Ok", status.Status);
			Assert.Contains("DB synced with metadata", status.Log);
			using (var connection = new Connection(TenantData.Tenant()))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("ServiceReqDeliveryAvgView");
				query.AddFields("RecId");
				Assert.NotNull(query.ToList());
			}
		}
	}
}
