/*
 * Tests escalation settings, schedules and the clock engine against the seeded data layer as the
 * Admin session. Each test first saves a fresh Incident setting through NewSetting, which returns
 * the id of the setting's top schedule. The test then changes that schedule through
 * EscalationScheduleController or the setup page's services. Clock tests insert or update Incident
 * rows with a chosen LastModDateTime and run EscalationEngine.Pass over a time window containing
 * it. Watch then reads the clock state and target that the pass wrote to the engine's watch table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.Escalation.src.controllers;
using SaaS.WebUI.Escalation.src.entities;
using WorkflowEngineStandIn;
using Xunit;

namespace SaaS.Tests.Escalation
{
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own _context, while the
	/// data they write stays in the shared database.
	/// </summary>
	public class EscalationTests
	{
		/// <summary>
		/// Every controller, connection and engine pass in this class uses this one session.
		/// </summary>
		private readonly ISessionContext _context = new SeedSession("Admin", "Admin");

		// an escalation setting on a new business object's designer name, with its clock control conditions
		private string NewSetting(string objectType, string linkField)
		{
			// Clock controls map Status values to clock states by name only; the ids are filled in
			// below before the save.
			var setting = new EscalationSettingEntity
			{
				ObjectType = objectType, Name = objectType + " resolution", ClockControlFieldName = "Status", ObjectLinkFieldName = linkField,
				ClockControls = new List<EscalationClockControlEntity>
				{
					new EscalationClockControlEntity { ClockControlFieldValue = "Active", ClockStateName = "Running" },
					new EscalationClockControlEntity { ClockControlFieldValue = "Waiting for Customer", ClockStateName = "Paused" }
				}
			};
			// Resolves each clock control's ClockStateName to an id in place. This must run before
			// the save, which stores the ids; the first test checks that each one is non-empty.
			new EscalationClockControlController(_context).SetClockControlIdsByNames(setting.ClockControls);
			// The return value is the id of the setting's top schedule, not the setting's id.
			// Tests reach the setting through schedule.SettingId.
			return new EscalationSettingController(_context).SaveSettingAndReturnScheduleId(setting);
		}

		[Fact]
		public void ASavedSettingHasItsTopScheduleAndClockStates()
		{
			// The link field name carries eight random hex characters, so settings saved by
			// earlier tests or runs on the same object never collide.
			var scheduleId = NewSetting("Incident", "Link" + Guid.NewGuid().ToString("N").Substring(0, 8));

			var schedule = new EscalationScheduleController(_context).GetScheduleById(scheduleId);
			var setting = new EscalationSettingController(_context).GetSettingById(schedule.SettingId, true, true);

			Assert.True(schedule.IsActive);
			Assert.Null(schedule.ParentId);
			// TableRef is the object type followed by "#": "Incident" gives "Incident#".
			Assert.Equal("Incident#", setting.TableRef);
			// Sorting both sides makes the check independent of the order in which the clock
			// controls are read back.
			Assert.Equal(new[] { "Active:Running", "Waiting for Customer:Paused" },
				setting.ClockControls.Select(c => c.ClockControlFieldValue + ":" + c.ClockStateName).OrderBy(s => s));
			Assert.All(setting.ClockControls, c => Assert.False(string.IsNullOrEmpty(c.ClockStateId)));
		}

		[Fact]
		public void ChildSchedulesFollowTheFieldValues()
		{
			var topId = NewSetting("Incident", "Link" + Guid.NewGuid().ToString("N").Substring(0, 8));
			var schedules = new EscalationScheduleController(_context);
			// the values that the escalation setup (EscalationSchedule.asmx GetInitialEscalationData) offers for its default field Priority
			var priorities = ValidationListDataController.GetValidationListDataWithoutCondition("Incident#", "Priority", "%", string.Empty, _context);
			// The validation list returns its values in the first column of each row, and Priority
			// offers exactly "1" to "5".
			Assert.Equal(new[] { "1", "2", "3", "4", "5" }, priorities.Data.Select(row => row[0].ToString()));

			// Adds one child schedule under the top for each listed value of the field.
			schedules.AddEscalationSchedules(topId, "Priority", new List<string> { "1", "2" });

			var children = schedules.GetSchedulesByParentId(topId);
			Assert.Equal(new[] { "1", "2" }, children.Select(c => c.FieldValue).OrderBy(v => v));
			Assert.All(children, c => Assert.True(c.InheritBreach && c.IsActive));
			// A child's FullName is the setting name, " - ", the field value and the field name in
			// parentheses, e.g. "Incident resolution" with Priority 2.
			Assert.Equal("Incident resolution - 2 (Priority)", children.Single(c => c.FieldValue == "2").FullName);

			// the admin grid tree opens the top schedule with its children below it
			var tree = new EscalationController(_context).GetSchedulesGridTree(topId);
			// The top schedule plus its two children gives 3 rows, and only the top row is marked
			// as having children.
			Assert.Equal(3, tree.Count);
			Assert.True(tree.Single(r => r.Id == topId).HasChildren);
		}

		[Fact]
		public void AnExceptionAddedOnTheSetupPageIsLinkedToItsSetting()
		{
			var topId = NewSetting("Incident", "Link" + Guid.NewGuid().ToString("N").Substring(0, 8));
			var schedules = new EscalationScheduleController(_context);
			var settingId = schedules.GetScheduleById(topId).SettingId;
			// AppSetup/Services/EscalationSchedule.asmx UpdateEscalationData with an added exception, in the request's session
			var request = SystemWebContext.Create("http://localhost/AppSetup/Services/EscalationSchedule.asmx/UpdateEscalationData", "", System.IO.TextWriter.Null);
			request.Items[SaaS.WebUI.ContextConst.SessionContext] = SaaS.Tests.Admin.AdminSession.Admin();
			System.Web.HttpContext.Current = request;
			// the web configuration system that an earlier System.Web test installed reads the request's web root
			var root = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			// Walks up from the test binaries' folder until a parent contains 001_SaaSWebUI. The
			// loop assumes such a folder exists above the build output.
			while (!System.IO.Directory.Exists(System.IO.Path.Combine(root.FullName, "001_SaaSWebUI")))
				root = root.Parent;
			// The finally block clears both app-domain values and the current context, so later
			// tests don't run inside this request.
			AppDomain.CurrentDomain.SetData(".appPath", System.IO.Path.Combine(root.FullName, "001_SaaSWebUI", "src"));
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			try
			{
				// SaveEscalations takes the same EscalationDetails the page posts. Each carries
				// the parent schedule and setting ids so the new exception lands under topId.
				SaaS.WebUI.AppSetup.EscalationScheduleReaderWriter.SaveEscalations(new[]
				{
					new SaaS.WebUI.AppSetup.EscalationDetails
					{
						// TotalTime 60 should come back unchanged on the child schedule for
						// Priority 3.
						FieldName = "Priority", FieldValue = "3", TotalTime = 60, ParentEscScheduleLink = topId, EscSettingRecId = settingId,
						EscSettingName = "Incident resolution", L1Percentage = 0, L2Percentage = 0, L3Percentage = 0, IsActive = true, OriginalIsActive = true
					},
					// one whose levels the page leaves unset (GetInitialEscalationData serves them as null)
					new SaaS.WebUI.AppSetup.EscalationDetails
					{
						FieldName = "Priority", FieldValue = "4", TotalTime = 45, ParentEscScheduleLink = topId, EscSettingRecId = settingId,
						EscSettingName = "Incident resolution", IsActive = true, OriginalIsActive = true
					}
				});
			}
			finally
			{
				// Restoring in this order leaves no request and no web root behind, even when the
				// save throws.
				System.Web.HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appPath", null);
				AppDomain.CurrentDomain.SetData(".appVPath", null);
			}

			// The second detail left all level percentages unset, and it must still be stored with
			// its own TotalTime of 45.
			var children = schedules.GetSchedulesByParentId(topId);
			var child = children.Single(c => c.FieldValue == "3");
			Assert.Equal(60, child.TotalTime);
			Assert.Equal(settingId, child.SettingId);
			Assert.Equal(45, children.Single(c => c.FieldValue == "4").TotalTime);
		}

		[Fact]
		public void AnExceptionDeletedOnTheSetupPageIsGone()
		{
			var topId = NewSetting("Incident", "Link" + Guid.NewGuid().ToString("N").Substring(0, 8));
			var schedules = new EscalationScheduleController(_context);
			schedules.AddEscalationSchedules(topId, "Priority", new List<string> { "1" });
			// Single() fails the test if the add created anything other than exactly one child.
			var childId = schedules.GetSchedulesByParentId(topId).Single().RecId;
			// AppSetup/Services/EscalationSchedule.asmx UpdateEscalationData with a deleted exception, in the request's session
			var request = SystemWebContext.Create("http://localhost/AppSetup/Services/EscalationSchedule.asmx/UpdateEscalationData", "", System.IO.TextWriter.Null);
			request.Items[SaaS.WebUI.ContextConst.SessionContext] = SaaS.Tests.Admin.AdminSession.Admin();
			// UpdateEscalationData also finds its session through HttpContext.Current. This call
			// needs no web root, so only the context is set and cleared.
			System.Web.HttpContext.Current = request;
			try
			{
				// A package with only Deleted filled, and only the RecId in each entry, is enough
				// to remove that exception.
				new SaaS.WebUI.AppSetup.EscalationService().UpdateEscalationData(new SaaS.WebUI.AppSetup.UpdatePackage<SaaS.WebUI.AppSetup.EscalationDetails>
				{
					Deleted = new[] { new SaaS.WebUI.AppSetup.EscalationDetails { RecId = childId } }
				});
			}
			finally
			{
				System.Web.HttpContext.Current = null;
			}

			Assert.Empty(schedules.GetSchedulesByParentId(topId));
		}

		[Fact]
		public void DeletingAScheduleDeletesItsSettingWithItsSchedules()
		{
			var topId = NewSetting("Incident", "Link" + Guid.NewGuid().ToString("N").Substring(0, 8));
			var schedules = new EscalationScheduleController(_context);
			schedules.AddEscalationSchedules(topId, "Priority", new List<string> { "1" });
			var settingId = schedules.GetScheduleById(topId).SettingId;

			// Deleting by the top schedule's id removes the setting together with every schedule
			// under it.
			new EscalationSettingController(_context).DeleteSettingByScheduleId(topId);

			// After the delete, the lookups return empty objects rather than null: the schedule
			// has a null RecId and the setting a null Name.
			Assert.Null(schedules.GetScheduleById(topId).RecId);
			Assert.Empty(schedules.GetSchedulesByParentId(topId));
			Assert.Null(new EscalationSettingController(_context).GetSettingById(settingId, false, false).Name);
		}

		[Fact]
		public void InheritingTheBreachClearsTheOwnBreachAction()
		{
			var topId = NewSetting("Incident", "Link" + Guid.NewGuid().ToString("N").Substring(0, 8));
			var schedules = new EscalationScheduleController(_context);
			schedules.AddEscalationSchedules(topId, "Priority", new List<string> { "1" });
			var child = schedules.GetSchedulesByParentId(topId).Single();
			// Turning off inheritance lets the child keep its own breach action.
			child.InheritBreach = false;
			child.BreachActionId = "3f2b7c1d8e4a4b6c9d0e1a2b3c4d5e6f";
			schedules.UpdateSchedule(child);
			// The own breach action survives a save while InheritBreach is false.
			Assert.Equal("3f2b7c1d8e4a4b6c9d0e1a2b3c4d5e6f", schedules.GetScheduleById(child.RecId).BreachActionId);

			// The schedule is read again, so the second update starts from the stored state rather
			// than the local copy.
			child = schedules.GetScheduleById(child.RecId);
			child.InheritBreach = true;
			schedules.UpdateSchedule(child);

			// Saving with InheritBreach true leaves no own breach action, whether it comes back as
			// null or empty.
			Assert.True(string.IsNullOrEmpty(schedules.GetScheduleById(child.RecId).BreachActionId));
		}

		[Fact]
		public void AnIncidentsClockTargetSkipsTheWeekend()
		{
			// The hours of operation are Monday to Friday, 9:00 to 17:00 UTC, and the top schedule
			// counts its 120 minutes only inside them.
			var hopId = Hop();
			var topId = NewSetting("Incident", "Link" + Guid.NewGuid().ToString("N").Substring(0, 8));
			var schedules = new EscalationScheduleController(_context);
			var top = schedules.GetScheduleById(topId);
			top.HOPId = hopId;
			top.TotalTime = 120;
			schedules.UpdateSchedule(top);
			// 18 December 2026 is a Friday. From 16:00, 60 minutes run until 17:00, and the other
			// 60 resume on Monday 21 December at 9:00, giving the 10:00 target.
			var friday4pm = new DateTime(2026, 12, 18, 16, 0, 0);
			var incidentId = Incident("Active", friday4pm);

			// The window runs from one minute before to five minutes after the incident's
			// LastModDateTime, so this pass picks up the new incident.
			EscalationEngine.Pass(_context, friday4pm.AddMinutes(-1), friday4pm.AddMinutes(5));

			var watch = Watch(incidentId, top.SettingId);
			Assert.Equal("Running", watch[0]);
			Assert.Equal(new DateTime(2026, 12, 21, 10, 0, 0), DateTime.Parse(watch[1], System.Globalization.CultureInfo.InvariantCulture));
		}

		[Fact]
		public void PausedTimeIsLeftOutOfTheTarget()
		{
			var topId = NewSetting("Incident", "Link" + Guid.NewGuid().ToString("N").Substring(0, 8));
			var schedules = new EscalationScheduleController(_context);
			var top = schedules.GetScheduleById(topId);
			top.HOPId = Hop();
			top.TotalTime = 120;
			schedules.UpdateSchedule(top);
			// 14 December 2026 is a Monday, inside the working hours that Hop defines.
			var monday10 = new DateTime(2026, 12, 14, 10, 0, 0);
			var incidentId = Incident("Active", monday10);
			EscalationEngine.Pass(_context, monday10.AddMinutes(-1), monday10);

			// Each status change writes its own LastModDateTime, and the following pass's window
			// ends exactly at that time.
			SetStatus(incidentId, "Waiting for Customer", monday10.AddMinutes(30));
			EscalationEngine.Pass(_context, monday10.AddMinutes(29), monday10.AddMinutes(30));
			// "Waiting for Customer" maps to the Paused state by the clock controls NewSetting
			// saved.
			Assert.Equal("Paused", Watch(incidentId, top.SettingId)[0]);
			SetStatus(incidentId, "Active", monday10.AddHours(4));
			// Resuming at 14:00 leaves the three and a half paused hours out of the count.
			EscalationEngine.Pass(_context, monday10.AddHours(4).AddMinutes(-1), monday10.AddHours(4));

			// 30 minutes ran before the pause, 90 remain from 14:00
			Assert.Equal(new DateTime(2026, 12, 14, 15, 30, 0), DateTime.Parse(Watch(incidentId, top.SettingId)[1], System.Globalization.CultureInfo.InvariantCulture));
		}

		[Fact]
		public void ALevelRunsItsActionOnceAtItsShareOfTheTime()
		{
			var topId = NewSetting("Incident", "Link" + Guid.NewGuid().ToString("N").Substring(0, 8));
			var schedules = new EscalationScheduleController(_context);
			var top = schedules.GetScheduleById(topId);
			// No HOPId is set here, so the level time is counted from the TotalTime alone. 50% of
			// 120 minutes puts L1 at 60 minutes, 11:00.
			top.TotalTime = 120;
			top.L1On = true;
			top.L1Percentage = 50;
			// the seeded quick action "Escalate incident" sets the priority to 1
			top.L1ActionId = "3f2b7c1d8e4a4b6c9d0e1a2b3c4d5e6f";
			schedules.UpdateSchedule(top);
			var monday10 = new DateTime(2026, 12, 14, 10, 0, 0);
			var incidentId = Incident("Active", monday10);
			// The first pass ends at 10:59, before L1's time, so the priority the incident was
			// created with, "3", must still be there.
			EscalationEngine.Pass(_context, monday10.AddMinutes(-1), monday10.AddMinutes(59));
			Assert.Equal("3", Priority(incidentId));

			// The second window, from 10:59 to 11:01, contains 11:00, so L1's action runs and sets
			// the priority to 1.
			EscalationEngine.Pass(_context, monday10.AddMinutes(59), monday10.AddMinutes(61));

			Assert.Equal("1", Priority(incidentId));
			// Running a level action does not stop the clock.
			Assert.Equal("Running", Watch(incidentId, top.SettingId)[0]);
		}

		[Fact]
		public void AScheduleControlledByABreachDateFieldTakesTheRecordsValueAsItsTarget()
		{
			var topId = NewSetting("Incident", "Link" + Guid.NewGuid().ToString("N").Substring(0, 8));
			var schedules = new EscalationScheduleController(_context);
			var top = schedules.GetScheduleById(topId);
			top.TotalTime = 30;
			// With a breach date field set, the target is read from the record's field instead of
			// being derived from TotalTime. 30 minutes would have given 10:30, but the field's
			// 12:00 wins.
			top.BreachDateTimeFieldName = "ClosedDateTime";
			schedules.UpdateSchedule(top);
			var monday10 = new DateTime(2026, 12, 14, 10, 0, 0);
			var incidentId = Incident("Active", monday10);
			// The field is written with LastModDateTime at creation time, so the pass right after
			// it sees both the insert and the field.
			SetField(incidentId, "ClosedDateTime", monday10.AddHours(2), monday10);
			EscalationEngine.Pass(_context, monday10.AddMinutes(-1), monday10);
			Assert.Equal(new DateTime(2026, 12, 14, 12, 0, 0), DateTime.Parse(Watch(incidentId, top.SettingId)[1], System.Globalization.CultureInfo.InvariantCulture));

			// Moving the field to 15:00 with LastModDateTime 10:10 lets the pass ending at 10:10
			// replace the stored target.
			SetField(incidentId, "ClosedDateTime", monday10.AddHours(5), monday10.AddMinutes(10));
			EscalationEngine.Pass(_context, monday10.AddMinutes(9), monday10.AddMinutes(10));

			Assert.Equal(new DateTime(2026, 12, 14, 15, 0, 0), DateTime.Parse(Watch(incidentId, top.SettingId)[1], System.Globalization.CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Returns the Priority of the first row matching the id, or null when no incident has that
		/// RecId.
		/// </summary>
		private string Priority(string incidentId)
		{
			using (var conn = new Connection(_context))
			{
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table("Incident", "i", null, null, null));
				q.AddFields("i.Priority");
				q.AddWhere(r => r.tf["i.RecId"] == incidentId);
				foreach (global::DataLayer.Record r in q)
				{
					return r.tf["i.Priority"].GetString();
				}
			}
			return null;
		}

		/// <summary>
		/// Besides the field, also stamps LastModDateTime with the given time, which is what puts
		/// the change inside a chosen pass window.
		/// </summary>
		private void SetField(string incidentId, string field, DateTime value, DateTime at)
		{
			using (var conn = new Connection(_context))
			{
				var update = new Update("Incident") { Connection = conn };
				update.SetValue(field, value);
				update.SetValue("LastModDateTime", at);
				update.AddWhere(r => r.tf["RecId"] == (DataValue)incidentId);
				update.Execute();
			}
		}

		/// <summary>
		/// Same as SetField for Status. The clock controls map its new value to Running or Paused.
		/// </summary>
		private void SetStatus(string incidentId, string status, DateTime at)
		{
			using (var conn = new Connection(_context))
			{
				var update = new Update("Incident") { Connection = conn };
				update.SetValue("Status", status);
				update.SetValue("LastModDateTime", at);
				update.AddWhere(r => r.tf["RecId"] == (DataValue)incidentId);
				update.Execute();
			}
		}

		/// <summary>
		/// Inserts an hours-of-operation definition with a unique name, open 9:00 to 17:00 UTC
		/// every weekday, and returns the id that HOPdatabase gives it.
		/// </summary>
		private string Hop()
		{
			var def = new HOPdefinition
			{
				Name = "Office " + Guid.NewGuid().ToString("N"), TimeZoneId = "UTC",
				Schedules = new List<HOPdefinition.Schedule>
				{
					new HOPdefinition.Schedule
					{
						// Open marks the recurring periods as working time; the schedule counts
						// only inside them.
						Name = "Working hours", Open = true,
						RecurringEvent = new RecurringEvent
						{
							// from before any seeded record, as a pass also watches the seeded records that other tests changed
							DTStart = new DateTime(2000, 1, 3, 9, 0, 0, DateTimeKind.Utc), DTEnd = new DateTime(2000, 1, 3, 17, 0, 0, DateTimeKind.Utc),
							RRule = new RecurrencePattern
							{
								Frequency = FrequencyType.Weekly,
								ByDay = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday }
									.Select(d => new DaySpecifier { DayOfWeek = d }).ToList()
							}
						}
					}
				}
			};
			using (var conn = new Connection(_context))
			{
				// The connection is disposed after the insert; the definition is only referred to
				// afterwards by the returned id.
				return HOPdatabase.InsertDef(def, _context, conn);
			}
		}

		/// <summary>
		/// Inserts a bare Incident with the given status and Priority "3", created and last
		/// modified at the same time, and returns its new RecId.
		/// </summary>
		private string Incident(string status, DateTime created)
		{
			var id = ODB.NewGuid();
			using (var conn = new Connection(_context))
			{
				var insert = new Insert("Incident") { Connection = conn };
				insert.SetValue("RecId", id);
				insert.SetValue("Subject", "Escalation test");
				insert.SetValue("Status", status);
				insert.SetValue("Priority", "3");
				insert.SetValue("CreatedDateTime", created);
				insert.SetValue("LastModDateTime", created);
				insert.Execute();
			}
			return id;
		}

		/// <summary>
		/// Returns the clock state and the target formatted with the invariant culture for the
		/// watch of one record under one setting, or null when no pass has watched it. Callers
		/// parse the target back with the same culture.
		/// </summary>
		private string[] Watch(string recId, string settingId)
		{
			using (var conn = new Connection(_context))
			{
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table(EscalationEngine.WatchTable, "w", null, null, null));
				q.AddFields("w.ClockState", "w.TargetDateTime");
				q.AddWhere(r => r.tf["w.ObjectId"] == recId && r.tf["w.EscSettingLink_RecID"] == settingId);
				foreach (global::DataLayer.Record r in q)
				{
					return new[] { r.tf["w.ClockState"].GetString(), Convert.ToString(r.tf["w.TargetDateTime"].FetchDateTime(), System.Globalization.CultureInfo.InvariantCulture) };
				}
			}
			return null;
		}
	}
}
