/*
 * Exercises hours of operation stored in the database. InsertWorkingHours saves a weekly
 * 09:00-17:00 UTC schedule on chosen days under a unique name; the controller then computes target
 * times by name and durations by id, the HoursOfOperation service lists the schedule's days while
 * a German culture is current, and an unknown name must raise an error that names it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.HoursOfOperation.Controllers;
using Xunit;

namespace SaaS.Tests.Workflow
{
	public class TargetDateTimeTests
	{
		private readonly ISessionContext _context = new SeedSession("Admin", "Admin");

		/// <summary>
		/// The returned definition is kept for its Id, which GetDuration is given; callers add a
		/// new guid to the name so that lookups by name find only this definition.
		/// </summary>
		private HOPdefinition InsertWorkingHours(string name, params DayOfWeek[] days)
		{
			var def = new HOPdefinition
			{
				Name = name,
				TimeZoneId = "UTC",
				Schedules = new List<HOPdefinition.Schedule>
				{
					new HOPdefinition.Schedule
					{
						Name = "Working hours", Open = true,
						RecurringEvent = new RecurringEvent
						{
							DTStart = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc), DTEnd = new DateTime(2026, 1, 5, 17, 0, 0, DateTimeKind.Utc),
							RRule = new RecurrencePattern
							{
								Frequency = FrequencyType.Weekly,
								ByDay = days.Select(d => new DaySpecifier { DayOfWeek = d }).ToList()
							}
						}
					}
				}
			};
			using (var conn = new Connection(_context))
			{
				HOPdatabase.InsertDef(def, _context, conn);
			}
			return def;
		}

		[Fact]
		public void TargetTimesComeFromTheStoredHoursOfOperation()
		{
			var name = "Weekdays " + ODB.NewGuid();
			var def = InsertWorkingHours(name, DayOfWeek.Monday, DayOfWeek.Wednesday);

			var monday = new DateTime(2026, 12, 21, 16, 0, 0, DateTimeKind.Utc);
			// Durations are in seconds, one per start. Monday 16:00 plus 1800 s is 16:30 the same
			// day; plus 10800 s uses one hour until 17:00, skips the closed Tuesday and takes two
			// hours of Wednesday, giving 11:00.
			var targets = HoursOfOperationController.GetTargetDateTime(name, new[] { monday, monday }, new[] { 1800, 3 * 3600 }, _context);

			Assert.Equal(new[] { new DateTime(2026, 12, 21, 16, 30, 0), new DateTime(2026, 12, 23, 11, 0, 0) }, targets);
			// From Monday 16:00 to Wednesday 11:00 the open time is 3 hours, returned as 10800
			// seconds.
			Assert.Equal(new[] { 3 * 3600 }, HoursOfOperationController.GetDuration(def.Id, new[] { monday }, new[] { targets[1] }, _context));
		}

		[Fact]
		public void TheScheduleNamesItsDaysWithSlashesUnderAnyCulture()
		{
			var name = "Mondays " + ODB.NewGuid();
			InsertWorkingHours(name, DayOfWeek.Monday);
			// Services/HoursOfOperation.asmx GetSchedule, called by a signed-in admin on a server whose culture writes dates with dots
			var request = SystemWebContext.Create("http://localhost/services/HoursOfOperation.asmx/GetSchedule", "", System.IO.TextWriter.Null);
			// The service finds its session in the items of HttpContext.Current, so token, role
			// and the admin session context are set as for a signed-in admin.
			request.Items[SaaS.WebUI.ContextConst.SessionToken] = "token";
			request.Items[SaaS.WebUI.ContextConst.SessionRole] = "Admin";
			request.Items[SaaS.WebUI.ContextConst.SessionContext] = SaaS.Tests.Admin.AdminSession.Admin();
			System.Web.HttpContext.Current = request;
			// the web configuration system that an earlier System.Web test installed reads the request's web root
			var root = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			// Walks up from the test binaries to the folder that holds the web project.
			while (!System.IO.Directory.Exists(System.IO.Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			AppDomain.CurrentDomain.SetData(".appPath", System.IO.Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			// de-DE writes dates with dots, so the assertion only passes if the day strings keep
			// slashes whatever the current culture.
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try
			{
				var days = new SaaS.WebUI.Services.HoursOfOperation().GetSchedule(name, 2026);

				Assert.Contains(days, d => d.day == "2026/12/21");
			}
			finally
			{
				// Culture, HttpContext and the web root are restored so that later tests on this
				// thread and AppDomain see none of them.
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
				System.Web.HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}
		}

		[Fact]
		public void UnknownHoursOfOperationIsAnError()
		{
			var ex = Assert.Throws<ApplicationException>(() =>
				HoursOfOperationController.GetTargetDateTime("No such hours", new[] { DateTime.UtcNow }, new[] { 60 }, _context));
			// The error message must carry the name that was looked up.
			Assert.Contains("No such hours", ex.Message);
		}
	}
}
