/*
 * Tests link-field lookups, grid keyword and saved-search filtering, pick-list constraint checks
 * and offering access rights, each run through the _admin session. Manufacturers and GridSubjects
 * turn the controllers' JSON or row results into plain string lists for the assertions.
 * WithIncidents inserts tagged incidents, passes the tag to the test and deletes those rows in a
 * finally block, so no other test finds them. Names built from a fresh GUID fragment let a search
 * on that fragment match only the rows of the current run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models.Access;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json.Linq;
using SaaS.Tests.ServiceCatalog;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Records
{
	/// <summary>
	/// The link-field dialog's search value filters the linked records (a Field condition, "->" = contains);
	/// an offering's access rows (Frs_ServiceCatalog_Access) give a user the rights of the rows for his org unit.
	/// </summary>
	public class LinkFieldSearchTests
	{
		/// <summary>
		/// User1Id and User1OrgUnit are a seeded user and his org unit; OtherOrgUnit is another
		/// unit, whose offering the rights test expects User1 to be refused.
		/// </summary>
		private const string User1Id = "6079D45FF0700CEDB2729BB1B3CD26D9", User1OrgUnit = "47442BF104501475B3AE4932844FD0BB", OtherOrgUnit = "207A63E52364A3046D973EE8251FBAC3";
		private readonly CatalogSession _admin = new CatalogSession("Admin", "Admin");

		private List<string> Manufacturers(string searchValue)
		{
			// A null or empty searchValue is passed straight through to the link-field select.
			var data = new LinkFieldController(_admin).GetLinkFieldSelectData(new LinkFieldSelectParams { tableRef = "Manufacturer#", controlFieldName = "Manufacturer", searchValue = searchValue });
			var grid = JObject.Parse(data.gridData);
			// Rows are keyed by the column's mapping, not by its field name, so the mapping of the
			// Manufacturer column is looked up in the grid's metadata first.
			var mapping = (string)grid["metaData"]["fields"].First(f => (string)f["name"] == "Manufacturer")["mapping"];
			return grid["rows"].Select(r => (string)r[mapping]).ToList();
		}

		[Fact]
		public void ALinkFieldsPromptsAreTheLinkedRecordsContainingTheText()
		{
			// a link field's type-ahead (FormService.GetLinkFieldPrompts, QuickActionsService.GetLinkFieldValuesList) names the linked object by its table ref
			Func<string, List<string>> prompts = text => new LinkFieldController(_admin).GetLinkFieldPrompts("Incident#", "Profile#Employee", text, 10, true, "DisplayName", false, "RecId", null)
				.data.Select(r => (string)r["DisplayName"]).OrderBy(n => n).ToList();

			// The prompts are sorted, so the order the controller returns them in does not matter;
			// "User" matches both seeded employees.
			Assert.Equal(new[] { "User One", "User Two" }, prompts("User"));
			// Text that matches no record gives an empty list.
			Assert.Empty(prompts("Nobody"));
		}

		[Fact]
		public void SearchValueKeepsTheLinkedRecordsStartingWithIt()
		{
			var tag = "Lnk" + Guid.NewGuid().ToString("N").Substring(0, 8);
			using (var c = new Connection(_admin))
				foreach (var name in new[] { tag + "Acme", tag + "Beta" })
					using (var insert = new Insert("Manufacturer") { Connection = c })
					{
						insert.SetValue("RecId", ODB.NewGuid());
						insert.SetValue("Manufacturer", name);
						insert.Execute();
					}

			// With a tag like "Lnk1a2b3c4d", the search "Lnk1a2b3c4dA" keeps only
			// "Lnk1a2b3c4dAcme".
			Assert.Equal(new[] { tag + "Acme" }, Manufacturers(tag + "A"));
			Assert.Empty(Manufacturers(tag + "Z"));
			// An empty search value applies no filter, so Beta is listed too.
			Assert.Contains(tag + "Beta", Manufacturers(""));
		}

		[Fact]
		public void WithoutAGridNameTheLinkedObjectsOwnListIsShown()
		{
			// FormService.GetLinkFieldSelectData, and GetLinkFieldSelectDataWithGridName for an abstract object's grid
			Func<string, string> grid = tableRef => new LinkFieldController(_admin).GetLinkFieldSelectData(new LinkFieldSelectParams { tableRef = tableRef, controlFieldName = "RecId" }).gridName;
			Assert.Equal("Incident.Grid", grid("Incident#"));
			Assert.Equal("Profile.Grid", grid("Profile#Employee"));
			// An unknown table ref throws, with a message that names the table.
			Assert.Equal("List is not found for table 'Nope#'.", Assert.ThrowsAny<Exception>(() => grid("Nope#")).Message);
		}

		/// <summary>
		/// The first requested field comes back under the key "f0", here Subject.
		/// </summary>
		private List<string> GridSubjects(HEAT.WebUI.ClientObjectQuery.Query query) =>
			new SaaS.WebUI.ClientData.ClientObjectQuery(new FixedSession { SessionContext = _admin }).Run(query, 0, 50).Data.Select(r => (string)r["f0"]).ToList();

		private void WithIncidents(Action<string> test, params string[] subjects)
		{
			var tag = "Kw" + Guid.NewGuid().ToString("N").Substring(0, 8);
			var ids = subjects.Select(x => ODB.NewGuid()).ToList();
			using (var c = new Connection(_admin))
				foreach (var subject in subjects)
					using (var insert = new Insert("Incident") { Connection = c })
					{
						// Subjects must be distinct, since IndexOf returns the first match and a
						// repeated subject would get the first one's RecId.
						insert.SetValue("RecId", ids[Array.IndexOf(subjects, subject)]);
						insert.SetValue("Subject", string.Format(subject, tag));
						insert.Execute();
					}
			// The rows are deleted whether the test passes or throws.
			try { test(tag); }
			finally
			{
				using (var c = new Connection(_admin))
				using (var delete = new Delete("Incident") { Connection = c })
				{
					delete.AddWhere(r => SQLFunctions.In(r.tf["RecId"], ids));
					delete.Execute();
				}
			}
		}

		[Fact]
		public void GridKeywordKeepsTheIncidentsContainingIt()
		{
			// ClientObjectQuery makes the keyword a Single condition, searched as full text
			Func<string, List<string>> search = keyword => GridSubjects(new HEAT.WebUI.ClientObjectQuery.Query
				{ ObjectName = "Incident#", Fields = { "Subject" }, FullTextQuery = new HEAT.WebUI.ClientObjectQuery.FullTextQuery { SearchKeyword = keyword } });
			WithIncidents(tag =>
			{
				// Two of the three subjects contain the tag, one at the start and one in the
				// middle; "Scanner feed error" contains none.
				Assert.Equal(new[] { tag + " reader offline", "Toner " + tag + " jam" }, search(tag).OrderBy(s => s));
				Assert.Empty(search(tag + "x"));
			}, "{0} reader offline", "Toner {0} jam", "Scanner feed error");
		}

		[Fact]
		public void SavedSearchWithoutConditionTypeFilters()
		{
			// the search builder sends conditions without a type: the default (Search) is a field rule as Normal
			WithIncidents(tag =>
			{
				var search = new HEAT.ObjectMatching.Models.SearchDefinition { Name = tag, ObjectId = "Incident#", LastModified = DateTime.UtcNow,
					Conditions = new List<SearchCondition> { new SearchCondition { FieldName = "Subject", Condition = "=", FieldValue = tag + " two", JoinRule = "and" } } };
				HEAT.ObjectMatching.Controllers.SearchController.SaveSearch(search, "Admin", _admin, true);
				// The "=" condition keeps only the exact subject "{tag} two", not "{tag} one".
				Assert.Equal(new[] { tag + " two" }, GridSubjects(new HEAT.WebUI.ClientObjectQuery.Query { ObjectName = "Incident#", Fields = { "Subject" }, SearchId = search.Id.ToString() }));
				HEAT.ObjectMatching.Controllers.SearchController.DeleteSearch(search.Id, _admin);
			}, "{0} one", "{0} two");
		}

		[Fact]
		public void PickListConditionsOfTheDesignerAreScriptCompatible()
		{
			// a seeded pick list's constraint (ConditionType "Field") and the designer's untyped one are the Fixed conditions the check wants
			var list = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>("B813E1BDF4334A2614E999A1809F2247", _admin);
			// The seeded pick list's own query has to pass the script-compatibility check.
			Assert.True(ValidationListDataController.IsScriptCompatibleConstraint(list.Query));
			Assert.True(ValidationListDataController.IsScriptCompatibleConstraint(new List<SearchCondition> { new SearchCondition { FieldName = "Status", Condition = "=", FieldValue = "Active" } }));
			// A full-text condition is not script compatible.
			Assert.False(ValidationListDataController.IsScriptCompatibleConstraint(new List<SearchCondition> { new SearchCondition { ConditionType = SearchConditionType.FullText, FieldValue = "printer" } }));
		}

		/// <summary>
		/// A minimal session service that always reports a session, so ClientObjectQuery runs as
		/// _admin.
		/// </summary>
		private class FixedSession : HEAT.WebUI.ISimpleSessionService
		{
			public ISessionContext SessionContext { get; set; }
			public bool HasSession => true;
		}

		[Fact]
		public void AccessRowsOfTheUsersOrgUnitGiveTheirRights()
		{
			string Offering(string orgUnit)
			{
				var data = new ServiceReqTemplateData
				{
					strName = "Access " + Guid.NewGuid().ToString("N").Substring(0, 6),
					strStatus = ServicePublicationController.DesignStatus,
					lstParameters = new List<scServiceReqTemplateParam> { new scServiceReqTemplateParam { strName = "Reason" } }
				};
				// A single access row grants view, copy and edit to the given org unit.
				var access = new List<AccessItem> { new AccessItem { CanView = true, CanCopy = true, CanEdit = true, RelatedObjects = { { "OrganizationalUnit#.", orgUnit } } } };
				// The error callback throws, so a failed publication stops the test with its
				// message.
				return ServicePublicationController.UpdatePublication(_admin, null, data, false, true, access, false, null, () => new ExecuteAction(), null, null,
					m => throw new Exception(m.ToString())).strRecId;
			}
			Tuple<bool, bool, bool, bool, bool> Rights(string id, string loginId)
			{
				using (var c = new Connection(_admin))
					return ServiceReqTemplateController.GetAccessRightsNew(_admin, c, id, User1Id, loginId, false)[id];
			}

			var mine = Offering(User1OrgUnit);
			var others = Offering(OtherOrgUnit);

			// For the offering of his own org unit, User1 gets the first, second and fifth flags;
			// for the other unit's, none. Admin gets all five even on the other unit's offering.
			Assert.Equal(Tuple.Create(true, true, false, false, true), Rights(mine, "User1"));
			Assert.Equal(Tuple.Create(false, false, false, false, false), Rights(others, "User1"));
			Assert.Equal(Tuple.Create(true, true, true, true, true), Rights(others, "Admin"));
		}
	}
}
