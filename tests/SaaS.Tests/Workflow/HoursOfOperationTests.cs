/*
 * Checks the hours-of-operation arithmetic on definitions held only in memory. WorkingWeek builds
 * a validated Monday-to-Friday 09:00-17:00 UTC definition, optionally with extra schedules, and
 * each test asks HoursOfOperation either for the time reached after some open time from a start,
 * or for the open time between two points. Each call builds a fresh definition.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using Xunit;

namespace SaaS.Tests.Workflow
{
	public class HoursOfOperationTests
	{
		// Monday to Friday, 09:00-17:00 UTC
		private static HOPdefinition WorkingWeek(params HOPdefinition.Schedule[] more)
		{
			var schedules = new List<HOPdefinition.Schedule>
			{
				new HOPdefinition.Schedule
				{
					Name = "Working hours",
					Open = true,
					RecurringEvent = new RecurringEvent
					{
						DTStart = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc),
						DTEnd = new DateTime(2026, 1, 5, 17, 0, 0, DateTimeKind.Utc),
						RRule = new RecurrencePattern
						{
							Frequency = FrequencyType.Weekly,
							ByDay = new List<DaySpecifier>
							{
								new DaySpecifier { DayOfWeek = DayOfWeek.Monday }, new DaySpecifier { DayOfWeek = DayOfWeek.Tuesday },
								new DaySpecifier { DayOfWeek = DayOfWeek.Wednesday }, new DaySpecifier { DayOfWeek = DayOfWeek.Thursday },
								new DaySpecifier { DayOfWeek = DayOfWeek.Friday }
							}
						}
					}
				}
			};
			schedules.AddRange(more);
			var def = new HOPdefinition { Id = "HOP1", Name = "Office", TimeZoneId = "UTC", Schedules = schedules };
			HOPdefinition.Validate(def);
			return def;
		}

		[Fact]
		public void TargetTimeSkipsTheWeekend()
		{
			var friday = new DateTime(2026, 12, 18, 16, 0, 0, DateTimeKind.Utc);

			// Friday 16:00 plus two open hours: one hour runs until the 17:00 close, the weekend
			// is skipped, and the second hour runs from Monday 09:00, giving Monday 21 December
			// 10:00.
			var target = HoursOfOperation.CalcTargetDate(WorkingWeek(), friday, TimeSpan.FromHours(2));

			// DateTime equality ignores Kind, so the expected value needs no UTC marker.
			Assert.Equal(new DateTime(2026, 12, 21, 10, 0, 0), target);
			// Measured from the same Friday start to that target, only the two open hours count,
			// not the weekend.
			Assert.Equal(TimeSpan.FromHours(2), HoursOfOperation.CalcDuration(WorkingWeek(), friday, target));
		}

		[Fact]
		public void TargetTimeSkipsAClosedHoliday()
		{
			var holiday = new HOPdefinition.Schedule
			{
				Name = "Holiday",
				Open = false,
				SingleEvents = new List<SingleEvent>
				{
					new SingleEvent { Name = "Monday off", DTStart = new DateTime(2026, 12, 21, 0, 0, 0, DateTimeKind.Utc), DTEnd = new DateTime(2026, 12, 22, 0, 0, 0, DateTimeKind.Utc) }
				}
			};

			var target = HoursOfOperation.CalcTargetDate(WorkingWeek(holiday), new DateTime(2026, 12, 18, 16, 0, 0, DateTimeKind.Utc), TimeSpan.FromHours(2));

			// With Monday closed by the holiday, the second hour moves to Tuesday 09:00-10:00.
			Assert.Equal(new DateTime(2026, 12, 22, 10, 0, 0), target);
		}

		[Fact]
		public void StartTimeThatIsNotUtcIsRefused()
		{
			// A start of Local kind is refused with ApplicationException instead of being used as
			// it is.
			Assert.Throws<ApplicationException>(() =>
				HoursOfOperation.CalcTargetDate(WorkingWeek(), new DateTime(2026, 12, 18, 16, 0, 0, DateTimeKind.Local), TimeSpan.FromHours(1)));
		}
	}
}
