/*
 * Holds two database-backed test classes. The first builds chart XML with a date grouping unit and
 * a between-dates filter, runs it through DashboardPartController.GetChartData, and flattens each
 * point to "label=count". The second builds the metadata reverse index if it is not yet populated.
 * It then runs the metadata reference check behind deleting a data workspace inside a temporary
 * System.Web request. The index is cleared afterwards only when this test built it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using DataLayer;
using DataLayer.MetaData.ReverseIndex;
using HEAT.ObjectMatching.Controllers;
using SaaS.Tests.DataLayer;
using SaaS.WebUI;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Dashboard;
using Xunit;

namespace SaaS.Tests.Reports
{
	/// <summary>
	/// A dashboard chart whose query groups incidents by their created date (GroupByDateTime) and keeps those created
	/// between two dates (BetweenDateTime), over the spring 2025 incidents of 44-dash.sql.
	/// </summary>
	public class DashboardDateGroupingTests
	{
		/// <summary>
		/// A null unit leaves the Unit element out, which the query reports as an error.
		/// CreatedDateTime becomes the label and the count becomes the value, both read back
		/// prefixed with the series id as s1_Label and s1_Value.
		/// </summary>
		private static string Chart(string unit, string start, string end) =>
			"<Dashboard><Items><Item Id=\"c1\"><View><HAxis Series=\"s1\" LabelField=\"Label\"/></View><Series><Item Id=\"s1\" LabelField=\"Label\" ValueField=\"Value\"><Query>" +
			"<From Object=\"Incident\"/><Fields><Field Name=\"CreatedDateTime\" As=\"Label\"/><Field Function=\"count:\" As=\"Value\"/></Fields>" +
			"<GroupByDateTime>" + (unit == null ? "" : "<Unit Value=\"" + unit + "\"/>") + "<Field Name=\"Label\"/></GroupByDateTime><OrderBy><Field Name=\"CreatedDateTime\" As=\"Label\"/></OrderBy>" +
			"<Where><BetweenDateTime><Field Name=\"CreatedDateTime\"/><Start Value=\"" + start + "\"/><End Value=\"" + end + "\"/></BetweenDateTime></Where>" +
			"</Query></Item></Series></Item></Items></Dashboard>";

		private static string[] Counts(string unit, string start, string end) =>
			DashboardPartController.GetChartData("d1", "c1", null, new Dictionary<string, object>(), new SeedSession("Admin", "Admin"), Chart(unit, start, end))
				.Select(p => p["s1_Label"] + "=" + p["s1_Value"]).ToArray();

		[Fact]
		public void IncidentsAreCountedByCreatedMonthAndDayBetweenTwoDates()
		{
			// Labels are MM/dd/yyyy, and a month group shows the month's first day; for example,
			// 03/01/2025=3 counts the three incidents created in March.
			Assert.Equal(new[] { "03/01/2025=3", "04/01/2025=1", "05/01/2025=1" }, Counts("month", "2025-03-01", "2025-05-31"));
			Assert.Equal(new[] { "03/03/2025=2", "03/20/2025=1", "04/07/2025=1" }, Counts("day", "2025-03-01", "2025-04-30"));
			Assert.Equal(new[] { "03/17/2025=1", "04/07/2025=1", "05/12/2025=1" }, Counts("week", "2025-03-10", "2025-05-31"));
		}

		[Fact]
		public void AGroupingWithoutUnitOrAnUnreadableDateIsReported()
		{
			// A missing unit and an end date that cannot be read both throw, with messages naming
			// the problem.
			Assert.Contains("group by date has no unit and name", Assert.ThrowsAny<Exception>(() => Counts(null, "2025-03-01", "2025-04-30")).Message);
			Assert.Contains("Invalid BetweenDateTime", Assert.ThrowsAny<Exception>(() => Counts("month", "2025-03-01", "not a date")).Message);
		}
	}

	/// <summary>
	/// Deleting a URL data workspace (Save.asmx PreDeleteObject) once the metadata reverse index is built: the data workspaces
	/// are read for the request's session, and one that a role workspace shows (35-workspace2.sql) is not deleted.
	/// </summary>
	public class DataWorkspaceReferenceTests
	{
		[Fact]
		public void ADataWorkspaceThatARoleWorkspaceShowsIsNotDeleted()
		{
			var session = new SeedSession("Admin", "Admin");
			using (var connection = new Connection(session))
			{
				var index = new MetaDataReverseIndexContext(session, connection);
				// Builds the index only when it is empty and remembers that, so the finally block
				// clears only an index this test built.
				bool built = !MetaDataReverseIndex.IsPopulated(index);
				if (built)
					MetaDataReverseIndex.BuildIndex(index, ObjectMatchingController.AddObjectMatchings);
				// what reads the configuration does so before the System.Web request hides App.config (SystemWebContext)
				Command.SetThreadLevelCommandTimeout(60);
				// The response goes to a throwaway StringWriter; only the request's items are
				// used.
				var request = SystemWebContext.Create("http://localhost/Services/Save.asmx/PreDeleteObject", "", new StringWriter());
				request.Items[ContextConst.SessionContext] = session;
				HttpContext.Current = request;
				try
				{
					// Runs the metadata reference check for deleting one data workspace record and
					// returns the errors it collects.
					Func<string, string[]> errors = id =>
					{
						var result = new global::DataLayer.DbMaintenance.DBMaintain.SyncResult();
						new ValidateOnSave2(session, connection, result).CheckMetadataRefs(new Dictionary<string, SaveDataItem> { { id, new SaveDataItem { objectId = id, objectType = "Bradalin_data_workspace#" } } });
						return result.Errors.ToArray();
					};
					// The workspace that a role workspace shows yields one error naming role
					// 'Admin'; an id no role workspace refers to yields none.
					Assert.Contains("role 'Admin'", errors("7C1E2A9B3D4F4A6B8C0D1E2F3A4B5C02").Single());
					Assert.Empty(errors("0123456789ABCDEF0123456789ABCDEF"));
					// The same workspace is found through the cached workspace query, where its
					// Name is "Opening hours".
					Assert.Equal("Opening hours", CachedWorkspaceData.ObjectMap.BuildQuery<CachedWorkspaceData>().Single(w => w.RecId == "7C1E2A9B3D4F4A6B8C0D1E2F3A4B5C02").Name);
				}
				finally
				{
					// The request is cleared before the index, so no later code on this thread
					// sees it.
					HttpContext.Current = null;
					if (built)
						MetaDataReverseIndex.ClearIndex(index);
				}
			}
		}
	}
}
