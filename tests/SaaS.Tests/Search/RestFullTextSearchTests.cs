/*
 * Runs the REST full-text search helper against the seeded tenant and reads a seeded saved search
 * back by its id. The helper is built with a null argument and answers rows, a total row count and
 * field metadata; an unknown object gives no rows.
 */
using System;
using HEAT.ObjectMatching.Controllers;
using SaaS.WebUI.RestAPI.Helpers;
using Xunit;

namespace SaaS.Tests.Search
{
	public class RestFullTextSearchTests
	{
		[Fact]
		public void FullTextSearchOfAnObjectPagesItsMatchingRecords()
		{
			var session = new SearchSession("Admin", "Admin");
			var result = new FullTextSearchHelper(null).GetAutocompleteResultData(session, "Incident", "printer", 5, true);

			// Only one seeded incident matches printer, and the field metadata includes
			// IncidentNumber.
			Assert.Equal(1, result.totalRows);
			Assert.Equal("Printer on floor 2 does not print", result.data[0]["Subject"]);
			Assert.Contains(result.metaData, f => f.FieldRef == "IncidentNumber");
		}

		[Fact]
		public void FullTextSearchOfAnUnknownObjectFindsNothing()
		{
			var result = new FullTextSearchHelper(null).GetAutocompleteResultData(new SearchSession("Admin", "Admin"), "NoSuchObject", "printer", 5, true);
			Assert.Empty(result.data);
		}

		[Fact]
		public void SeededSavedSearchIsFoundByItsGuid()
		{
			// The Guid is parsed from 32 hex digits without dashes and turned into the dashed
			// string form the controller is given.
			var id = new Guid("EAE1583A9CD45A7AE9D1DA5431067C2E").ToString();
			Assert.Equal("All Incident Records", SearchController.GetSearchDefinitionWithConditions(id, new SearchSession("Admin", "Admin")).Name);
		}
	}
}
