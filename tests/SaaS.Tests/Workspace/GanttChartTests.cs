using System;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Tests.Admin;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Exceptions;
using Xunit;

namespace SaaS.Tests.Workspace
{
	/// <summary>Gantt charts designed by the admin (W5): saved to Frs_def_ganttchart, listed, read and deleted.</summary>
	public class GanttChartTests
	{
		[Fact]
		public void TwoSavedGanttChartsAreListedReadAndOneIsDeleted()
		{
			var session = AdminSession.Admin();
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
			Assert.Equal("Task $(0)", chart.GanttChartData.TaskSubject);
			Assert.Equal(new[] { "$(Subject)" }, chart.ExpressionsTextTask);

			Assert.False(AppDesignCtrl.DeleteGanttChart("Old" + suffix, session).Referenced);
			Assert.Null(global::DataLayer.Meta.Readonly.Get<IGanttChartMetaData>("Old" + suffix, session));
			Assert.Throws<UserInterfaceException>(() => AppDesignCtrl.SaveGanttChart(new GanttChartMetaData { GanttChartName = "Plan" + suffix, TableRef = "Change#" }, true, session));
		}
	}
}
