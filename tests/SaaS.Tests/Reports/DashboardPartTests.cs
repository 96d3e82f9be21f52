/*
 * Exercises the dashboard part controller against the tenant database. A saved chart is read back
 * field by field, and a pivot grid with the same title is refused. Chart data built from an XML
 * dashboard definition is checked for grouped sums and averages, and for adding up the values of
 * rows that share a label. The data tests insert their own rows tagged with a random run marker,
 * chart them through GetChartData, and delete them by RecId in a finally block so that reruns
 * start clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.Dashboard;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class DashboardPartTests
	{
		[Fact]
		public void ASavedChartComesBackAndASecondPartOfTheSameNameIsRefused()
		{
			var session = new SeedSession("Admin", "Admin");
			// The random eight-character suffix keeps the title unique across runs. The first save
			// therefore cannot collide with a part from an earlier run, and the refusal below can
			// only come from this run's chart.
			string title = "Incidents by status " + Guid.NewGuid().ToString("N").Substring(0, 8);

			string id = DashboardPartController.SaveChart(title, "{\"type\":\"pie\"}", "{\"groupBy\":\"Status\"}", "Incident#", session);

			// LoadChart returns the title, the two JSON strings and the object name in the order
			// they were passed to SaveChart.
			Assert.Equal(new[] { title, "{\"type\":\"pie\"}", "{\"groupBy\":\"Status\"}", "Incident#" }, DashboardPartController.LoadChart(id, session).ToArray());
			// The pivot grid uses a different object and different JSON but the same title, so the
			// refusal rests on the name alone, even across part types.
			Assert.Throws<SaaS.WebUI.Exceptions.UserInterfaceException>(() => DashboardPartController.savePivotGridData(title, "{}", "Change#", session));
		}

		[Fact]
		public void AChartSumsAndAveragesAFieldPerGroup()
		{
			// a chart value's function over a field (sum:Price) is built on the row of the chart's own query
			var session = new SeedSession("Admin", "Admin");
			// Every inserted ItemName contains this marker and the chart's Where rule matches on
			// it, so rows from other runs or other data never enter the groups.
			string run = "R2" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// Hardware gets 10 and 20.5 and Software gets 7. The sums per group are therefore
			// 30.50 and 7.00, and the averages 15.25 and 7.00, as asserted below.
			var items = new[] { Tuple.Create("Hardware", 10m), Tuple.Create("Hardware", 20.5m), Tuple.Create("Software", 7m) };
			// The ids are made before inserting so that the finally block can delete exactly these
			// rows.
			var ids = items.Select(i => ODB.NewGuid()).ToList();
			using (var c = new Connection(session))
				for (int i = 0; i < items.Length; i++)
					using (var insert = new Insert("FRS_PriceItem") { Connection = c })
					{
						insert.SetValue("RecId", ids[i]);
						insert.SetValue("ItemName", "item " + run + " " + i);
						insert.SetValue("Type", items[i].Item1);
						insert.SetValue("Price", items[i].Item2);
						insert.SetValue("Price_Currency", "USD");
						insert.Execute();
					}
			// Builds a one-series dashboard whose query labels rows by Type, applies the given
			// function as Value, groups and orders by the label, and filters ItemName with the
			// given rule attributes. Each point is read by series id and alias joined with an
			// underscore (s1_Label, s1_Value) and rendered as label=value with two decimals in
			// invariant culture, so the assertions do not depend on the machine's locale.
			Func<string, string, Dictionary<string, object>, string[]> chart = (function, ruleValue, filter) => DashboardPartController.GetChartData("d1", "c1", null, filter, session,
				"<Dashboard><Items><Item Id=\"c1\"><View><HAxis Series=\"s1\" LabelField=\"Label\"/></View><Series><Item Id=\"s1\" LabelField=\"Label\" ValueField=\"Value\"><Query>" +
				"<From Object=\"FRS_PriceItem\"/><Fields><Field Name=\"Type\" As=\"Label\"/><Field Function=\"" + function + "\" As=\"Value\"/></Fields><GroupBy><Field As=\"Label\"/></GroupBy>" +
				"<OrderBy><Field As=\"Label\"/></OrderBy><Where><Rule Field=\"ItemName\" Condition=\"-&gt;\" " + ruleValue + "/></Where></Query></Item></Series></Item></Items></Dashboard>")
				.Select(p => p["s1_Label"] + "=" + Convert.ToDecimal(p["s1_Value"]).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).ToArray();
			try
			{
				var noFilter = new Dictionary<string, object>();
				// Here the run marker is written into the rule itself. The third call gets the
				// same marker through the filter instead and must give the same sums.
				Assert.Equal(new[] { "Hardware=30.50", "Software=7.00" }, chart("sum:Price", "Value=\"" + run + "\"", noFilter));
				Assert.Equal(new[] { "Hardware=15.25", "Software=7.00" }, chart("avg:Price", "Value=\"" + run + "\"", noFilter));
				// a rule's ParamValue names the value of the chart's filter that it takes
				Assert.Equal(new[] { "Hardware=30.50", "Software=7.00" }, chart("sum:Price", "ParamValue=\"Run\"", new Dictionary<string, object> { { "Run", run } }));
			}
			finally
			{
				using (var c = new Connection(session))
				using (var delete = new Delete("FRS_PriceItem") { Connection = c })
				{
					// Deleting by the recorded RecIds removes only this run's rows, even when an
					// assertion has failed.
					delete.AddWhere(r => SQLFunctions.In(r.tf["RecId"], ids));
					delete.Execute();
				}
			}
		}

		[Fact]
		public void AChartAddsTheDecimalValuesOfRowsWithTheSameLabel()
		{
			// without a function or grouping each row is a point, and the points of one label are added up
			var session = new SeedSession("Admin", "Admin");
			// The marker becomes the Subject of both tasks and is also the equality filter, so
			// only these two rows are charted.
			string run = "R3" + Guid.NewGuid().ToString("N").Substring(0, 8);
			var percents = new[] { 10m, 20.5m };
			var ids = percents.Select(p => ODB.NewGuid()).ToList();
			using (var c = new Connection(session))
				for (int i = 0; i < percents.Length; i++)
					using (var insert = new Insert("MilestoneTask") { Connection = c })
					{
						insert.SetValue("RecId", ids[i]);
						insert.SetValue("Subject", run);
						insert.SetValue("PercentComplete", percents[i]);
						insert.Execute();
					}
			try
			{
				var points = DashboardPartController.GetChartData("d1", "c1", null, new Dictionary<string, object>(), session,
					"<Dashboard><Items><Item Id=\"c1\"><View><HAxis Series=\"s1\" LabelField=\"Label\"/></View><Series><Item Id=\"s1\" LabelField=\"Label\" ValueField=\"Value\"><Query>" +
					"<From Object=\"MilestoneTask\"/><Fields><Field Name=\"Subject\" As=\"Label\"/><Field Name=\"PercentComplete\" As=\"Value\"/></Fields>" +
					"<Where><Rule Field=\"Subject\" Condition=\"=\" Value=\"" + run + "\"/></Where></Query></Item></Series></Item></Items></Dashboard>");
				// Both rows share one label, so Assert.Single requires them to be merged into one
				// point carrying 10 + 20.5 = 30.5.
				Assert.Equal(30.5m, Convert.ToDecimal(Assert.Single(points)["s1_Value"], System.Globalization.CultureInfo.InvariantCulture));
			}
			finally
			{
				using (var c = new Connection(session))
				using (var delete = new Delete("MilestoneTask") { Connection = c })
				{
					// Removes only the two tasks inserted above, whether or not the assertion
					// passed.
					delete.AddWhere(r => SQLFunctions.In(r.tf["RecId"], ids));
					delete.Execute();
				}
			}
		}
	}
}
