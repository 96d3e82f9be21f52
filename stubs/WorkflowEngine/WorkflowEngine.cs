// Stands in for the workflow engine service of the farm (the escalation/workflow service that the program addresses as
// esc_service_id 2), which is not part of this program. Like that service it takes the workflow events that the program
// writes to ops_workflow_event (Workflow.asmx ExecuteWorkflow, a submitted service request), raises such events itself
// for published, active workflows whose condition trigger matches a record created or updated since its last pass (the
// kind of a record's last save as the save notified the engine's subscription to the object's created and updated records,
// EventSubscriptionService Subscribe with operation types 1 and 4), runs
// each event's workflow from its start block on the event's record (quick-action blocks, and the web service blocks that
// call a web service quick action, through the program's own quick-action runner, the work of the engine's callback
// WorkflowService.asmx ExecuteQuickActionById) and writes the workflow instance and its block history. A published, active
// workflow whose trigger names a schedule entry (a scheduled bulk-upload pipeline's) runs on that entry when the entry
// comes due. Reads and writes go through the data layer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;

namespace WorkflowEngineStandIn
{
	public static class WorkflowEngine
	{
		public const string EventTable = "Bradalin_ops_workflow_event";
		public const int WorkflowServiceId = 2;
		public const int CreatedEvent = 1;
		public const int UpdatedEvent = 2;
		public const string ScheduleTable = "ScheduleEntry";
		public const string SaveSubscription = "WorkflowEngine saves ";
		private static readonly string[] ScheduleFields = { "ScheduleEntryType", "StartDate", "StartTime", "EndDate", "NoEndDate", "RecurEvery",
			"Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "DayNumber", "WeekNumber", "MonthNumber", "WeekDay", "UseMethod1" };
		private static readonly LogAccess Logger = new LogAccess();

		/// <summary>Runs the workflows of the pending events of the session's tenant; answers how many ran.</summary>
		public static int ProcessEvents(ISessionContext context)
		{
			var events = new List<Dictionary<string, object>>();
			var tenant = context.ApplicationID();
			using (var conn = new Connection(context))
			{
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table(EventTable, "e", null, null, null));
				q.AddFields("e.recid", "e.subscription_id", "e.bo_type", "e.bo_recid", "e.event_type");
				q.AddWhere(r => r.tf["e.esc_service_id"] == WorkflowServiceId && r.tf["e.bo_tenant_id"] == tenant
					&& SQLFunctions.NotLike(r.tf["e.subscription_id"], SaveSubscription + "%"));
				q.AddOrderBy(r => r.tf["e.recid"]);
				foreach (Record r in q)
				{
					events.Add(new Dictionary<string, object>
					{
						{ "id", r.tf["e.recid"].GetValue() }, { "definition", r.tf["e.subscription_id"].GetString() },
						{ "type", r.tf["e.bo_type"].GetString() }, { "recid", r.tf["e.bo_recid"].GetString() }
					});
				}

				foreach (var e in events)
				{
					var id = Convert.ToInt32(e["id"]);
					var delete = new Delete(EventTable) { Connection = conn };
					delete.AddWhere(r => r.tf["recid"] == id);
					delete.Execute();
				}
			}

			foreach (var e in events)
			{
				Run((string)e["definition"], ToTableRef((string)e["type"]), (string)e["recid"], context);
			}
			return events.Count;
		}

		/// <summary>Writes an event for each record that a published, active workflow's condition trigger matches among
		/// the records created or updated after <paramref name="sinceUtc"/> that no workflow has run on since their last save;
		/// answers how many.</summary>
		public static int RaiseTriggerEvents(ISessionContext context, DateTime sinceUtc)
		{
			var raised = 0;
			foreach (var definition in SaaS.WebUI.BPE.WorkflowController.GetScenarios(null, true, context).Where(d => d.isPublished))
			{
				var trigger = Parse(definition.Trigger);
				if (trigger == null || !string.Equals(Param(trigger, "starttype_block", "starttype"), "Condition", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				var tableRef = ToTableRef(ContextObject(definition.Details));
				var table = string.IsNullOrEmpty(tableRef) ? null : Meta.Readonly.Get<ITableMetaData>(tableRef, context);
				if (table == null)
				{
					continue;
				}

				var onCreate = Param(trigger, "contextblock", "created") == "yes";
				var onUpdate = Param(trigger, "contextblock", "updated") == "yes";
				var conditions = Groups(trigger, "trigger").Where(g => !g.ContainsKey("childObjectName") && g.ContainsKey("field")).ToList();
				var any = string.Equals(Param(trigger, "logical", "cond"), "OR", StringComparison.OrdinalIgnoreCase);

				using (var conn = new Connection(context))
				{
					// the save notifies the engine's subscription of each record inserted (1) or updated (4, a change of any field), as
					// it tells the farm's engine; subscribed again once it has expired
					var subscription = SaveSubscription + table.TableRef;
					var rule = new Query(null) { Connection = conn };
					rule.AddTable(new QuerySyntax.Table(SaaS.BusinessRules.BusinessRule.BusinessRulesTable, "s", null, null, null));
					rule.AddFields("s.Name");
					rule.AddWhere(r => r.tf["s.SubscriptionId"] == subscription && r.tf["s.ExpirationDate"] > (DataValue)DateTime.UtcNow);
					if (!rule.Any())
					{
						SaaS.WebUI.Services.EventSubscriptionController.Subscribe(context, table.TableRef, 1 | 4, string.Join(",", table.Fields.Keys), table.PrimaryKeyFieldRef,
							subscription, WorkflowServiceId, null, null);
					}

					var q = new ObjectQuery(context, false) { Connection = conn };
					var t = q.AddTable(table.TableRef);
					var fields = new[] { table.PrimaryKeyFieldRef, "LastModDateTime" }
						.Concat(conditions.Select(c => c["field"])).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
					foreach (var field in fields)
					{
						q.AddField(t.TableKey, field);
					}
					q.AddWhere(r => r.of[t, "LastModDateTime"] > (DataValue)sinceUtc, false);

					var read = new List<Tuple<string, bool, DateTime?>>();
					foreach (Record r in q)
					{
						var results = conditions.Select(c => Matches(r.of[t, c["field"]], Value(c, "operator"), Value(c, "value"))).ToList();
						read.Add(Tuple.Create(r.of[t, table.PrimaryKeyFieldRef].GetString(), results.Count == 0 || (any ? results.Any(x => x) : results.All(x => x)),
							r.of[t, "LastModDateTime"].FetchDateTime()));
					}

					// the kind of the last save of each record read (its last notification, which the save commits with the record:
					// read after the records, so that a record saved meanwhile is not taken for updated); once it is an update, the
					// record's notifications are dropped (a record without any was updated)
					var kinds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
					var n = new Query(null) { Connection = conn };
					n.AddTable(new QuerySyntax.Table(EventTable, "n", null, null, null));
					n.AddJoin("n", new QuerySyntax.Table(table.TableName, "b", null, null, null), MetaDataDefinition.QueryJoinKind.Inner, r => r.tf["b." + table.PrimaryKeyFieldRef] == r.tf["n.bo_recid"]);
					n.AddFields("n.bo_recid", "n.event_type");
					n.AddWhere(r => r.tf["n.subscription_id"] == subscription && r.tf["b.LastModDateTime"] > (DataValue)sinceUtc);
					n.AddOrderBy(r => r.tf["n.recid"]);
					foreach (Record r in n)
					{
						kinds[r.tf["n.bo_recid"].GetString()] = Convert.ToInt32(r.tf["n.event_type"].GetValue());
					}
					var updated = kinds.Where(k => k.Value != CreatedEvent).Select(k => k.Key).ToList();
					if (updated.Count > 0)
					{
						var drop = new Delete(EventTable) { Connection = conn };
						drop.AddWhere(r => r.tf["subscription_id"] == subscription && SQLFunctions.In(r.tf["bo_recid"], updated));
						drop.Execute();
					}

					var matches = new List<Tuple<string, int, DateTime?>>();
					foreach (var r in read)
					{
						// not by CreatedDateTime: a form gives it the time the form was opened, a save without the form's values none
						int kind;
						var created = kinds.TryGetValue(r.Item1, out kind) && kind == CreatedEvent;
						if ((created ? onCreate : onUpdate) && r.Item2)
						{
							matches.Add(Tuple.Create(r.Item1, created ? CreatedEvent : UpdatedEvent, r.Item3));
						}
					}

					foreach (var match in matches)
					{
						// a record that a workflow ran on after its last save raises no second event: a pass also reads the
						// records saved while the one before it ran, and a workflow's own blocks save the record (no update)
						var ran = new Query(null) { Connection = conn };
						ran.AddTable(new QuerySyntax.Table(SaaS.WebUI.BPE.WorkflowController.WorkflowInstanceTable, "i", null, null, null));
						ran.AddFields("i.RecId");
						ran.AddWhere(r => r.tf["i.ReferenceLink_RecID"] == match.Item1 && r.tf["i.LastModDateTime"] >= (DataValue)match.Item3);
						if (ran.Any())
						{
							continue;
						}
						var insert = new Insert(EventTable) { Connection = conn };
						insert.SetValue("subscription_id", definition.RecId);
						insert.SetValue("bo_type", table.TableRef.TrimEnd('#').Replace('#', '.'));
						insert.SetValue("bo_recid", match.Item1);
						insert.SetValue("bo_tenant_id", context.ApplicationID());
						insert.SetValue("event_type", match.Item2);
						insert.SetValue("bo_lastmoddatetime", DateTime.UtcNow);
						insert.SetValue("esc_service_id", WorkflowServiceId);
						insert.Execute();
						raised++;
					}
				}
			}
			return raised;
		}

		/// <summary>Runs each published, active workflow whose trigger names a schedule entry (scheduleblock, scheduleentryid)
		/// that comes due after <paramref name="sinceUtc"/> and by <paramref name="nowUtc"/>, on that entry; answers how many ran.</summary>
		public static int RunScheduled(ISessionContext context, DateTime sinceUtc, DateTime nowUtc)
		{
			var ran = 0;
			foreach (var definition in SaaS.WebUI.BPE.WorkflowController.GetScenarios(null, true, context).Where(d => d.isPublished))
			{
				var trigger = Parse(definition.Trigger);
				var scheduleId = trigger == null ? null : Param(trigger, "scheduleblock", "scheduleentryid");
				if (string.IsNullOrEmpty(scheduleId))
				{
					continue;
				}

				if (ComesDue(scheduleId, context, sinceUtc, nowUtc))
				{
					var instanceId = Run(definition.RecId, ScheduleTable + "#", scheduleId, context);
					Logger.LogInfo(SubSystemID.WORKFLOW_MANAGEMENT, new LoggingContext(context.ApplicationID()),
						string.Format("Scheduled workflow {0} ran on schedule entry {1}: instance {2}.", definition.RecId, scheduleId, instanceId));
					ran++;
				}
			}
			return ran;
		}

		/// <summary>Whether the schedule entry of <paramref name="scheduleId"/> has a run after <paramref name="sinceUtc"/> and by
		/// <paramref name="nowUtc"/> (a schedule entry that is not there has none).</summary>
		public static bool ComesDue(string scheduleId, ISessionContext context, DateTime sinceUtc, DateTime nowUtc)
		{
			Dictionary<string, object> entry = null;
			using (var conn = new Connection(context))
			{
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table(ScheduleTable, "s", null, null, null));
				q.AddFields(ScheduleFields.Select(f => "s." + f).ToArray());
				q.AddWhere(r => r.tf["s.RecId"] == scheduleId);
				foreach (Record r in q)
				{
					entry = ScheduleFields.ToDictionary(f => f, f => r.tf["s." + f].IsNull() ? null : r.tf["s." + f].GetValue());
				}
			}
			return entry != null && ComesDue(entry, sinceUtc, nowUtc);
		}

		/// <summary>Whether a schedule entry, as the scheduling service and a scheduled pipeline write it, has a run after
		/// <paramref name="sinceUtc"/> and by <paramref name="nowUtc"/>: at the time of day of StartTime, on the days from StartDate
		/// (to EndDate unless NoEndDate) of every RecurEvery days (Daily), of the checked weekdays of every RecurEvery weeks
		/// (Weekly), of every RecurEvery months (Monthly) or years in MonthNumber (Yearly) the day DayNumber (UseMethod1) or else
		/// the WeekNumber-th (5: the last) WeekDay (1: Sunday).</summary>
		public static bool ComesDue(IDictionary<string, object> entry, DateTime sinceUtc, DateTime nowUtc)
		{
			if (!(entry["StartDate"] is DateTime))
			{
				return false;
			}
			var start = ((DateTime)entry["StartDate"]).Date;
			var time = entry["StartTime"] is DateTime ? ((DateTime)entry["StartTime"]).TimeOfDay : TimeSpan.Zero;
			var end = Flag(entry, "NoEndDate") || !(entry["EndDate"] is DateTime) ? DateTime.MaxValue : ((DateTime)entry["EndDate"]).Date;
			var every = Math.Max(Number(entry, "RecurEvery") ?? 1, 1);
			var type = Convert.ToString(entry["ScheduleEntryType"]) ?? string.Empty;
			for (var day = sinceUtc.Date; day <= nowUtc.Date; day = day.AddDays(1))
			{
				if (day + time <= sinceUtc || day + time > nowUtc || day < start || day > end)
				{
					continue;
				}

				var months = (day.Year - start.Year) * 12 + day.Month - start.Month;
				if (type.StartsWith("Daily", StringComparison.OrdinalIgnoreCase) ? (day - start).Days % every == 0
					: type.StartsWith("Weekly", StringComparison.OrdinalIgnoreCase) ? Flag(entry, day.DayOfWeek.ToString()) && (day - start.AddDays(-(int)start.DayOfWeek)).Days / 7 % every == 0
					: type.StartsWith("Monthly", StringComparison.OrdinalIgnoreCase) ? months % every == 0 && OnDay(entry, day)
					: type.StartsWith("Yearly", StringComparison.OrdinalIgnoreCase) && day.Month == Number(entry, "MonthNumber") && months / 12 % every == 0 && OnDay(entry, day))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>Runs one workflow definition on one record: from the start block along the first exit of each block,
		/// writing the instance and a history row per block; answers the instance id.</summary>
		public static string Run(string definitionId, string tableRef, string recId, ISessionContext context)
		{
			var definition = SaaS.WebUI.BPE.WorkflowController.GetScenarioById(definitionId, context);
			var scenario = definition == null ? null : Parse(definition.Details);
			var instanceId = ODB.NewGuid(context.ApplicationID());
			using (var conn = new Connection(context))
			{
				var insert = new Insert(SaaS.WebUI.BPE.WorkflowController.WorkflowInstanceTable) { Connection = conn };
				insert.SetValue("RecId", instanceId);
				insert.SetValue("WorkflowDefinitionLink_RecID", definitionId);
				insert.SetValue("ReferenceLink_RecID", recId);
				insert.SetValue("ReferenceLink_Category", tableRef.TrimEnd('#').Replace('#', '.'));
				insert.SetValue("Status", "Running");
				insert.SetValue("CreatedDateTime", DateTime.UtcNow);
				insert.SetValue("LastModDateTime", DateTime.UtcNow);
				insert.Execute();

				string error = scenario == null ? "Workflow definition " + definitionId + " was not found." : null;
				var blocks = scenario == null ? new List<XElement>() : scenario.Descendants().Where(e => e.Name.LocalName == "block").ToList();
				var block = blocks.FirstOrDefault(b => Child(b, "type") == "start");
				var visited = new HashSet<string>();
				while (error == null && block != null && visited.Add(Child(block, "id")))
				{
					var type = Child(block, "type");
					string blockError = null;
					var qaId = Param(block, "QuickAction", "QAID");
					if (!string.IsNullOrEmpty(qaId))
					{
						try
						{
							var response = RunAction.Run(qaId, recId, context, new ExecuteAction());
							if (response == null || (response.errors != null && response.errors.HasErrors()))
							{
								blockError = response == null ? "The quick action gave no answer." : response.errors.GetMessageText();
							}
						}
						catch (Exception ex)
						{
							blockError = ex.Message;
						}
					}

					if (blockError != null)
					{
						Logger.LogError(SubSystemID.WORKFLOW_MANAGEMENT, new LoggingContext(context.ApplicationID()), string.Format(
							"Workflow {0}, block '{1}' ({2}) on {3} failed: {4}", definitionId, Child(block, "title"), type, recId, blockError));
					}

					var exit = block.Descendants().FirstOrDefault(e => e.Name.LocalName == "exit");
					WriteHistory(conn, instanceId, block, type, exit == null ? null : Child(exit, "title"), blockError);
					error = blockError;
					var next = exit == null ? null : exit.Descendants().Where(e => e.Name.LocalName == "blockId").Select(e => e.Value).FirstOrDefault();
					block = next == null ? null : blocks.FirstOrDefault(b => Child(b, "id") == next);
				}

				var update = new Update(SaaS.WebUI.BPE.WorkflowController.WorkflowInstanceTable) { Connection = conn };
				update.SetValue("Status", error == null ? "Completed" : "Failed");
				update.SetValue("ExceptionMessage", error);
				update.SetValue("CompletedDateTime", DateTime.UtcNow);
				update.SetValue("LastModDateTime", DateTime.UtcNow);
				update.AddWhere(r => r.tf["RecId"] == (DataValue)instanceId);
				update.Execute();
			}
			return instanceId;
		}

		/// <summary>The trigger's comparison of one field value, by the designer's operator names.</summary>
		public static bool Matches(DataValue value, string op, string expected)
		{
			var text = ReferenceEquals(value, null) || value.IsNull() ? string.Empty : Convert.ToString(value.GetValue(), CultureInfo.InvariantCulture);
			decimal a, b;
			var numeric = decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out a)
				& decimal.TryParse(expected, NumberStyles.Any, CultureInfo.InvariantCulture, out b);
			var compare = numeric ? a.CompareTo(b) : string.Compare(text, expected ?? string.Empty, StringComparison.OrdinalIgnoreCase);
			switch (op)
			{
				case "Equal to": return compare == 0;
				case "Not equal to": return compare != 0;
				case "Greater than": return compare > 0;
				case "Greater or Equal": return compare >= 0;
				case "Less than": return compare < 0;
				case "Less or Equal": return compare <= 0;
				case "Contains": return text.IndexOf(expected ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
				case "Does not contain": return text.IndexOf(expected ?? string.Empty, StringComparison.OrdinalIgnoreCase) < 0;
				case "Begins with": return text.StartsWith(expected ?? string.Empty, StringComparison.OrdinalIgnoreCase);
				case "Is Empty": return text.Length == 0;
				case "Is not empty": return text.Length > 0;
				default: throw new ArgumentException("Unknown trigger operator '" + op + "'.");
			}
		}

		private static bool OnDay(IDictionary<string, object> entry, DateTime day)
		{
			if (Flag(entry, "UseMethod1"))
			{
				return day.Day == Number(entry, "DayNumber");
			}
			var week = Number(entry, "WeekNumber") ?? 1;
			return (int)day.DayOfWeek + 1 == Number(entry, "WeekDay") && (week == 5 ? day.AddDays(7).Month != day.Month : (day.Day - 1) / 7 + 1 == week);
		}

		private static bool Flag(IDictionary<string, object> entry, string name)
		{
			return entry[name] is bool && (bool)entry[name];
		}

		private static int? Number(IDictionary<string, object> entry, string name)
		{
			return entry[name] == null ? (int?)null : Convert.ToInt32(entry[name], CultureInfo.InvariantCulture);
		}

		private static void WriteHistory(IConnection conn, string instanceId, XElement block, string type, string exitName, string error)
		{
			var insert = new Insert(SaaS.WebUI.BPE.WorkflowController.WorkflowHistoryTable) { Connection = conn };
			insert.SetValue("RecId", ODB.NewGuid());
			insert.SetValue("WorkflowInstanceLink_RecID", instanceId);
			insert.SetValue("BlockId", Child(block, "id"));
			insert.SetValue("BlockName", type);
			insert.SetValue("BlockTitle", Child(block, "title"));
			insert.SetValue("ExitName", error == null ? exitName : null);
			insert.SetValue("IsExecuting", false);
			insert.SetValue("BlockException", error);
			insert.SetValue("CreatedDateTime", DateTime.UtcNow);
			insert.SetValue("LastModDateTime", DateTime.UtcNow);
			insert.Execute();
		}

		private static XElement Parse(string xml)
		{
			if (string.IsNullOrWhiteSpace(xml))
			{
				return null;
			}
			var start = xml.IndexOf("?>", StringComparison.Ordinal);
			return XElement.Parse(xml.StartsWith("<?xml", StringComparison.Ordinal) && start > 0 ? xml.Substring(start + 2) : xml);
		}

		private static string ContextObject(string details)
		{
			var scenario = Parse(details);
			var context = scenario == null ? null : scenario.Elements().FirstOrDefault(e => e.Name.LocalName == "context");
			return context == null ? null : Child(context, "value");
		}

		private static string ToTableRef(string type)
		{
			if (string.IsNullOrEmpty(type) || type.Contains("#"))
			{
				return type;
			}
			return type.Contains(".") ? type.Replace('.', '#') : type + "#";
		}

		private static string Child(XElement element, string name)
		{
			var child = element.Elements().FirstOrDefault(e => e.Name.LocalName == name);
			return child == null ? null : child.Value;
		}

		private static string Value(Dictionary<string, string> group, string name)
		{
			string value;
			return group.TryGetValue(name, out value) ? value : null;
		}

		private static List<Dictionary<string, string>> Groups(XElement element, string property)
		{
			return element.Descendants().Where(e => e.Name.LocalName == "property" && Child(e, "name") == property)
				.SelectMany(p => p.Descendants().Where(e => e.Name.LocalName == "group"))
				.Select(g => g.Elements().Where(e => e.Name.LocalName == "param")
					.GroupBy(p => Child(p, "name") ?? string.Empty)
					.ToDictionary(p => p.Key, p => Child(p.First(), "value")))
				.ToList();
		}

		private static string Param(XElement element, string property, string name)
		{
			return Groups(element, property).Select(g => Value(g, name)).FirstOrDefault(v => v != null);
		}
	}
}
