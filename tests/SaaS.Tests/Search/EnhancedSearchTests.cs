/*
 * Tests the Elasticsearch indexing API and index rules that run when an incident is saved. The
 * static constructor points the search server setting at a local address before any test runs. The
 * index tests create an index for tenant tenant-q3 and role Admin, add items and query that server
 * directly. The rule tests write a business rule row and insert an incident on the same
 * connection, then read the incident's Symptom back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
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
			// Creating a System.Web context first makes the switch to web configuration happen
			// now, so the setting below is made on the collection that later reads see.
			SystemWebContext.Create("http://localhost/", "", new System.IO.StringWriter());
			var settings = System.Configuration.ConfigurationManager.AppSettings;
			// If the setting already exists, it is left unchanged.
			if (settings[SearchAPI.ServerUrlSetting] != null)
				return;
			// AppSettings is read-only. The non-public IsReadOnly flag of NameObjectCollectionBase
			// is cleared for the Set and then restored.
			var readOnly = typeof(System.Collections.Specialized.NameObjectCollectionBase).GetProperty("IsReadOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			readOnly.SetValue(settings, false);
			settings.Set(SearchAPI.ServerUrlSetting, "http://127.0.0.1:9200/");
			readOnly.SetValue(settings, true);
		}

		[Fact]
		public void IndexedRecordsAreFoundByTheirWords()
		{
			var sources = new Dictionary<string, string> { { "Incident#", "Subject" } };
			// CreateIndex takes the tenant, the role and the table refs with their indexed field.
			// The index queried below is named from these, as in "tenant-q3" and "Admin" giving
			// "tenant-q3_admin".
			Assert.Equal(ElasticSearchOperationResult.Succeeded, SearchAPI.CreateIndex(null, "tenant-q3", "Admin", sources.Keys.ToList(), sources).Status);
			var items = new List<ElasticSearchSearchItem>
			{
				Item("Incident#", "A1", "Printer on floor 3 jams"),
				Item("Incident#", "A2", "E-mail does not arrive"),
				Item("FRS_Knowledge#", "K1", "How to clear a printer jam")
			};
			Assert.Equal(ElasticSearchOperationResult.Succeeded, SearchAPI.UpdateIndex(items, "tenant-q3", "Admin").Status);

			var found = ElasticSearchStandIn.ElasticSearchServer.At("http://127.0.0.1:9200/").Search("tenant-q3_admin", "printer jam", 10);
			// A2 has neither word. Ordering the ids makes the comparison independent of search
			// ranking.
			Assert.Equal(new[] { "A1", "K1" }, found.Select(d => d.ObjectId).OrderBy(i => i));
		}

		[Fact]
		public void UpdatingAnIndexThatWasNotCreatedFails()
		{
			// No index was created for the SelfService role, so the update is reported as Failed.
			var answer = SearchAPI.UpdateIndex(new List<ElasticSearchSearchItem> { Item("Incident#", "B1", "VPN down") }, "tenant-q3", "SelfService");
			Assert.Equal(ElasticSearchOperationResult.Failed, answer.Status);
		}

		[Fact]
		public void ASearchIndexRuleTypedOnlyOnTheRuleRunsAsAScriptActionWhenAnIncidentIsSaved()
		{
			var response = new SaveAndActionResponse();
			object symptom = SaveIncidentUnderIndexRule("record.Symptom = 'indexed';", response);

			// the configured script host is this machine: the script runs here, on the incident being saved
			Assert.False(response.errors.HasErrors());
			Assert.Equal("indexed", symptom);
		}

		[Fact]
		public void AnIndexRuleWithoutAScriptLetsTheIncidentBeSaved()
		{
			// ElasticSearchController takes the rules' scripts from appSettings that this web.config leaves unset
			var response = new SaveAndActionResponse();
			object symptom = SaveIncidentUnderIndexRule(null, response);

			Assert.False(response.errors.HasErrors());
			Assert.Null(symptom);
		}

		/// <summary>
		/// Inserts an active business rule for Incident# inserts directly into
		/// Frs_def_businessrules. It then saves a new incident through an ObjectTransaction on the
		/// same connection and transaction, so the save sees the rule. It returns the pending
		/// record's Symptom.
		/// </summary>
		private static object SaveIncidentUnderIndexRule(string script, SaveAndActionResponse response)
		{
			// as ElasticSearchController.InsertBusinessRule writes it: "Script" on the rule, no type on its action
			var rule = new SaaS.ComponentConfigDefinition.BusinessRuleDef
			{
				Name = "[Incident#]Q3 index rule", TableRef = "Incident#", ActionType = "Script", TriggerEvent = SaaS.ComponentConfigDefinition.BusinessRuleDef.Event.Insert,
				ActionDefinition = new MetaDataDefinition.Revisions.R1.ScriptActionMetaData { TableRef = "Incident#", ExecScript = script }
			};
			var session = SaaS.Tests.Records.RecordSession.Admin();
			using (var connection = SaaS.Tests.Records.RecordSession.Open(session))
			{
				connection.StartTransaction();
				using (var insert = new Insert("Frs_def_businessrules") { Connection = connection })
				{
					insert.SetValue("RecId", ODB.NewGuid());
					insert.SetValue("Name", rule.Name);
					insert.SetValue("TableRef", rule.TableRef);
					insert.SetValue("ActionType", rule.ActionType);
					insert.SetValue("Disable", false);
					// Definition holds the whole rule serialized as JSON, including its script
					// action.
					insert.SetValue("Definition", JsonReadWrite.JsonObject.ObjectToJson(rule));
					insert.Execute();
				}
				var transaction = new ObjectTransaction(session, connection);
				// "(new1)" is the temporary key of the new record and is used again to read its
				// value after Execute.
				transaction.AddInsert(true, "Incident#", "(new1)", new Dictionary<string, object> { { "Subject", "Plotter toner smears" } }, response.errors);
				// Errors raised while executing are collected in response.errors, which the tests
				// check.
				transaction.Execute(response.errors, new ExecuteAction(), response);
				return transaction.GetCurrentValue("(new1)", "Symptom");
			}
		}

		private static ElasticSearchSearchItem Item(string tableRef, string id, string subject)
		{
			// Data nests the field values under the item's own table ref.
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
