// Stands in for the escalation side of the farm's workflow/escalation service (see WorkflowEngine.cs), which is not
// part of this program. Like that service it keeps one escalation watch (Frs_data_escalation_watch) per record of a
// business object that an active escalation setting covers: the schedule that the record's field values select
// (Services/EscalationService.asmx: a top schedule and child schedules by field value), the clock state that the
// setting's clock control field value gives (Running, Paused, Stopped), the target time computed from the schedule's
// hours of operation and total time (minutes, DataLayer.HoursOfOperation), paused time left out, or, where the schedule
// names a breach date field ("Controlled by" the field), the record's value of that field, followed as it changes and
// not written, and the times of the levels that are on at their percentages of the total time (the time up to a field's
// target), the parent's levels where the schedule inherits them; when
// a running clock passes a level's time it runs the level's action once, and when it passes its target the schedule's
// breach action, on the record through the program's quick-action runner. A record has one watch per escalation setting.
// Reads and writes go through the data layer.
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Escalation.src.controllers;
using SaaS.WebUI.Escalation.src.entities;
using ServiceManager.Logging;

namespace WorkflowEngineStandIn
{
	public static class EscalationEngine
	{
		public const string WatchTable = "Bradalin_data_escalation_watch";
		public const string Running = "Running";
		public const string Paused = "Paused";
		public const string Stopped = "Stopped";
		private static readonly LogAccess Logger = new LogAccess();

		/// <summary>Brings the watches of the records created or updated after <paramref name="sinceUtc"/> up to date,
		/// then runs the level actions and the breach action of each running clock past their times; answers how many breaches ran.</summary>
		public static int Pass(ISessionContext context, DateTime sinceUtc, DateTime nowUtc)
		{
			var schedules = new EscalationScheduleController(context);
			var settings = new EscalationSettingController(context);
			foreach (var top in schedules.GetTopLevelSchedules().Where(s => s.IsActive))
			{
				var setting = settings.GetSettingById(top.SettingId, true, true);
				var table = string.IsNullOrEmpty(setting.TableRef) ? null : Meta.Readonly.Get<ITableMetaData>(setting.TableRef, context);
				if (table == null)
				{
					continue;
				}

				var tree = Tree(schedules, top);
				var fields = new[] { table.PrimaryKeyFieldRef, "CreatedDateTime", setting.ClockControlFieldName }
					.Concat(tree.Select(s => s.FieldName)).Concat(tree.Select(s => s.BreachDateTimeFieldName)).Where(f => !string.IsNullOrEmpty(f) && table.Fields.ContainsKey(f))
					.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
				var records = new List<Dictionary<string, object>>();
				using (var conn = new Connection(context))
				{
					var q = new ObjectQuery(context, false) { Connection = conn };
					var t = q.AddTable(table.TableRef);
					foreach (var field in fields)
					{
						q.AddField(t.TableKey, field);
					}
					// a record saved without a modification stamp is looked at on every pass
					q.AddWhere(r => r.of[t, "LastModDateTime"] > (DataValue)sinceUtc || r.of[t, "LastModDateTime"] == null, false);
					foreach (Record r in q)
					{
						records.Add(fields.ToDictionary(f => f, f => r.of[t, f].IsNull() ? null : r.of[t, f].GetValue(), StringComparer.OrdinalIgnoreCase));
					}
				}

				foreach (var record in records)
				{
					Watch(context, table, setting, tree, top, record, nowUtc);
				}
			}
			Levels(context, nowUtc);
			return Breach(context, nowUtc);
		}

		/// <summary>The schedule that a record's field values select: from the top schedule down to the active child
		/// whose field value the record has, as deep as one matches.</summary>
		public static EscalationScheduleEntity Select(List<EscalationScheduleEntity> tree, EscalationScheduleEntity top, Func<string, string> valueOf)
		{
			var selected = top;
			while (true)
			{
				var child = tree.FirstOrDefault(s => s.ParentId == selected.RecId && s.IsActive
					&& string.Equals(s.FieldValue, valueOf(s.FieldName), StringComparison.OrdinalIgnoreCase));
				if (child == null)
				{
					return selected;
				}
				selected = child;
			}
		}

		/// <summary>The breach action of a schedule: its own, or its nearest parent's where it inherits the breach.</summary>
		public static string BreachActionOf(List<EscalationScheduleEntity> tree, EscalationScheduleEntity schedule)
		{
			while (schedule != null && schedule.InheritBreach)
			{
				schedule = tree.FirstOrDefault(s => s.RecId == schedule.ParentId);
			}
			return schedule == null ? null : schedule.BreachActionId;
		}

		/// <summary>The clock state that a clock control field value gives; null where no condition names it.</summary>
		public static string StateOf(EscalationSettingEntity setting, string value)
		{
			return setting.ClockControls
				.Where(c => string.Equals(c.ClockControlFieldValue, value, StringComparison.OrdinalIgnoreCase))
				.Select(c => c.ClockStateName).FirstOrDefault();
		}

		/// <summary>The time at which <paramref name="minutes"/> of working time of the hours of operation have passed
		/// from <paramref name="startUtc"/>; wall-clock time where the schedule names no hours of operation.</summary>
		public static DateTime Target(string hopId, DateTime startUtc, double minutes, IConnection conn)
		{
			// the database keeps UTC times without their kind
			startUtc = DateTime.SpecifyKind(startUtc, DateTimeKind.Utc);
			var duration = TimeSpan.FromMinutes(Math.Max(minutes, 0));
			return string.IsNullOrEmpty(hopId) ? startUtc + duration : HoursOfOperation.CalcTargetDate(hopId, startUtc, duration, conn);
		}

		private static int Worked(string hopId, DateTime fromUtc, DateTime toUtc, IConnection conn)
		{
			return (int)Math.Round(Minutes(hopId, fromUtc, toUtc, conn));
		}

		private static double Minutes(string hopId, DateTime fromUtc, DateTime toUtc, IConnection conn)
		{
			fromUtc = DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc);
			toUtc = DateTime.SpecifyKind(toUtc, DateTimeKind.Utc);
			var span = string.IsNullOrEmpty(hopId) || toUtc <= fromUtc ? toUtc - fromUtc : HoursOfOperation.CalcDuration(hopId, fromUtc, toUtc, conn);
			return Math.Max(span.TotalMinutes, 0);
		}

		private static List<EscalationScheduleEntity> Tree(EscalationScheduleController schedules, EscalationScheduleEntity top)
		{
			var tree = new List<EscalationScheduleEntity> { top };
			for (var i = 0; i < tree.Count; i++)
			{
				tree.AddRange(schedules.GetSchedulesByParentId(tree[i].RecId).Where(c => tree.All(s => s.RecId != c.RecId)));
			}
			return tree;
		}

		private static void Watch(ISessionContext context, ITableMetaData table, EscalationSettingEntity setting, List<EscalationScheduleEntity> tree,
			EscalationScheduleEntity top, Dictionary<string, object> record, DateTime nowUtc)
		{
			Func<string, string> valueOf = f =>
			{
				object v;
				return f != null && record.TryGetValue(f, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
			};
			var recId = valueOf(table.PrimaryKeyFieldRef);
			var schedule = Select(tree, top, valueOf);
			var state = StateOf(setting, valueOf(setting.ClockControlFieldName));
			// a schedule controlled by a breach date field has the record's value of the field as its target (none while it is empty)
			var controlled = !string.IsNullOrEmpty(schedule.BreachDateTimeFieldName) && table.Fields.ContainsKey(schedule.BreachDateTimeFieldName);
			object field;
			var due = controlled && record.TryGetValue(schedule.BreachDateTimeFieldName, out field) && field is DateTime
				? DateTime.SpecifyKind((DateTime)field, DateTimeKind.Utc) : (DateTime?)null;

			using (var conn = new Connection(context))
			{
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table(WatchTable, "w", null, null, null));
				q.AddFields("w.RecId", "w.ClockState", "w.EscScheduleLink_RecID", "w.StartDateTime", "w.ElapsedTime", "w.HOPId", "w.TargetDateTime");
				q.AddWhere(r => r.tf["w.ObjectId"] == recId && r.tf["w.EscSettingLink_RecID"] == setting.RecId);
				Dictionary<string, object> watch = null;
				foreach (Record r in q)
				{
					watch = new Dictionary<string, object>
					{
						{ "RecId", r.tf["w.RecId"].GetString() }, { "ClockState", r.tf["w.ClockState"].GetString() },
						{ "Schedule", r.tf["w.EscScheduleLink_RecID"].GetString() }, { "Start", r.tf["w.StartDateTime"].FetchDateTime() },
						{ "Elapsed", r.tf["w.ElapsedTime"].FetchInt() ?? 0 }, { "HOPId", r.tf["w.HOPId"].GetString() },
						{ "Target", r.tf["w.TargetDateTime"].FetchDateTime() }
					};
					break;
				}

				if (watch == null)
				{
					state = state ?? Running;
					var created = record["CreatedDateTime"] is DateTime ? (DateTime)record["CreatedDateTime"] : nowUtc;
					var insert = new Insert(WatchTable) { Connection = conn };
					insert.SetValue("RecId", ODB.NewGuid(context.ApplicationID()));
					insert.SetValue("ObjectType", setting.ObjectType);
					insert.SetValue("ObjectId", recId);
					insert.SetValue("EscSettingLink_RecID", setting.RecId);
					Set(insert, schedule, state, created, 0, state != Running ? (DateTime?)null : controlled ? due : Target(schedule.HOPId, created, schedule.TotalTime, conn),
						controlled ? (due == null ? 0 : Minutes(schedule.HOPId, created, due.Value, conn)) : schedule.TotalTime,
						BreachActionOf(tree, schedule), nowUtc, new EscalationScheduleController(context).GetParentSchedule(schedule), conn);
					insert.SetValue("CreatedDateTime", nowUtc);
					insert.Execute();
					return;
				}

				var oldState = (string)watch["ClockState"];
				state = state ?? oldState;
				var start = (DateTime?)watch["Start"] ?? nowUtc;
				var elapsed = (int)watch["Elapsed"];
				if (string.Equals(oldState, Running, StringComparison.OrdinalIgnoreCase) && !string.Equals(state, Running, StringComparison.OrdinalIgnoreCase))
				{
					elapsed += Worked((string)watch["HOPId"], start, nowUtc, conn);
				}
				else if (!string.Equals(oldState, Running, StringComparison.OrdinalIgnoreCase) && string.Equals(state, Running, StringComparison.OrdinalIgnoreCase))
				{
					start = nowUtc;
				}
				else if (string.Equals(oldState, state, StringComparison.OrdinalIgnoreCase) && (string)watch["Schedule"] == schedule.RecId
					&& (!controlled || !string.Equals(state, Running, StringComparison.OrdinalIgnoreCase) || Equals(watch["Target"], due)))
				{
					return;
				}

				var target = !string.Equals(state, Running, StringComparison.OrdinalIgnoreCase) ? (DateTime?)null
					: controlled ? due : Target(schedule.HOPId, start, schedule.TotalTime - elapsed, conn);
				var update = new Update(WatchTable) { Connection = conn };
				Set(update, schedule, state, start, elapsed, target,
					controlled ? elapsed + (due == null ? 0 : Minutes(schedule.HOPId, start, due.Value, conn)) : schedule.TotalTime,
					BreachActionOf(tree, schedule), nowUtc,
					new EscalationScheduleController(context).GetParentSchedule(schedule), conn);
				if (!string.Equals(state, Running, StringComparison.OrdinalIgnoreCase))
				{
					update.SetValue("PausedDateTime", nowUtc);
				}
				var watchId = (string)watch["RecId"];
				update.AddWhere(r => r.tf["RecId"] == (DataValue)watchId);
				update.Execute();
			}
		}

		private static void Set(InsertUpdate command, EscalationScheduleEntity schedule, string state, DateTime start, int elapsed, DateTime? target,
			double total, string breachActionId, DateTime nowUtc, EscalationScheduleEntity levels, IConnection conn)
		{
			// a level's time is its percentage of the total time, on the clock as the target is
			var on = new[] { levels.L1On, levels.L2On, levels.L3On };
			var percentages = new[] { levels.L1Percentage, levels.L2Percentage, levels.L3Percentage };
			for (var n = 0; n < 3; n++)
			{
				command.SetValue("L" + (n + 1) + "DateTime", target != null && on[n]
					? Target(schedule.HOPId, start, total * percentages[n] / 100.0 - elapsed, conn) : (DateTime?)null);
			}
			command.SetValue("EscScheduleLink_RecID", schedule.RecId);
			command.SetValue("EscScheduleLink_Category", "Frs_def_escalation_schedule");
			command.SetValue("ClockState", state);
			command.SetValue("HOPId", schedule.HOPId);
			command.SetValue("TotalTime", (int)Math.Round(total));
			command.SetValue("StartDateTime", start);
			command.SetValue("ElapsedTime", elapsed);
			command.SetValue("TargetDateTime", target);
			command.SetValue("BreachActionId", breachActionId);
			command.SetValue("LastModDateTime", nowUtc);
		}

		// each level of a running clock past the level's time runs its action once, level 1 before level 2 before level 3
		private static void Levels(ISessionContext context, DateTime nowUtc)
		{
			var schedules = new EscalationScheduleController(context);
			for (var n = 1; n <= 3; n++)
			{
				var level = "L" + n;
				var dateField = "w." + level + "DateTime";
				var passedField = "w." + level + "Passed";
				var due = new List<string[]>();
				using (var conn = new Connection(context))
				{
					var q = new Query(null) { Connection = conn };
					q.AddTable(new QuerySyntax.Table(WatchTable, "w", null, null, null));
					q.AddFields("w.RecId", "w.ObjectId", "w.EscScheduleLink_RecID");
					q.AddWhere(r => r.tf["w.ClockState"] == Running && r.tf[dateField] <= (DataValue)nowUtc
						&& r.tf[passedField] == (DataValue)false);
					foreach (Record r in q)
					{
						due.Add(new[] { r.tf["w.RecId"].GetString(), r.tf["w.ObjectId"].GetString(), r.tf["w.EscScheduleLink_RecID"].GetString() });
					}

					foreach (var watch in due)
					{
						var update = new Update(WatchTable) { Connection = conn };
						update.SetValue(level + "Passed", true);
						update.SetValue("LastModDateTime", nowUtc);
						var watchId = watch[0];
						update.AddWhere(r => r.tf["RecId"] == (DataValue)watchId);
						update.Execute();
					}
				}

				foreach (var watch in due)
				{
					var levels = schedules.GetParentSchedule(schedules.GetScheduleById(watch[2]));
					Run(context, n == 1 ? levels.L1ActionId : n == 2 ? levels.L2ActionId : levels.L3ActionId, watch[1]);
				}
			}
		}

		private static int Breach(ISessionContext context, DateTime nowUtc)
		{
			var due = new List<string[]>();
			using (var conn = new Connection(context))
			{
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table(WatchTable, "w", null, null, null));
				q.AddFields("w.RecId", "w.ObjectId", "w.BreachActionId");
				q.AddWhere(r => r.tf["w.ClockState"] == Running && r.tf["w.TargetDateTime"] <= (DataValue)nowUtc
					&& r.tf["w.BreachPassed"] == (DataValue)false);
				foreach (Record r in q)
				{
					due.Add(new[] { r.tf["w.RecId"].GetString(), r.tf["w.ObjectId"].GetString(), r.tf["w.BreachActionId"].GetString() });
				}

				foreach (var watch in due)
				{
					var update = new Update(WatchTable) { Connection = conn };
					update.SetValue("BreachPassed", true);
					update.SetValue("BreachedDateTime", nowUtc);
					update.SetValue("LastModDateTime", nowUtc);
					var watchId = watch[0];
					update.AddWhere(r => r.tf["RecId"] == (DataValue)watchId);
					update.Execute();
				}
			}

			foreach (var watch in due)
			{
				Run(context, watch[2], watch[1]);
			}
			return due.Count;
		}

		private static void Run(ISessionContext context, string action, string objectId)
		{
			if (string.IsNullOrEmpty(action))
			{
				return;
			}
			// the schedules keep the action's id without hyphens; quick actions are found by their id as a GUID
			Guid actionId;
			try
			{
				RunAction.Run(Guid.TryParse(action, out actionId) ? actionId.ToString() : action, objectId, context, new ExecuteAction());
			}
			catch (Exception ex)
			{
				Logger.LogError(SubSystemID.WORKFLOW_MANAGEMENT, new LoggingContext(context.ApplicationID()), ex);
			}
		}
	}
}
