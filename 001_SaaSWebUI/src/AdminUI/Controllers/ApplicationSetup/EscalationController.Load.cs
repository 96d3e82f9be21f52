/*
 * Reads an object type's escalation setup into one service-level row per priority. The setting is
 * found by object type and a name containing kind, and its schedules are loaded. The schedule with
 * no parent is the default. Its direct children whose FieldName is Priority override it for one
 * priority value each. Inherit flags on an override decide whether its levels and breach action
 * come from itself or from the default schedule. The time is always the override's own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    partial class EscalationController
    {
        private const string EscalationSettingTable = "Frs_def_escalation_setting";
        private const string EscalationScheduleTable = "Frs_def_escalation_schedule";
        private const string PriorityFieldName = "Priority";
        /// <summary>
        /// These are used when no priority overrides exist, so five rows still appear, each built
        /// wholly from the default schedule.
        /// </summary>
        private static readonly string[] DefaultPriorities = { "1", "2", "3", "4", "5" };

        /// <summary>
        /// Every column read in LoadEscalationSchedules must appear here, including the level
        /// columns whose names are built from strings.
        /// </summary>
        private static readonly string[] ScheduleFields =
        {
            "RecId", "Name", "ParentLink_RecID", "ParentEscScheduleLin_RecID", "FieldName", "FieldValue", "HOPId", "TotalTime", "IsActive",
            "InheritLevels", "L1On", "L2On", "L3On", "L1ActionId", "L2ActionId", "L3ActionId", "L1Percentage", "L2Percentage", "L3Percentage",
            "BreachActionId", "InheritBreach"
        };

        /// <summary>
        /// Holds one schedule row. Index 0 to 2 of each array holds levels L1 to L3.
        /// </summary>
        private sealed class EscalationScheduleRow
        {
            public string RecId;
            public string Name;
            public string ParentScheduleId;
            public string FieldName;
            public string FieldValue;
            public string HOP;
            public int TotalTime;
            public bool IsActive;
            public bool InheritLevels;
            public bool InheritBreach;
            public bool[] LevelOn = new bool[3];
            public string[] LevelActionId = new string[3];
            public int[] LevelPercentage = new int[3];
            public string BreachActionId;
        }

        /// <summary>
        /// Both ref values are set on every path. They become empty strings when no setting or no
        /// default schedule exists, and an empty list is returned then.
        /// </summary>
        private static List<EscalationServiceLevelPriority> LoadEscalation(ISessionContext ctx, IConnection conn, string objectType, string kind, ref string setupId, ref string scheduleId)
        {
            setupId = FindEscalationSettingId(conn, objectType, kind);
            var result = new List<EscalationServiceLevelPriority>();
            if (string.IsNullOrEmpty(setupId))
            {
                scheduleId = string.Empty;
                return result;
            }

            var schedules = LoadEscalationSchedules(conn, setupId);
            // If several schedules have no parent, the first in query order becomes the default.
            var defaultSchedule = schedules.FirstOrDefault(s => string.IsNullOrEmpty(s.ParentScheduleId));
            scheduleId = defaultSchedule == null ? string.Empty : defaultSchedule.RecId;
            if (defaultSchedule == null)
            {
                return result;
            }

            var overrides = schedules
                .Where(s => s.ParentScheduleId == defaultSchedule.RecId && string.Equals(s.FieldName, PriorityFieldName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Distinct and the lookup below both compare ordinally, so when two overrides share a
            // value the first one supplies the row.
            var priorities = overrides.Select(s => s.FieldValue).Where(v => !string.IsNullOrEmpty(v)).Distinct().ToList();
            if (priorities.Count == 0)
            {
                priorities.AddRange(DefaultPriorities);
            }

            // The sort is by string, so "10" comes before "2".
            foreach (var priority in priorities.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var row = overrides.FirstOrDefault(s => s.FieldValue == priority);
                // A missing override, or one that inherits, takes its levels and breach action
                // from the default schedule.
                var levels = row == null || row.InheritLevels ? defaultSchedule : row;
                var breach = row == null || row.InheritBreach ? defaultSchedule : row;
                var minutes = row == null ? defaultSchedule.TotalTime : row.TotalTime;
                IncidentEscalationServiceLevelDateUnit unit;
                var time = SplitEscalationTime(minutes, out unit);

                var breachActionId = breach.BreachActionId ?? string.Empty;
                // Rows built only from defaults get an empty title and a null recid.
                var item = new EscalationServiceLevelPriority
                {
                    priority = priority,
                    title = row == null ? string.Empty : row.Name ?? string.Empty,
                    recid = row?.RecId,
                    HOP = row == null ? defaultSchedule.HOP : row.HOP,
                    allow = row == null ? defaultSchedule.IsActive : row.IsActive,
                    time = time,
                    unit = unit,
                    options = new List<IncidentEscalationServiceLevelOption>()
                };
                // The action id is passed by ref, so the stored id is whatever FindActionName
                // leaves in it.
                item.breachActionName = FindActionName(ctx, conn, ref breachActionId);
                item.breachActionId = breachActionId;

                for (int i = 0; i < 3; i++)
                {
                    var actionId = levels.LevelActionId[i] ?? string.Empty;
                    var actionName = FindActionName(ctx, conn, ref actionId);
                    item.options.Add(new IncidentEscalationServiceLevelOption
                    {
                        enabled = levels.LevelOn[i],
                        percentage = levels.LevelPercentage[i],
                        actionId = actionId,
                        actionName = actionName
                    });
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Returns the first setting for the object type whose name contains kind, ignoring case.
        /// With no match the default pair has a null key, which becomes an empty string.
        /// </summary>
        private static string FindEscalationSettingId(IConnection conn, string objectType, string kind)
        {
            var query = new Query { Connection = conn };
            query.AddTable(EscalationSettingTable);
            query.AddFields("RecId", "Name");
            query.AddWhere(r => r.tf["ObjectType"] == objectType);
            var settings = query.Select(r => new KeyValuePair<string, string>(r.tf["RecId"].FetchString(), r.tf["Name"].FetchString())).ToList();
            var match = settings.FirstOrDefault(s => s.Value != null && s.Value.IndexOf(kind, StringComparison.OrdinalIgnoreCase) >= 0);
            return match.Key ?? string.Empty;
        }

        /// <summary>
        /// Unset inherit columns default to true, so an override with nulls there inherits from the
        /// default schedule. Unset flags default to false and numbers to 0.
        /// </summary>
        private static List<EscalationScheduleRow> LoadEscalationSchedules(IConnection conn, string settingId)
        {
            var query = new Query { Connection = conn };
            query.AddTable(EscalationScheduleTable);
            query.AddFields(ScheduleFields);
            query.AddWhere(r => r.tf["ParentLink_RecID"] == settingId);
            var rows = new List<EscalationScheduleRow>();
            foreach (Record r in query)
            {
                var row = new EscalationScheduleRow
                {
                    RecId = r.tf["RecId"].FetchString(),
                    Name = r.tf["Name"].FetchString(),
                    ParentScheduleId = r.tf["ParentEscScheduleLin_RecID"].FetchString(),
                    FieldName = r.tf["FieldName"].FetchString(),
                    FieldValue = r.tf["FieldValue"].FetchString(),
                    HOP = r.tf["HOPId"].FetchString(),
                    TotalTime = (int)nvl(r, "TotalTime", typeof(int), 0),
                    IsActive = (bool)nvl(r, "IsActive", typeof(bool), false),
                    InheritLevels = (bool)nvl(r, "InheritLevels", typeof(bool), true),
                    InheritBreach = (bool)nvl(r, "InheritBreach", typeof(bool), true),
                    BreachActionId = r.tf["BreachActionId"].FetchString()
                };
                for (int i = 0; i < 3; i++)
                {
                    // This builds the column names L1On, L1ActionId and L1Percentage, and likewise
                    // for levels 2 and 3.
                    var level = (i + 1).ToString(CultureInfo.InvariantCulture);
                    row.LevelOn[i] = (bool)nvl(r, "L" + level + "On", typeof(bool), false);
                    row.LevelActionId[i] = r.tf["L" + level + "ActionId"].FetchString();
                    row.LevelPercentage[i] = (int)nvl(r, "L" + level + "Percentage", typeof(int), 0);
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Picks the largest unit that divides the time exactly: 2880 gives 2 Days, 120 gives 2
        /// Hours, and 90 stays 90 Minutes. Zero and negative values stay in minutes.
        /// </summary>
        private static int SplitEscalationTime(int minutes, out IncidentEscalationServiceLevelDateUnit unit)
        {
            if (minutes > 0 && minutes % (60 * 24) == 0)
            {
                unit = IncidentEscalationServiceLevelDateUnit.Days;
                return minutes / (60 * 24);
            }
            if (minutes > 0 && minutes % 60 == 0)
            {
                unit = IncidentEscalationServiceLevelDateUnit.Hours;
                return minutes / 60;
            }
            unit = IncidentEscalationServiceLevelDateUnit.Minutes;
            return minutes;
        }
    }
}
