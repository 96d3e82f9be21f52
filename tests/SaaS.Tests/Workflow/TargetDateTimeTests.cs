using System;
using System.Collections.Generic;
using DataLayer;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.HoursOfOperation.Controllers;
using Xunit;

namespace SaaS.Tests.Workflow
{
	public class TargetDateTimeTests
	{
		private readonly ISessionContext _context = new SeedSession("Admin", "Admin");

		[Fact]
		public void TargetTimesComeFromTheStoredHoursOfOperation()
		{
			var name = "Weekdays " + ODB.NewGuid();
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
								ByDay = new List<DaySpecifier> { new DaySpecifier { DayOfWeek = DayOfWeek.Monday }, new DaySpecifier { DayOfWeek = DayOfWeek.Wednesday } }
							}
						}
					}
				}
			};
			using (var conn = new Connection(_context))
			{
				HOPdatabase.InsertDef(def, _context, conn);
			}

			var monday = new DateTime(2026, 12, 21, 16, 0, 0, DateTimeKind.Utc);
			var targets = HoursOfOperationController.GetTargetDateTime(name, new[] { monday, monday }, new[] { 1800, 3 * 3600 }, _context);

			Assert.Equal(new[] { new DateTime(2026, 12, 21, 16, 30, 0), new DateTime(2026, 12, 23, 11, 0, 0) }, targets);
			Assert.Equal(new[] { 3 * 3600 }, HoursOfOperationController.GetDuration(def.Id, new[] { monday }, new[] { targets[1] }, _context));
		}

		[Fact]
		public void UnknownHoursOfOperationIsAnError()
		{
			var ex = Assert.Throws<ApplicationException>(() =>
				HoursOfOperationController.GetTargetDateTime("No such hours", new[] { DateTime.UtcNow }, new[] { 60 }, _context));
			Assert.Contains("No such hours", ex.Message);
		}
	}
}
