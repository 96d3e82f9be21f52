/*
 * Tests the business value dashboard's stored reports against the seeded database. A report is
 * saved as calculated parameters: a Metric counting incidents by created date, and an Expression
 * multiplying that count by a baseline value. The report is then listed, read back and calculated
 * for a date range, with monthly results written to Bradalin_BV_Result, and finally deleted.
 * Expected values are recomputed by querying the Incident table directly, so the checks follow
 * whatever incidents are seeded. The later tests cover a saved search and a group-by in metrics,
 * the offered expression functions, and refusing a delete without an id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.BusinessValueDashboard;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class BusinessValueStoredTests
	{
		/// <summary>
		/// Calculation type record ids; GetConfiguration reports them by name as "Metric" and
		/// "Expression".
		/// </summary>
		private const string Metric = "67000000000000000000000000000001";
		private const string Expression = "67000000000000000000000000000002";

		/// <summary>
		/// A calculated parameter shown in the result; config is the JSON or expression text its
		/// calculation type reads, and the baseline defaults to 0.
		/// </summary>
		private static BVDParameterItemWithSampleValues Parameter(string name, string calcTypeRecId, string config, decimal baseline = 0m) =>
			new BVDParameterItemWithSampleValues { ParameterName = name, SortOrder = 1, ShowInResult = true, IsCalculated = true, CalculationTypeRecId = calcTypeRecId, CalculationConfig = config, BaselineValue = baseline };

		[Fact]
		public void AStoredReportIsListedReadBackAndItsMonthlyResultsAreSavedFromIncidents()
		{
			var session = new SeedSession("Admin", "Admin");
			string name = "BVD " + Guid.NewGuid().ToString("N").Substring(0, 8);
			// A null id creates a new report and returns its RecId. Saved multiplies Logged by the
			// Saved parameter's own baseline of 1.5.
			string reportId = BVDController.SaveConfiguration(null, name, "{}", new List<BVDParameterItemWithSampleValues>
			{
				Parameter("Logged", Metric, "{\"Object\":\"Incident\",\"DateRangeField\":\"CreatedDateTime\",\"AggregateBy\":\"count\"}"),
				Parameter("Saved", Expression, "$(Logged * Baseline.Saved)", 1.5m)
			}, session);
			try
			{
				Assert.Contains(BVDController.GetReports(session), r => r.RecId == reportId && r.Name == name);
				var config = BVDController.GetConfiguration(reportId, session);
				Assert.Equal(new[] { "Metric", "Expression" }, config.Select(p => p.CalculationType).ToArray());
				Assert.Equal(1.5m, config.Single(p => p.ParameterName == "Saved").BaselineValue);

				// Calculates March 2025 and stores its monthly results; the next test passes true
				// with an open range to replace every stored month.
				BVDController.Async_Call(reportId, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), config, session, false);

				// Counts March incidents in code, with April 1 as an exclusive bound, to get the
				// expected Logged value.
				int logged;
				using (var c = new Connection(session))
				using (var q = new Query { Connection = c })
				{
					q.AddTable("Incident");
					q.AddFields("CreatedDateTime");
					logged = q.Select(r => r.tf["CreatedDateTime"].FetchDateTime()).Count(d => d >= new DateTime(2025, 3, 1) && d < new DateTime(2025, 4, 1));
				}
				using (var c = new Connection(session))
				using (var q = new Query { Connection = c })
				{
					q.AddTable("Bradalin_BV_Result");
					q.AddFields("ParamName", "ParamValue");
					q.AddWhere(r => r.tf["ReportLink_RecID"] == reportId);
					var results = q.Select(r => Tuple.Create(r.tf["ParamName"].GetString(), r.tf["ParamValue"].FetchDecimal() ?? 0m)).ToDictionary(t => t.Item1, t => t.Item2);
					// A zero count would make Logged and Saved both 0 and prove little, so the
					// seed must hold March incidents.
					Assert.NotEqual(0, logged);
					Assert.Equal(logged, results["Logged"]);
					// For example, 4 logged incidents give Saved = 4 × 1.5 = 6.
					Assert.Equal(logged * 1.5m, results["Saved"]);
				}
			}
			finally
			{
				// Delete returns true and also removes the parameters and the report entry, as the
				// two reads after the finally block confirm.
				Assert.True(BVDController.DeleteConfiguration(reportId, session));
			}
			Assert.Empty(BVDController.GetConfiguration(reportId, session));
			Assert.DoesNotContain(BVDController.GetReports(session), r => r.RecId == reportId);
		}

		[Fact]
		public void ABaselineChangeOverTheWholeRangeReplacesEveryStoredMonth()
		{
			var session = new SeedSession("Admin", "Admin");
			string reportId = BVDController.SaveConfiguration(null, "BVD " + Guid.NewGuid().ToString("N").Substring(0, 8), "{}", new List<BVDParameterItemWithSampleValues>
			{
				Parameter("Logged", Metric, "{\"Object\":\"Incident\",\"DateRangeField\":\"CreatedDateTime\",\"AggregateBy\":\"count\"}"),
				Parameter("Saved", Expression, "$(Logged * Baseline.Saved)", 1.5m)
			}, session);
			try
			{
				var config = BVDController.GetConfiguration(reportId, session);
				// Stores March through May: three months of Logged and Saved.
				BVDController.Async_Call(reportId, new DateTime(2025, 3, 1), new DateTime(2025, 5, 31), config, session, false);
				// Raises the baseline to 2 and saves it over the same report id.
				config.Single(p => p.ParameterName == "Saved").BaselineValue = 2m;
				BVDController.SaveConfiguration(reportId, null, "{}", config, session);
				// Recalculates over the widest range with true. The rows must then be replaced,
				// not added: 3 months × 2 parameters = 6 rows, each Saved its month's Logged × 2.
				BVDController.Async_Call(reportId, DateTime.MinValue, DateTime.MaxValue, config, session, true);

				using (var c = new Connection(session))
				using (var q = new Query { Connection = c })
				{
					q.AddTable("Bradalin_BV_Result");
					q.AddFields("ResultDate", "ParamName", "ParamValue");
					q.AddWhere(r => r.tf["ReportLink_RecID"] == reportId);
					var rows = q.Select(r => Tuple.Create(r.tf["ResultDate"].FetchDateTime(), r.tf["ParamName"].GetString(), r.tf["ParamValue"].FetchDecimal() ?? 0m)).ToList();
					Assert.Equal(6, rows.Count);
					foreach (var saved in rows.Where(r => r.Item2 == "Saved"))
					{
						Assert.Equal(rows.Single(r => r.Item2 == "Logged" && r.Item1 == saved.Item1).Item3 * 2m, saved.Item3);
					}
				}
			}
			finally
			{
				BVDController.DeleteConfiguration(reportId, session);
			}
		}

		[Fact]
		public void AMetricKeepsToItsSavedSearchAndCountsGroupsAndTheExpressionFunctionsAreOffered()
		{
			var session = new SeedSession("Admin", "Admin");
			// A saved search matching Priority = 3, so the Priority3 metric counts fewer incidents
			// than all of March.
			var search = new SearchDefinition
			{
				Name = "BVD priority 3 " + Guid.NewGuid().ToString("N").Substring(0, 6),
				ObjectId = "Incident#",
				Conditions = new List<SearchCondition> { new SearchCondition { ObjectId = "Incident#", FieldName = "Priority", FieldType = "Text", Condition = "=", FieldValue = "3", JoinRule = "and" } },
				LastModified = DateTime.UtcNow
			};
			SearchController.SaveSearch(search, "Admin", session, true);
			try
			{
				// as the dashboard's editor sends them, with their calculation type by name
				var items = new List<BVDParameterItemWithSampleValues>
				{
					Parameter("Priority3", Metric, "{\"Object\":\"Incident\",\"SearchId\":\"" + search.Id + "\",\"DateRangeField\":\"CreatedDateTime\",\"AggregateBy\":\"count\"}"),
					Parameter("Priorities", Metric, "{\"Object\":\"Incident\",\"DateRangeField\":\"CreatedDateTime\",\"AggregateBy\":\"count\",\"GroupBy\":\"Priority\"}")
				};
				// Sets the type by name, the way the editor sends it, alongside the record id.
				items.ForEach(p => p.CalculationType = "Metric");
				// Calculates without storing, since the report id is null. DataPeriodItems[0] is
				// March, and its MonthYear keys each parameter's value.
				var data = BVDController.CalculateAndGetData(null, new DateTime(2025, 3, 1), new DateTime(2025, 5, 31), items, session);

				List<string> priorities;
				using (var c = new Connection(session))
				using (var q = new Query { Connection = c })
				{
					q.AddTable("Incident");
					q.AddFields("CreatedDateTime", "Priority");
					// Priorities of March incidents, from which the expected counts are worked out
					// in code.
					priorities = q.Select(r => Tuple.Create(r.tf["CreatedDateTime"].FetchDateTime(), r.tf["Priority"].FetchString()))
						.Where(t => t.Item1 >= new DateTime(2025, 3, 1) && t.Item1 < new DateTime(2025, 4, 1)).Select(t => t.Item2).ToList();
				}
				string march = data.DataPeriodItems[0].MonthYear;
				// Requires incidents of other priorities in March, so the search filter actually
				// removes some.
				Assert.NotEqual(priorities.Count, priorities.Count(pr => pr == "3"));
				Assert.Equal(priorities.Count(pr => pr == "3"), Convert.ToInt32(data.ParameterValues.Single(p => (string)p["ParameterName"] == "Priority3")[march]));
				// With GroupBy, a count metric gives the number of distinct priorities, not
				// incidents; for example, priorities 3, 3 and 2 give 2.
				Assert.Equal(priorities.Distinct().Count(), Convert.ToInt32(data.ParameterValues.Single(p => (string)p["ParameterName"] == "Priorities")[march]));
			}
			finally
			{
				SearchController.DeleteSearch(search.Id, session);
			}

			// Each function entry holds its name at index 0 and its category at index 1.
			Assert.Contains(BVDController.GetAvailableFunctions(session), f => f[0] == "CurrentDateTime" && f[1] == "System Functions");
		}

		[Fact]
		public void DeletingAReportWithoutAnIdIsRefused()
		{
			// An empty id makes DeleteConfiguration return false.
			Assert.False(BVDController.DeleteConfiguration("", new SeedSession("Admin", "Admin")));
		}
	}
}
