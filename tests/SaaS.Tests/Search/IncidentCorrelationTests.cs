using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DataLayer.CorrelationMapping.Models;
using DataLayer.CorrelationMapping.Repository;
using DataLayer.Mongo.Repository;
using Xunit;

namespace SaaS.Tests.Search
{
	public class IncidentCorrelationTests
	{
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
				store.AddIncident(new Dictionary<string, object>
				{
					{ "tenantId", "IC_search-tests" }, { "RecordStatus", "New" }, { "TextUpdate", false }, { "CategoryOld", "No Change" },
					{ "IncidentNumber", incident }, { "Subject", "s" }, { "Symptom", "d" }, { "Category", "Hardware" }, { "LastModDateTime", "2026-01-01" }
				}, Mapping, incident);
			}
			SpinWait.SpinUntil(() => store.GetIncidentById(10002, "IC_search-tests", CancellationToken.None)?.IncidentId == 10002, 5000);

			var related = new RelatedIncidentsRepo().GetRelatedIncidentsList("50B079B08A39BD7FF7F964E9E32FAFF3", session);
			Assert.Equal(new[] { "10002" }, related.Select(r => (string)((object[])r["IncidentId"])[1]));
		}

		[Fact]
		public void MappingWithoutTheIncidentIdIsRefused()
		{
			Assert.Throws<System.NullReferenceException>(() => new IncidentCorrMappingRepo().SaveMappingDefinition(new IncidentCorMappingConfig { Subject = "Subject" }, new SearchSession("Admin", "Admin")));
		}
	}
}
