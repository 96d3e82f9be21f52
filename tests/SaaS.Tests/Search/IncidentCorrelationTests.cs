/*
 * Tests incident correlation: saving the field mapping, storing incidents and reading the
 * incidents related to one. Most tests turn the tenant feature on and insert real incidents under
 * a category unique to the run. Indexing is asynchronous, so they poll with SpinWait.SpinUntil for
 * up to five seconds. In finally, they turn the feature off and delete the rows by category.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DataLayer;
using DataLayer.CorrelationMapping.Models;
using DataLayer.CorrelationMapping.Repository;
using DataLayer.Mongo.Repository;
using Xunit;

namespace SaaS.Tests.Search
{
	public class IncidentCorrelationTests
	{
		/// <summary>
		/// Maps each correlation field to the Incident field it is read from. For example,
		/// Description is read from Symptom, which the first test checks after saving.
		/// </summary>
		private static readonly IncidentCorMappingConfig Mapping = new IncidentCorMappingConfig
		{
			IncidentId = "IncidentNumber", IncidentStatus = "Status", Subject = "Subject", Description = "Symptom", Category = "Category",
			Service = "Service", CreatedDateTime = "CreatedDateTime", LastUpdatedDateTime = "LastModDateTime", Priority = "Priority",
			Urgency = "Urgency", Impact = "Impact", Owner = "Owner", CreatedBy = "CreatedBy", LastModifiedBy = "LastModBy"
		};

		[Fact]
		public void IncidentsOfOneCategoryAreRelated()
		{
			var session = new SearchSession("Admin", "Admin");
			new IncidentCorrMappingRepo().SaveMappingDefinition(Mapping, session);
			Assert.Equal("Symptom", new IncidentCorrMappingRepo().GetMappingDefinition(session).Description);
			var store = new ISMIncidentRepo();
			foreach (var incident in new[] { 10001, 10002 })
			{
				// The tenantId must match the one passed to GetIncidentById below. The incident
				// number is also passed as the store's id.
				store.AddIncident(new Dictionary<string, object>
				{
					{ "tenantId", "IC_search-tests" }, { "RecordStatus", "New" }, { "TextUpdate", false }, { "CategoryOld", "No Change" },
					{ "IncidentNumber", incident }, { "Subject", "s" }, { "Symptom", "d" }, { "Category", "Hardware" }, { "LastModDateTime", "2026-01-01" }
				}, Mapping, incident);
			}
			// The result of SpinUntil is ignored here, so after five seconds the test goes on
			// whether or not the store has caught up. The ?. covers a lookup that finds nothing
			// yet.
			SpinWait.SpinUntil(() => store.GetIncidentById(10002, "IC_search-tests", CancellationToken.None)?.IncidentId == 10002, 5000);

			var related = new RelatedIncidentsRepo().GetRelatedIncidentsList("50B079B08A39BD7FF7F964E9E32FAFF3", session);
			// Each IncidentId value is an object array whose second element holds the number as a
			// string.
			Assert.Equal(new[] { "10002" }, related.Select(r => (string)((object[])r["IncidentId"])[1]));
		}

		[Fact]
		public void AnIncidentDeletedWhileCorrelationIsOnLeavesTheRelatedIncidents()
		{
			var session = new SearchSession("Admin", "Admin");
			new IncidentCorrMappingRepo().SaveMappingDefinition(Mapping, session);
			// what AdminAPI.asmx/UpdateFeatureSettings switches on for the tenant (the global constant EnableIncidentCorrelation is seeded True)
			SwitchCorrelation(session, true);
			// A run-unique category groups only these two incidents, and the cleanup deletes only
			// them. "N" gives 32 hex digits, of which the first 8 are kept.
			string category = "corr-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
			try
			{
				// ToList runs both inserts at once and in order, so ids[0] and ids[1] follow the
				// subjects' order.
				var ids = new[] { "Projector dark", "Projector loud" }.Select(subject => ObjectSave.InsertObject(session, "Incident#",
					new Dictionary<string, object> { ["Subject"] = subject, ["Symptom"] = subject, ["Category"] = category }, new ExecuteAction()).insertedId).ToList();
				var repo = new RelatedIncidentsRepo();
				// Assert.True fails if the single related incident does not appear within five
				// seconds.
				Assert.True(SpinWait.SpinUntil(() => repo.GetRelatedIncidentsList(ids[0], session).Count == 1, 5000));

				var errors = new SaveResponseErrors();
				using (var transaction = new ObjectTransaction(session))
				{
					transaction.AddDelete("Incident#", ids[1]);
					// ExecuteAndCommit commits the delete in its own transaction, and errors are
					// collected rather than thrown.
					transaction.ExecuteAndCommit(errors, new ExecuteAction());
				}

				Assert.False(errors.HasErrors(), errors.GetMessageText());
				// Once ids[1] is deleted, ids[0] has no related incident left.
				Assert.True(SpinWait.SpinUntil(() => repo.GetRelatedIncidentsList(ids[0], session).Count == 0, 5000));
			}
			finally
			{
				// The feature is turned off before the rows are deleted. The delete goes to table
				// "Incident", not to the "Incident#" name used for saves.
				SwitchCorrelation(session, false);
				using (var connection = new Connection(session))
				{
					var delete = new Delete("Incident") { Connection = connection };
					delete.AddWhere(r => r.tf["Category"] == category);
					delete.Execute();
				}
			}
		}

		[Fact]
		public void AnIncidentSavedWithoutEveryMappedFieldReachesTheRelatedIncidents()
		{
			var session = new SearchSession("Admin", "Admin");
			new IncidentCorrMappingRepo().SaveMappingDefinition(Mapping, session);
			SwitchCorrelation(session, true);
			string category = "corr-" + System.Guid.NewGuid().ToString("N").Substring(0, 8), moved = category + "-moved";
			try
			{
				// inserted without a Symptom, then moved by an update that sets the Category only
				var ids = new[] { "Scanner jams", "Scanner dark" }.Select(subject => ObjectSave.InsertObject(session, "Incident#",
					new Dictionary<string, object> { ["Subject"] = subject, ["Category"] = category }, new ExecuteAction()).insertedId).ToList();
				var repo = new RelatedIncidentsRepo();
				Assert.True(SpinWait.SpinUntil(() => repo.GetRelatedIncidentsList(ids[0], session).Count == 1, 5000));

				// Only Category changes, which moves ids[1] out of ids[0]'s group.
				ObjectSave.UpdateObject(session, "Incident#", ids[1], new Dictionary<string, object> { ["Category"] = moved }, new ExecuteAction());
				Assert.True(SpinWait.SpinUntil(() => repo.GetRelatedIncidentsList(ids[0], session).Count == 0, 5000));
			}
			finally
			{
				SwitchCorrelation(session, false);
				using (var connection = new Connection(session))
				{
					// Both categories are deleted because ids[1] now sits under the moved one.
					foreach (var name in new[] { category, moved })
					{
						var delete = new Delete("Incident") { Connection = connection };
						delete.AddWhere(r => r.tf["Category"] == name);
						delete.Execute();
					}
				}
			}
		}

		[Fact]
		public void WithTheTenantsFeatureOnTheFirstSaveOfAUserWithoutASettingOfItsOwnReachesTheRelatedIncidents()
		{
			var session = new SearchSession("Admin", "Admin");
			new IncidentCorrMappingRepo().SaveMappingDefinition(Mapping, session);
			SwitchCorrelation(session, true);
			string category = "corr-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
			try
			{
				// the tenant's flag is read with the first save after the reset: User1's, who set nothing of its own
				var ids = new[] { new SearchSession("User1", "SelfService"), session }.Select(saver => ObjectSave.InsertObject(saver, "Incident#",
					new Dictionary<string, object> { ["Subject"] = "Badge reader dead", ["Symptom"] = "no beep", ["Category"] = category }, new ExecuteAction()).insertedId).ToList();
				Assert.True(SpinWait.SpinUntil(() => new RelatedIncidentsRepo().GetRelatedIncidentsList(ids[0], session).Count == 1, 5000));
			}
			finally
			{
				SwitchCorrelation(session, false);
				using (var connection = new Connection(session))
				{
					var delete = new Delete("Incident") { Connection = connection };
					delete.AddWhere(r => r.tf["Category"] == category);
					delete.Execute();
				}
			}
		}

		/// <summary>
		/// Sets the tenant's EnableIncidentCorrelation state through the config service. It then
		/// deletes the cached "&lt;ApplicationID&gt;_EnableIncidentCorrelation" entry so that the
		/// next save reads the new state, not the cached one.
		/// </summary>
		private static void SwitchCorrelation(SearchSession session, bool on)
		{
			ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().SetTenantFeatureState(session.ApplicationID(),
				"EnableIncidentCorrelation", on ? CentralConfig.Contract.TenantFeatureState.Enabled : CentralConfig.Contract.TenantFeatureState.Disabled);
			HEAT.Cache.HeatCacheController.Cache.Delete(session.ApplicationID() + "_EnableIncidentCorrelation");
		}

		[Fact]
		public void MappingWithoutTheIncidentIdIsRefused()
		{
			// Assert.Throws requires exactly a NullReferenceException when the mapping has no
			// IncidentId.
			Assert.Throws<System.NullReferenceException>(() => new IncidentCorrMappingRepo().SaveMappingDefinition(new IncidentCorMappingConfig { Subject = "Subject" }, new SearchSession("Admin", "Admin")));
		}
	}
}
