/*
 * Saves, defaults and deletes saved searches through SearchController and runs them through
 * CommandListController.RunSavedSearch against the seeded tenant. Tests that need their own rows
 * insert Incident records carrying a random word and save searches whose Subject condition
 * contains that word, so only their rows match. A finally block then deletes both the searches and
 * the rows by RecId. Per-user default state is read back from both the admin session and a
 * self-service session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;
using Xunit;

namespace SaaS.Tests.Search
{
	/// <summary>Saved searches (metadata in Frs_def_searches) run on the seeded tenant's records, and are saved, made default and deleted.</summary>
	public class SavedSearchTests
	{
		/// <summary>
		/// Id of a seeded saved search over knowledge records; RunSavedSearch is given it as a
		/// string.
		/// </summary>
		private const string AllKnowledge = "8014903D-979F-F7B9-1F1B-8B13D50AF4EA";

		private static readonly SearchSession Admin = new SearchSession("Admin", "Admin");

		/// <summary>
		/// A second login with another role, used to show that a user's default search is not
		/// shared.
		/// </summary>
		private static readonly SearchSession SelfService = new SearchSession("User1", "SelfService");

		[Fact]
		public void SavedSearchRunsOnTheTenantsRecords()
		{
			var session = Admin;
			Assert.Contains(SearchController.GetSavedSearchesList("FRS_Knowledge#Document", "Admin", session), s => s.Name == "All Knowledge Records");

			// Asks for the Title column sorted by Title ascending, starting at 0 and up to 10
			// items.
			var list = SaaS.WebUI.Dashboard.CommandListController.RunSavedSearch(session, null, AllKnowledge, new List<string> { "Title" }, "Title", "Ascending", 0, 10);
			var titles = list.Select(item => (string)((IDictionary<string, object>)item.data)["Title"]).ToList();
			// The titles must already be in ascending order compared without case, so the sorting
			// is done by the search run itself.
			Assert.Equal(titles.OrderBy(t => t, StringComparer.OrdinalIgnoreCase), titles);
			Assert.Contains("How to connect to the VPN", titles);
		}

		[Fact]
		public void ASubjectContainsConditionFindsTheWordAtTheStartInTheMiddleAndAtTheEnd()
		{
			// "->" is LIKE '%word%' (ClientObjectQuery's keyword fallback), as RunSavedSearch runs a saved search
			var session = Admin;
			var word = "Q1" + Guid.NewGuid().ToString("N").Substring(0, 8);
			var subjects = new[] { word + " badge reader down", "Badge " + word + " reader down", "Badge reader down " + word };
			var ids = subjects.Select(x => ODB.NewGuid()).ToList();
			using (var c = new Connection(session))
				for (int i = 0; i < subjects.Length; i++)
					using (var insert = new Insert("Incident") { Connection = c })
					{
						insert.SetValue("RecId", ids[i]);
						insert.SetValue("Subject", subjects[i]);
						insert.Execute();
					}
			var search = new SearchDefinition { Name = word, ObjectId = "Incident#", LastModified = DateTime.UtcNow,
				Conditions = new List<SearchCondition> { new SearchCondition { FieldName = "Subject", Condition = "->", FieldValue = word, ConditionType = SearchConditionType.Field } } };
			SearchController.SaveSearch(search, "Admin", session, true);
			try
			{
				var list = SaaS.WebUI.Dashboard.CommandListController.RunSavedSearch(session, null, search.Id.ToString(), new List<string> { "Subject" }, "Subject", "Ascending", 0, 10);
				// Both sides are sorted here, so only the set of subjects is compared, not the
				// order the search returned.
				Assert.Equal(subjects.OrderBy(x => x), list.Select(item => (string)((IDictionary<string, object>)item.data)["Subject"]).OrderBy(x => x));
			}
			finally
			{
				SearchController.DeleteSearch(search.Id, session);
				using (var c = new Connection(session))
				using (var delete = new Delete("Incident") { Connection = c })
				{
					delete.AddWhere(r => SQLFunctions.In(r.tf["RecId"], ids));
					delete.Execute();
				}
			}
		}

		[Fact]
		public void AnEmptyAndANotEmptyConditionFindTheRecordsWithoutAndWithTheFieldsValue()
		{
			// "0" is the field IS NULL, "!0" IS NOT NULL (the grammar's IsNull and IsNotNull); OData eq null / ne null map onto them;
			// "!=" takes the records whose field differs or is empty
			var session = Admin;
			var word = "W4" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// Two of the four rows have no symptom, which is what the empty and not-empty
			// conditions split on.
			var symptoms = new[] { "the screen stays dark", null, null, "the fan is loud" };
			var ids = symptoms.Select(x => ODB.NewGuid()).ToList();
			using (var c = new Connection(session))
				for (int i = 0; i < symptoms.Length; i++)
					using (var insert = new Insert("Incident") { Connection = c })
					{
						insert.SetValue("RecId", ids[i]);
						// Each subject carries its index, monitor 0 to monitor 3, and the word
						// that limits every search to these rows.
						insert.SetValue("Subject", word + " monitor " + i);
						insert.SetValue("Symptom", symptoms[i]);
						insert.Execute();
					}
			// Each search pairs the Subject contains-word condition with a Symptom condition
			// joined by and, so only the operator and value under test decide which rows are
			// returned.
			Func<string, string, SearchDefinition> search = (op, value) => new SearchDefinition { Name = word + op, ObjectId = "Incident#", LastModified = DateTime.UtcNow,
				Conditions = new List<SearchCondition>
				{
					new SearchCondition { FieldName = "Subject", Condition = "->", FieldValue = word, ConditionType = SearchConditionType.Field },
					new SearchCondition { FieldName = "Symptom", Condition = op, FieldValue = value, JoinRule = "and", ConditionType = SearchConditionType.Field }
				} };
			// The not-equal search compares against the first row's symptom, the screen stays
			// dark.
			var searches = new[] { search("0", ""), search("!0", ""), search("!=", symptoms[0]) };
			foreach (var s in searches)
				SearchController.SaveSearch(s, "Admin", session, true);
			try
			{
				Func<SearchDefinition, IEnumerable<string>> run = s => SaaS.WebUI.Dashboard.CommandListController.RunSavedSearch(session, null, s.Id.ToString(), new List<string> { "Subject" }, "Subject", "Ascending", 0, 10)
					.Select(item => (string)((IDictionary<string, object>)item.data)["Subject"]);
				// The empty condition returns rows 1 and 2, the two without a symptom.
				Assert.Equal(new[] { word + " monitor 1", word + " monitor 2" }, run(searches[0]));
				// The not-empty condition returns rows 0 and 3.
				Assert.Equal(new[] { word + " monitor 0", word + " monitor 3" }, run(searches[1]));
				// Row 3 differs from row 0's symptom and rows 1 and 2 are empty, so every row but
				// row 0 is returned.
				Assert.Equal(new[] { word + " monitor 1", word + " monitor 2", word + " monitor 3" }, run(searches[2]));
			}
			finally
			{
				foreach (var s in searches)
					SearchController.DeleteSearch(s.Id, session);
				using (var c = new Connection(session))
				using (var delete = new Delete("Incident") { Connection = c })
				{
					delete.AddWhere(r => SQLFunctions.In(r.tf["RecId"], ids));
					delete.Execute();
				}
			}
		}

		[Fact]
		public void SavedSearchIsSavedMadeMyDefaultAndDeleted()
		{
			var session = Admin;
			var search = new SearchDefinition
			{
				Name = "Printer problems " + Guid.NewGuid().ToString("N").Substring(0, 6),
				ObjectId = "Problem#",
				CategoryName = "Hardware",
				Conditions = new List<SearchCondition> { new SearchCondition { FieldName = "Subject", Condition = "=", FieldValue = "Printer", ConditionType = SearchConditionType.Field } },
				LastModified = DateTime.UtcNow
			};
			// Once saved with a category, the search is found by its object and name, and its
			// category shows in the category list.
			SearchController.SaveSearch(search, "Admin", session, true);
			Assert.Equal(search.Id, SearchController.GetSearchId("Problem#", search.Name, session));
			Assert.Contains(SearchController.GetCategoriesList("Problem#", "Admin", session), c => c.original == "Hardware");

			// Makes it the admin's default for Problem#; the default read back carries its
			// conditions as a serialized Query string.
			SearchController.SetSearchMyDefault(search.Id.ToString(), "Problem#", true, "Admin", session);
			var myDefault = SearchController.GetDefaultSearchDefinition("Problem#", session);
			Assert.Equal(search.Name, myDefault.Name);
			// The Query JSON deserializes to the single Subject condition, whose value is Printer.
			Assert.Equal("Printer", new ExtJs.JavaScriptSerializer().Deserialize<List<SearchCondition>>(myDefault.Query).Single().FieldValue);

			SearchController.DeleteSearch(search.Id, session);
			Assert.Equal(Guid.Empty, SearchController.GetSearchId("Problem#", search.Name, session));
			// Deleting the search also drops it as the default: no id is found under its name and
			// no default remains for Problem#.
			Assert.Null(SearchController.GetDefaultSearchDefinition("Problem#", session));
		}

		[Fact]
		public void DefaultSearchIsKeptPerUserUntilReset()
		{
			var session = Admin;
			// The conditions are saved as a JSON string under the workspace, object and grid names
			// for the admin user.
			SearchController.SaveDefaultSearch("Workspace", "Incident#", "Grid", "[{\"FieldName\":\"Status\",\"FieldValue\":\"Active\"}]", "Admin", session);
			Assert.Contains("Active", SearchController.LoadDefaultSearch("Workspace", "Incident#", "Grid", session));
			// The self-service session reads nothing under the same names, so one user's default
			// is not another's.
			Assert.Null(SearchController.LoadDefaultSearch("Workspace", "Incident#", "Grid", SelfService));

			// After the reset the admin reads null again.
			SearchController.ResetDefaultSearch("Workspace", "Incident#", "Grid", session);
			Assert.Null(SearchController.LoadDefaultSearch("Workspace", "Incident#", "Grid", session));
		}
	}
}
