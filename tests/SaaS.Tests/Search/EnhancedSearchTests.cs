using System;
using System.Collections.Generic;
using System.Linq;
using ServiceManager.ElasticSearch;
using Xunit;

namespace SaaS.Tests.Search
{
	public class EnhancedSearchTests
	{
		// web.config names the search server; the web configuration system that the first System.Web request switches on
		// (here or in another test) hides App.config's appSettings, so the setting is made after that switch
		static EnhancedSearchTests()
		{
			SystemWebContext.Create("http://localhost/", "", new System.IO.StringWriter());
			var settings = System.Configuration.ConfigurationManager.AppSettings;
			if (settings[SearchAPI.ServerUrlSetting] != null)
				return;
			var readOnly = typeof(System.Collections.Specialized.NameObjectCollectionBase).GetProperty("IsReadOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			readOnly.SetValue(settings, false);
			settings.Set(SearchAPI.ServerUrlSetting, "http://127.0.0.1:9200/");
			readOnly.SetValue(settings, true);
		}

		[Fact]
		public void IndexedRecordsAreFoundByTheirWords()
		{
			var sources = new Dictionary<string, string> { { "Incident#", "Subject" } };
			Assert.Equal(ElasticSearchOperationResult.Succeeded, SearchAPI.CreateIndex(null, "tenant-q3", "Admin", sources.Keys.ToList(), sources).Status);
			var items = new List<ElasticSearchSearchItem>
			{
				Item("Incident#", "A1", "Printer on floor 3 jams"),
				Item("Incident#", "A2", "E-mail does not arrive"),
				Item("FRS_Knowledge#", "K1", "How to clear a printer jam")
			};
			Assert.Equal(ElasticSearchOperationResult.Succeeded, SearchAPI.UpdateIndex(items, "tenant-q3", "Admin").Status);

			var found = ElasticSearchStandIn.ElasticSearchServer.At("http://127.0.0.1:9200/").Search("tenant-q3_admin", "printer jam", 10);
			Assert.Equal(new[] { "A1", "K1" }, found.Select(d => d.ObjectId).OrderBy(i => i));
		}

		[Fact]
		public void UpdatingAnIndexThatWasNotCreatedFails()
		{
			var answer = SearchAPI.UpdateIndex(new List<ElasticSearchSearchItem> { Item("Incident#", "B1", "VPN down") }, "tenant-q3", "SelfService");
			Assert.Equal(ElasticSearchOperationResult.Failed, answer.Status);
		}

		private static ElasticSearchSearchItem Item(string tableRef, string id, string subject)
		{
			return new ElasticSearchSearchItem
			{
				TableRef = tableRef,
				ObjectId = id,
				LastModDateTime = DateTime.UtcNow,
				Data = new Dictionary<string, Dictionary<string, object>> { { tableRef, new Dictionary<string, object> { { "Subject", subject } } } }
			};
		}
	}
}
