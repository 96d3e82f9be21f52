/*
 * Covers the admin's Gantt chart definitions (save, list, read, delete, and refusing a taken name)
 * and the tasks and dependencies GanttController reads from the seeded "Change Plan" of one
 * change. A second class checks that MetaDataLocalization collects a table's and a grid's display
 * texts under property paths and returns translated copies that keep every field and column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Tests.Admin;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.ObjectWorkspace;
using Xunit;

namespace SaaS.Tests.Workspace
{
	/// <summary>Gantt charts designed by the admin: saved to Frs_def_ganttchart, listed, read and deleted; a change's chart shown.</summary>
	public class GanttChartTests
	{
		[Fact]
		public void TwoSavedGanttChartsAreListedReadAndOneIsDeleted()
		{
			var session = AdminSession.Admin();
			// Six hex characters keep the chart names unique across runs.
			string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
			foreach (var name in new[] { "Plan" + suffix, "Old" + suffix })
			{
				AppDesignCtrl.SaveGanttChart(new GanttChartMetaData
				{
					GanttChartName = name, TableRef = "Change#", DisplayName = name, MilestoneTableRef = "Change#",
					MilestoneStartDateFieldRef = "ScheduledStartDate", MilestoneSubject = "$(Subject)", TaskTableRef = "Task#Assignment", TaskSubject = "Task $(Subject)"
				}, true, session);
			}

			var names = AppDesignCtrl.GetAllGanttCharts(session).Select(g => g.Name).ToList();
			Assert.Contains("Plan" + suffix, names);
			Assert.Contains("Old" + suffix, names);
			var chart = AppDesignCtrl.GetGanttChart("Plan" + suffix, session);
			// The subject is stored with its expressions replaced by numbered slots, and
			// ExpressionsTextTask lists them in slot order.
			Assert.Equal("Task $(0)", chart.GanttChartData.TaskSubject);
			Assert.Equal(new[] { "$(Subject)" }, chart.ExpressionsTextTask);

			// The chart is used nowhere else, so it is deleted and reported as not referenced.
			Assert.False(AppDesignCtrl.DeleteGanttChart("Old" + suffix, session).Referenced);
			Assert.Null(global::DataLayer.Meta.Readonly.Get<IGanttChartMetaData>("Old" + suffix, session));
			// Saving with true under a name that is still in use throws a UserInterfaceException.
			Assert.Throws<UserInterfaceException>(() => AppDesignCtrl.SaveGanttChart(new GanttChartMetaData { GanttChartName = "Plan" + suffix, TableRef = "Change#" }, true, session));
		}

		[Fact]
		public void TheSeededChangePlanShowsMilestonesTasksAndTheirOrder()
		{
			var session = AdminSession.Admin();
			const string change = "C34BE4CFA15C5B7C3A350B791A9F86DF";
			// Milestones and their tasks come back as one flat list, linked by ParentId.
			var items = GanttController.GetObjectTasks("Change Plan", change, session);
			Assert.Equal(new[] { "Back up the mailboxes", "Install the cumulative update", "Notify the users", "Prepare", "Upgrade", "Verify the mail flow" }, items.Select(i => i.Name).OrderBy(n => n));
			var upgrade = items.Single(i => i.Name == "Upgrade");
			Assert.True(upgrade.IsMilestone);
			Assert.Equal(40m, upgrade.PercentDone);
			var install = items.Single(i => i.Name == "Install the cumulative update");
			Assert.Equal(upgrade.Id, install.ParentId);
			// End dates are ISO-formatted strings without a time zone.
			Assert.Equal("2026-02-01T22:30:00", install.EndDate);
			// The right label shows the task's percent done with two decimals and a percent sign.
			Assert.Equal("50.00%", install.RightLabel);
			Assert.True(items.Single(i => i.Name == "Verify the mail flow").IsEndDateNull);

			var order = GanttController.GetObjectGanttTaskDependencies("Change Plan", change, session);
			Assert.Equal(3, order.Count);
			Assert.Contains(order, d => d.From == items.Single(i => i.Name == "Notify the users").Id && d.To == install.Id);
			// An unknown chart name gives an empty list rather than an exception.
			Assert.Empty(GanttController.GetObjectTasks("No Such Plan", change, session));
		}
	}

	/// <summary>Business object names are localizable metadata: collected for the export and translated on reading.</summary>
	public class MetadataLocalizationTests
	{
		[Fact]
		public void TableFieldAndGridColumnNamesAreCollectedAndTranslated()
		{
			var session = AdminSession.Admin();
			var table = (TableMetaData)global::DataLayer.Meta.Readonly.Get<ITableMetaData>("Change#", session);
			// Paths such as "Fields/Subject/DisplayName" name each localizable value within the
			// table.
			var values = MetaDataLocalization.CollectLocalizableValues(table).ToDictionary(v => v.PropertyPath, v => v.Value);
			Assert.Equal(table.DisplayName, values["DisplayName"]);
			Assert.Equal(table.Fields["Subject"].DisplayName, values["Fields/Subject/DisplayName"]);

			// The translation returns a new object, so the original table keeps its own names.
			var german = (TableMetaData)MetaDataLocalization.TranslateLocalizableValues("de-DE", table,
				new Dictionary<string, string> { { "DisplayName", "Aenderung" }, { "Fields/Subject/DisplayName", "Betreff" } });
			Assert.Equal("Aenderung", german.DisplayName);
			Assert.Equal("Betreff", german.Fields["Subject"].DisplayName);
			Assert.Equal(table.Fields.Count, german.Fields.Count);

			var grid = (GridMetaData)global::DataLayer.Meta.Readonly.Get<IGridMetaData>("CI.Grid", session);
			var column = grid.Columns.First(c => c.FieldRef == "CIType");
			// A grid column's path joins its field reference and its id, so columns on the same
			// field stay apart.
			var path = $"Columns/CIType#{column.Id}/Header";
			Assert.Contains(path, MetaDataLocalization.CollectLocalizableValues(grid).Select(v => v.PropertyPath));
			var germanGrid = (GridMetaData)MetaDataLocalization.TranslateLocalizableValues("de-DE", grid, new Dictionary<string, string> { { path, "CI-Typ" } });
			Assert.Equal("CI-Typ", germanGrid.Columns.First(c => c.FieldRef == "CIType").Header);
			Assert.Equal(grid.Columns.Count, germanGrid.Columns.Count);
		}
	}
}
