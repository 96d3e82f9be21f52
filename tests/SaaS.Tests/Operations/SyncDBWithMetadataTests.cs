using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DataLayer;
using DataLayer.DbMaintenance;
using SaaS.Tests.Admin;
using SaaS.Tests.Session;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Maintenance;
using Xunit;

namespace SaaS.Tests.Operations
{
	// the database synchronised with the metadata (MaintenceService SyncDBWithMetadata, CheckProgress)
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
			while (status.Status == "Running" && watch.Elapsed.TotalSeconds < 280)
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

		// the key of a designed object keeps its name's case, so the sync (which acts on these discrepancies) finds none and leaves it
		[Fact]
		public void ADesignedObjectsKeyMatchesItsMetadataSoTheSyncLeavesIt()
		{
			var session = AdminSession.Admin();
			string name = "Depot" + Guid.NewGuid().ToString("N").Substring(0, 6);
			Assert.True(BusinessObjectCtrl.CreateBusinessObject(session, AdminJobTests.NewObjectDefinition(name, session, "Name"),
				new Dictionary<string, string>(), DateTime.UtcNow).Ok);
			Assert.Empty(DBMaintainOperations.GetObjectIndexesDiscrepancies(name + "#", session));
			// a name is dropped without case, as in SQL Server: also one made before in lower case
			using (var connection = new Connection(session))
			{
				DDL.CreateIndex(connection, (QuerySyntax.Table)name, "ix_" + name.ToLowerInvariant(), false, new[] { new IndexColumn { name = "Name" } });
				Assert.Single(DBMaintainOperations.GetObjectIndexesDiscrepancies(name + "#", session));
				DDL.DropIndex(connection, name, "IX_" + name);
			}
			Assert.Empty(DBMaintainOperations.GetObjectIndexesDiscrepancies(name + "#", session));
			Assert.True(Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(name + "#", session).GetIndexesFromDatabaseSchema(session)["PK_" + name].IsPrimaryKey);
		}
	}
}
