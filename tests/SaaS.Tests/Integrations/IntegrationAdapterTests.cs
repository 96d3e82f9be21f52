/*
 * Checks which integrations deleteExportIntegration removes. It creates an export file connection
 * with three integrations and marks two of them isExport with a direct Update. A and Import are
 * mapped to schedule S1, and B to S2. Deleting the exports of S1 must remove only A: B survives
 * because it is on another schedule, and Import survives because it is not an export.
 */
using System;
using System.Collections.Generic;
using ActionShared.Helpers.Integration;
using BrideRa.Integration.Adapter.Configuration;
using DataLayer;
using SaaS.Tests.Records;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Integrations
{
	public class IntegrationAdapterTests
	{
		[Fact]
		public void DeletingAnExportActionDeletesTheExportIntegrationsOfItsScheduleOnly()
		{
			var session = RecordSession.Admin();
			// The tag keeps the integration and schedule names of this run apart from those of
			// earlier runs.
			string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
			string connectionId = IntegrationController.createConnection("Export " + tag, typeof(FileAdapterConnectionDef).FullName, null, null, null, null, false, "[{\"Key\":\"isExport\",\"Value\":\"true\"}]", 1, null, session);
			string ofAction = IntegrationController.createIntegration(connectionId, "[]", "100", "0", "{}", "Export A " + tag, 1, session);
			string otherSchedule = IntegrationController.createIntegration(connectionId, "[]", "100", "0", "{}", "Export B " + tag, 1, session);
			string import = IntegrationController.createIntegration(connectionId, "[]", "100", "0", "{}", "Import " + tag, 1, session);
			using (var connection = RecordSession.Open(session))
			{
				// an export integration (isExport) as the export data action keeps it
				var update = new Update("Bradalin_def_integration") { Connection = connection };
				update.SetValue("isExport", true);
				update.AddWhere(r => r.tf["RecId"] == (DataValue)ofAction || r.tf["RecId"] == (DataValue)otherSchedule);
				// Execute returns the number of updated rows, so 2 proves that both RecIds
				// matched.
				Assert.Equal(2, update.Execute());
			}
			IntegrationHelper.MapSchedules(ofAction, new List<string> { "S1" + tag }, session);
			IntegrationHelper.MapSchedules(otherSchedule, new List<string> { "S2" + tag }, session);
			IntegrationHelper.MapSchedules(import, new List<string> { "S1" + tag }, session);

			// A fresh GUID is passed as the first argument, so the outcome here comes only from
			// the schedule S1.
			IntegrationHelper.deleteExportIntegration(Guid.NewGuid().ToString(), "S1" + tag, session);

			var left = IntegrationController.getMappings(connectionId, session).ConvertAll(m => m.Name);
			// An ordinal sort gives a fixed order to compare against.
			left.Sort(StringComparer.Ordinal);
			Assert.Equal(new[] { "Export B " + tag, "Import " + tag }, left.ToArray());
			// A's schedule mappings are removed along with it, while the import keeps its S1
			// mapping.
			Assert.Empty(IntegrationHelper.GetMappedSchedules(ofAction, session));
			Assert.Equal(new[] { "S1" + tag }, IntegrationHelper.GetMappedSchedules(import, session).ToArray());
		}
	}
}
